// The host program's part, which the real video-management client plays: it loads PluginDef,
// shows one tile per view item type named on the command line (no argument: one "360" tile), and
// drives the plug-in through the stand-in SDK: modes, playback, the tile toolbar, selection,
// user messages and export. The tiles' saved properties are kept in host-tiles.xml.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using SelsaLin;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using Message = VideoOS.Platform.Messaging.Message;
using Timer = System.Windows.Forms.Timer;

namespace SelsaLin.Example
{
    /// <summary>
    /// The form owns the plug-in's lifetime. The constructor initialises PluginDef and then its
    /// view item and toolbar plug-ins, tiles are built in Load, and FormClosing closes the tiles,
    /// the toolbar instances, the plug-ins and finally PluginDef.
    /// </summary>
    public class Host : Form
    {
        /// <summary>
        /// Sits next to the executable and holds one tile element per tile key, each with its
        /// property elements.
        /// </summary>
        private static readonly string s_propertiesFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host-tiles.xml");
        private readonly PluginDef _pluginDef = new PluginDef();
        /// <summary>
        /// Every tile is given this one object, so SetMode changes the mode that all tiles see. The
        /// host starts in setup mode.
        /// </summary>
        private readonly WindowInformation _window = new WindowInformation { Mode = Mode.ClientSetup };
        /// <summary>
        /// Pairs each user control with the frame panel around it, so that Select and
        /// ToggleMaximized can change both.
        /// </summary>
        private readonly List<(ViewItemUserControl ctrl, Panel frame)> _tiles = new List<(ViewItemUserControl, Panel)>();
        private readonly List<ViewItemToolbarPluginInstance> _buttons = new List<ViewItemToolbarPluginInstance>();
        /// <summary>
        /// Read once, while the form is constructed. Keyed by tile key, such as "0:360", and then
        /// by property name.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _saved = LoadProperties();
        /// <summary>
        /// Keyed by message id. Showing an id again replaces its text, and the status line joins
        /// every text still held.
        /// </summary>
        private readonly Dictionary<Guid, string> _userMessages = new Dictionary<Guid, string>();
        private readonly TableLayoutPanel _grid = new TableLayoutPanel { Dock = DockStyle.Fill };
        private readonly Label _status = new Label { Dock = DockStyle.Bottom, Height = 22, ForeColor = Color.DarkRed };
        private readonly Label _clockLabel = new Label { AutoSize = true, Padding = new Padding(6) };
        private readonly TextBox _exportPath = new TextBox { Width = 160, Text = Path.Combine(Path.GetTempPath(), "selsalin-export") };
        /// <summary>
        /// Each tick during playback moves the time by one interval in the play direction, so 200
        /// ms per 200 ms tick is real-time speed.
        /// </summary>
        private readonly Timer _clock = new Timer { Interval = 200 };
        private DateTime _time = DateTime.UtcNow;
        /// <summary>
        /// 1 plays forward, -1 plays in reverse and 0 is stopped.
        /// </summary>
        private int _playDirection;
        /// <summary>
        /// The frame that is maximized at the moment, or null when the grid shows every tile.
        /// </summary>
        private Panel _maximized;

        [STAThread]
        public static void Main(string[] args)
        {
            // Each argument becomes its own tile, so a type named twice gives two tiles with
            // different keys.
            Application.Run(new Host(args.Length == 0 ? new[] { "360" } : args));
        }

        public Host(string[] tileTypes)
        {
            Text = "SelsaLin host example";
            Size = new Size(1200, 800);
            // Takes the children of the top-level items, one level deep. A list index here is the
            // same as the ListBox index that the drag handler uses.
            List<Item> cameraItems = Configuration.Instance.GetItems().SelectMany(folder => folder.GetChildren()).ToList();
            Log("cameras on the server: " + cameraItems.Count);
            _pluginDef.Init();
            _pluginDef.ViewItemPlugins.ForEach(p => p.Init());
            _pluginDef.ViewItemToolbarPlugins.ForEach(p => p.Init());
            Log("view item types offered: " + string.Join(", ", _pluginDef.ViewItemPlugins.Select(p => p.Name)));

            var cameras = new ListBox { Dock = DockStyle.Left, Width = 140 };
            cameras.Items.AddRange(cameraItems.Select(c => c.Name).ToArray());
            // Pressing on an entry starts a copy drag whose data is a list holding that camera's
            // object id. Pressing below the last entry gives -1 and starts nothing.
            cameras.MouseDown += (s, e) =>
            {
                int index = cameras.IndexFromPoint(e.Location);
                if (index >= 0)
                {
                    cameras.DoDragDrop(new List<Guid> { cameraItems[index].FQID.ObjectId }, DragDropEffects.Copy);
                }
            };

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 64 };
            foreach (Mode mode in new[] { Mode.ClientSetup, Mode.ClientLive, Mode.ClientPlayback })
            {
                // Cuts the first six characters from the mode name, so ClientLive becomes "Live".
                AddButton(bar, mode.ToString().Substring(6), () => SetMode(mode));
            }
            // These names go out unchanged in a PlaybackIndication. Only PlayForward, PlayReverse
            // and PlayStop also change the host's own clock.
            foreach (string command in new[] { "Begin", "PreviousSequence", "Previous", "PlayReverse", "PlayStop", "PlayForward", "Next", "NextSequence", "End" })
            {
                AddButton(bar, command, () => Playback(command));
            }
            bar.Controls.Add(_exportPath);
            AddButton(bar, "Export", Export);
            bar.Controls.Add(_clockLabel);

