using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ImExTkDotNet;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using static ImExTkDotNet.VideoStream;
using Message = VideoOS.Platform.Messaging.Message;

namespace SelsaLin.Tests
{
    /// <summary>
    /// One UI thread with a message loop for all tests, as the host has.
    /// </summary>
    public static class Ui
    {
        private static readonly Form s_loop;
        private static readonly Thread s_thread;

        static Ui()
        {
            var ready = new ManualResetEventSlim();
            Form form = null;
            var thread = new Thread(() =>
            {
                form = new Form { ShowInTaskbar = false };
                form.Load += (s, e) => ready.Set();
                Application.Run(form);
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            s_loop = form;
            s_thread = thread;
        }

        /// <summary>
        /// Runs the work on the UI thread. Under Mono, Invoke on the form that Application.Run
        /// shows runs on the caller's thread, so this goes through BeginInvoke.
        /// </summary>
        public static T Run<T>(Func<T> work)
        {
            if (Thread.CurrentThread == s_thread) return work();
            IAsyncResult result = s_loop.BeginInvoke(work);
            return (T)s_loop.EndInvoke(result);
        }

        public static void Run(Action work)
        {
            Run(() => { work(); return 0; });
        }

        /// <summary>
        /// Polls the condition on the UI thread until it holds or the time is up.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 8000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!Run(condition))
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public static object Call(object target, string method, params object[] args)
        {
            MethodInfo info = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.Name == method && m.GetParameters().Length == args.Length);
            return info.Invoke(target, args);
        }

        public static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }
    }

    /// <summary>
    /// A tile as the host makes one: PluginDef's view item plug-in, its manager, its UserCtrl in a
    /// shown window.
    /// </summary>
    public sealed class Tile : IDisposable
    {
        public PluginDef PluginDef;
        public ViewItemPlugin Plugin;
        public ViewItemMgr Vim;
        public UserCtrl Ctrl;
        public Form Form;
        public readonly WindowInformation Window = new WindowInformation { Mode = Mode.ClientSetup };
        public int Saves;

        public static Tile Create(string typeName, Dictionary<string, string> saved = null)
        {
            var tile = new Tile();
            Ui.Run(() =>
            {
                tile.PluginDef = new PluginDef();
                tile.Plugin = (ViewItemPlugin)tile.PluginDef.ViewItemPlugins.First(p => p.Name == typeName);
                tile.Vim = (ViewItemMgr)tile.Plugin.GenerateViewItemManager();
                foreach (var property in saved ?? new Dictionary<string, string>()) tile.Vim.SetProperty(property.Key, property.Value);
                tile.Vim.PropertiesSaved += (s, e) => tile.Saves++;
                tile.Vim.PropertiesLoaded();
                tile.Ctrl = (UserCtrl)tile.Vim.GenerateViewItemUserControl();
                tile.Ctrl.WindowInformation = tile.Window;
                tile.Ctrl.Dock = DockStyle.Fill;
                var holder = new Panel { Dock = DockStyle.Fill };
                holder.Controls.Add(tile.Ctrl);
                tile.Form = new Form { Width = 640, Height = 640, ShowInTaskbar = false };
                tile.Form.Controls.Add(holder);
                tile.Form.Show();
                tile.Ctrl.Init();
            });
            return tile;
        }

        public DisplayPanel Immersive { get { return (DisplayPanel)Ui.Field(Ctrl, "_immPnl"); } }
        public DisplayPanel Flat { get { return (DisplayPanel)Ui.Field(Ctrl, "_sitPnl"); } }
        public int ImmersiveView { get { return (int)Ui.Field(Ctrl, "_imextkViewImmersive"); } }
        public int FlatView { get { return (int)Ui.Field(Ctrl, "_imextkViewMercator"); } }
        public string HeaderStatus { get { return Ui.Run(() => Ctrl.Controls["header"].Controls["status"].Text); } }
        public string HeaderName { get { return Ui.Run(() => Ctrl.Controls["header"].Controls["name"].Text); } }

        /// <summary>
        /// Drops the named camera on the immersive view, as the host's drag and drop does.
        /// </summary>
        public void Drop(string cameraName)
        {
            Item camera = Util.FindNamedItem(cameraName, Kind.Camera);
            var data = new DataObject(new List<Guid> { camera.FQID.ObjectId });
            Ui.Run(() => Ui.Call(Immersive, "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)));
        }

        public void SetMode(Mode mode)
        {
            Ui.Run(() =>
            {
                Window.Mode = mode;
                EnvironmentManager.Instance.SendMessage(new Message(MessageId.System.ModeChangedIndication, mode));
            });
        }

        /// <summary>
        /// The first luma byte of the face's newest frame in the renderer's buffers; -1 for none.
        /// </summary>
        public int FaceLuma(CUBEFACE face)
        {
            return Ui.Run(() =>
            {
                var stream = (VideoStream)Ui.Field(Ctrl, "_videoStream");
                if (stream.gl_getFrameBuffer(face, out IntPtr luma, out _, out _) != Result.OK) return -1;
                int value = Marshal.ReadByte(luma);
                stream.gl_releaseFrameBuffer(face, luma, false);
                return value;
            });
        }

        /// <summary>
        /// The luma of the stand-in server's live frames of a camera: derived from its id.
        /// </summary>
        public static int LiveLuma(Item camera)
        {
            return 16 + camera.FQID.ObjectId.ToByteArray()[0] % 200;
        }

        public void Dispose()
        {
            Ui.Run(() =>
            {
                Ctrl.Close();
                Form.Close();
            });
        }
    }
}