            // The Fill grid is added first so that it takes the space left by the docked bar, list
            // and status label that are added after it.
            Controls.Add(_grid);
            Controls.Add(cameras);
            Controls.Add(bar);
            Controls.Add(_status);

            // While stopped, the tick does nothing and the time stays put.
            _clock.Tick += (s, e) =>
            {
                if (_playDirection != 0)
                {
                    SetTime(_time.AddMilliseconds(_playDirection * _clock.Interval));
                }
            };
            _clock.Start();
            // Log returns object so that it can serve as the body of the selection receiver. That
            // receiver casts the message data to FQID.
            EnvironmentManager.Instance.RegisterReceiver(OnPlaybackCommand, new MessageIdFilter(MessageId.SmartClient.PlaybackCommand));
            EnvironmentManager.Instance.RegisterReceiver(OnShowMessage, new MessageIdFilter(MessageId.SmartClient.ShowSmartClientMessageCommand));
            EnvironmentManager.Instance.RegisterReceiver(OnRemoveMessage, new MessageIdFilter(MessageId.SmartClient.RemoveSmartClientMessageCommand));
            EnvironmentManager.Instance.RegisterReceiver(
                (m, d, s) => Log("selected camera: " + Configuration.Instance.GetItem((FQID)m.Data)?.Name),
                new MessageIdFilter(MessageId.SmartClient.SelectedCameraChangedIndication));

            // Uses at most three columns, with the row count rounded up. For example, 4 types give
            // 3 columns and (4+2)/3 = 2 rows, and 1 type gives 1 column and 1 row. Every row and
            // column gets an equal percentage.
            _grid.ColumnCount = Math.Min(tileTypes.Length, 3);
            _grid.RowCount = (tileTypes.Length + 2) / 3;
            for (int i = 0; i < _grid.ColumnCount; i++) _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / _grid.ColumnCount));
            for (int i = 0; i < _grid.RowCount; i++) _grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / _grid.RowCount));
            // The tiles are created when the form loads. Each key is the position plus the type,
            // so saved properties follow a tile's place on the command line. The first SetTime
            // then announces the starting time.
            Load += (s, e) =>
            {
                for (int i = 0; i < tileTypes.Length; i++)
                {
                    AddTile(i + ":" + tileTypes[i], tileTypes[i]);
                }
                SetTime(_time);
            };
            FormClosing += (s, e) => CloseAll();
        }

        private static object Log(string text)
        {
            Console.WriteLine("host: " + text);
            return null;
        }

        private static void AddButton(Control bar, string text, Action click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => click();
            bar.Controls.Add(button);
        }

        /// <summary>
        /// An unknown type is only logged. No tile is added, and that grid cell stays empty.
        /// </summary>
        private void AddTile(string key, string typeName)
        {
            VideoOS.Platform.Client.ViewItemPlugin plugin = _pluginDef.ViewItemPlugins.FirstOrDefault(p => p.Name == typeName);
            if (plugin == null)
            {
                Log("no view item type " + typeName);
                return;
            }

            ViewItemManager vim = plugin.GenerateViewItemManager();
            // The saved values are set before PropertiesLoaded is called, so the manager sees them
            // as its loaded state.
            if (_saved.TryGetValue(key, out var saved))
            {
                foreach (var property in saved) vim.SetProperty(property.Key, property.Value);
            }
            // Each save rewrites the whole file for every tile.
            vim.PropertiesSaved += (s, e) => SaveProperties(key, vim);
            vim.PropertiesLoaded();

            var frame = new Panel { Dock = DockStyle.Fill, Padding = new Padding(3) };
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 28 };
            toolbar.Controls.Add(new Label { Text = plugin.Name, AutoSize = true, Padding = new Padding(4) });
            // The tile item shares the manager's property dictionary, which is how toolbar
            // instances see the tile's properties. Both items get a new Guid for each tile.
            var tileItem = new Item(new FQID(Guid.NewGuid(), Kind.Folder, FolderType.No), key) { Properties = vim.Properties };
            var windowItem = new Item(new FQID(Guid.NewGuid(), Kind.Folder, FolderType.No), Text);
            // A toolbar plug-in gets a button only if its place definition lists this view item
            // plug-in's id.
            foreach (ViewItemToolbarPlugin toolbarPlugin in _pluginDef.ViewItemToolbarPlugins.Where(t => t.ViewItemToolbarPlaceDefinition.ViewItemIds.Contains(plugin.Id)))
            {
                ViewItemToolbarPluginInstance instance = toolbarPlugin.GenerateViewItemToolbarPluginInstance();
                instance.Init(tileItem, windowItem);
                var button = new Button { Text = instance.Title, Image = instance.Icon, ImageAlign = ContentAlignment.MiddleLeft, TextImageRelation = TextImageRelation.ImageBeforeText, AutoSize = true };
                new ToolTip().SetToolTip(button, instance.Tooltip);
                button.Click += (s, e) => { Log(key + ": " + instance.Title); instance.Activate(); };
                toolbar.Controls.Add(button);
                _buttons.Add(instance);
            }

            // The control receives the shared WindowInformation before Init, and Init runs last,
            // once the control sits inside the grid.
            ViewItemUserControl ctrl = vim.GenerateViewItemUserControl();
            ctrl.Dock = DockStyle.Fill;
            ctrl.WindowInformation = _window;
            ctrl.ClickEvent += (s, e) => Select(ctrl);
            ctrl.DoubleClickEvent += (s, e) => ToggleMaximized(frame);
            // The Fill control is added before the top-docked toolbar so that it takes the space
            // below the toolbar.
            frame.Controls.Add(ctrl);
            frame.Controls.Add(toolbar);
            _grid.Controls.Add(frame);
            _tiles.Add((ctrl, frame));
            ctrl.Init();
        }

        /// <summary>
        /// Marks only the given control as selected. The 3-pixel frame padding shows the frame's
        /// blue BackColor as a border around that tile.
        /// </summary>
        private void Select(ViewItemUserControl selected)
        {
            foreach (var tile in _tiles)
            {
                tile.ctrl.Selected = tile.ctrl == selected;
                tile.frame.BackColor = tile.ctrl.Selected ? Color.DodgerBlue : SystemColors.Control;
            }
        }

        /// <summary>
        /// With nothing maximized, the frame is maximized. Otherwise the grid is restored,
        /// whichever tile was double-clicked. The percentages become weights: in a 3×2 grid,
        /// maximizing cell (1,0) sets the column widths to 0,1,0 and the row heights to 1,0.
        /// Restoring sets every weight to 1, which gives equal shares again.
        /// </summary>
        private void ToggleMaximized(Panel frame)
        {
            _maximized = _maximized == null ? frame : null;
            TableLayoutPanelCellPosition cell = _grid.GetPositionFromControl(frame);
            for (int c = 0; c < _grid.ColumnCount; c++) _grid.ColumnStyles[c].Width = _maximized == null || c == cell.Column ? 1 : 0;
            for (int r = 0; r < _grid.RowCount; r++) _grid.RowStyles[r].Height = _maximized == null || r == cell.Row ? 1 : 0;
            _tiles.ForEach(t => t.frame.Visible = _maximized == null || t.frame == frame);
            Log(_maximized == null ? "restored" : "maximized");
        }

        /// <summary>
        /// Changing mode stops playback. Entering playback sends the current time again so that the
        /// tiles fetch a frame for it.
        /// </summary>
        private void SetMode(Mode mode)
        {
            Log("mode " + mode);
            _window.Mode = mode;
            _playDirection = 0;
            EnvironmentManager.Instance.SendMessage(new Message(MessageId.System.ModeChangedIndication, mode));
            if (mode == Mode.ClientPlayback) SetTime(_time);
        }

        private void Playback(string command)
        {
            // Any other command keeps the current direction. For example, "Next" during forward
            // play keeps playing forward.
            _playDirection = command == "PlayForward" ? 1 : command == "PlayReverse" ? -1 : command == "PlayStop" ? 0 : _playDirection;
            EnvironmentManager.Instance.SendMessage(new Message(MessageId.SmartClient.PlaybackIndication, new PlaybackCommandData { Command = command }));
        }

        /// <summary>
        /// The label shows local time, while the message carries the value exactly as given.
        /// </summary>
        private void SetTime(DateTime time)
        {
            _time = time;
            _clockLabel.Text = time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff");
            EnvironmentManager.Instance.SendMessage(new Message(MessageId.SmartClient.PlaybackCurrentTimeIndication, time));
        }

        /// <summary>
        /// Only Goto is handled. BeginInvoke runs it on the form's thread, where the label can be
        /// set.
        /// </summary>
        private object OnPlaybackCommand(Message message, FQID destination, FQID sender)
        {
            if (message.Data is PlaybackCommandData data && data.Command == "Goto")
            {
                BeginInvoke(new Action(() => { Log("goto " + data.DateTime.ToString("o")); SetTime(data.DateTime); }));
            }
            return null;
        }

        /// <summary>
        /// Casts the data to SmartClientMessageData. A repeated message id replaces the earlier
        /// text.
        /// </summary>
        private object OnShowMessage(Message message, FQID destination, FQID sender)
        {
            var data = (SmartClientMessageData)message.Data;
            Log("user message: " + data.Message);
            _userMessages[data.MessageId] = data.Message;
            _status.Text = string.Join("   ", _userMessages.Values);
            return null;
        }

        /// <summary>
        /// The data is the message id. Removing an id that is not held leaves the status text as it
        /// was.
        /// </summary>
        private object OnRemoveMessage(Message message, FQID destination, FQID sender)
        {
            Log("user message wiped");
            _userMessages.Remove((Guid)message.Data);
            _status.Text = string.Join("   ", _userMessages.Values);
            return null;
        }

        /// <summary>
        /// Gets no manager when IncludeInExport is false or when generation returns null. Otherwise
        /// the calls run in order: ExportStarting, the file copy, ExportComplete, and then the
        /// progress is read.
        /// </summary>
        private void Export()
        {
            string destination = _exportPath.Text;
            VideoOS.Platform.Client.ExportManager manager = _pluginDef.IncludeInExport
                ? _pluginDef.GenerateExportManager(new ExportParameters { DestinationPath = destination })
                : null;
            if (manager == null)
            {
                Log("the plug-in takes no part in exports");
                return;
            }

            manager.ExportStarting();
            Directory.CreateDirectory(destination);
            string pluginFolder = Path.GetDirectoryName(typeof(PluginDef).Assembly.Location);
            // Takes the referenced assemblies whose names don't start with "VideoOS.", plus the
            // plug-in's own dll and config. Only files that exist beside PluginDef's assembly are
            // kept, and the copies overwrite files already in the destination.
            var files = typeof(PluginDef).Assembly.GetReferencedAssemblies().Where(a => !a.Name.StartsWith("VideoOS.")).Select(a => a.Name + ".dll")
                .Concat(new[] { "SelsaLin.dll", "SelsaLin.dll.config" })
                .Where(f => File.Exists(Path.Combine(pluginFolder, f))).ToList();
            files.ForEach(f => File.Copy(Path.Combine(pluginFolder, f), Path.Combine(destination, f), true));
            manager.ExportComplete();
            Log("exported " + string.Join(", ", files) + " to " + destination + ", plug-in's part " + manager.Progress + "%");
        }

        /// <summary>
        /// A missing file gives an empty set. Two tiles with the same key, or two properties with
        /// the same name in one tile, make ToDictionary throw while the form is being constructed.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> LoadProperties()
        {
            return !File.Exists(s_propertiesFile) ? new Dictionary<string, Dictionary<string, string>>()
                : XElement.Load(s_propertiesFile).Elements("tile").ToDictionary(t => (string)t.Attribute("key"),
                    t => t.Elements("property").ToDictionary(p => (string)p.Attribute("name"), p => p.Value));
        }

        /// <summary>
        /// Copies the manager's properties and then writes every entry. Tiles read from the file
        /// that were not built this run are therefore kept as well.
        /// </summary>
        private void SaveProperties(string key, ViewItemManager vim)
        {
            _saved[key] = new Dictionary<string, string>(vim.Properties);
            new XElement("tiles", _saved.Select(t => new XElement("tile", new XAttribute("key", t.Key),
                t.Value.Select(p => new XElement("property", new XAttribute("name", p.Key), p.Value))))).Save(s_propertiesFile);
        }

        /// <summary>
        /// Stops the clock first, so that no tick broadcasts a time while the tiles close.
        /// </summary>
        private void CloseAll()
        {
            _clock.Stop();
            _tiles.ForEach(t => t.ctrl.Close());
            _buttons.ForEach(b => b.Close());
            _pluginDef.ViewItemPlugins.ForEach(p => p.Close());
            _pluginDef.ViewItemToolbarPlugins.ForEach(p => p.Close());
            _pluginDef.Close();
        }
    }
}
