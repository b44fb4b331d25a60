using System.Drawing;
using System.Timers;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;

namespace SelsaLin
{
    public class RecordPluginInstance : VideoOS.Platform.Client.ViewItemToolbarPluginInstance
    {
        readonly Image _icon;
        readonly PluginDef _pluginDef;
        VideoOS.Platform.Item _viewItemInstance, _window;
        int _numRecordsPended = 0;
        System.Timers.Timer _timer;

        public RecordPluginInstance(PluginDef pluginDef)
        {
            _icon = Properties.Resources.camIcon15x12;
            _pluginDef = pluginDef;
        }

        public override void Init(VideoOS.Platform.Item viewItemInstance, VideoOS.Platform.Item window)
        {
            _viewItemInstance = viewItemInstance;
            _window = window;

            Title = "Record for 5 minutes";
            Tooltip = "Click to record all cameras in this view for 5 minutes";
            Icon = _icon;

            // One-shot 20000 ms timer. AutoReset is off, so only OnTimerElapsed and Activate start
            // it again.
            _timer = new System.Timers.Timer(20000)
                { Enabled = false, AutoReset = false };
            _timer.Elapsed += OnTimerElapsed;
        }

        /// <summary>
        /// Each elapse uses up one pending request, recording the tile's cameras for 5 minutes, and
        /// rearms the timer while any remain. Three quick clicks give elapses at 20, 40 and 60 s,
        /// then stop. Clamping at zero keeps the zero test in Activate working.
        /// </summary>
        private void OnTimerElapsed(object source, ElapsedEventArgs e)
        {
            System.Threading.Interlocked.Decrement(ref _numRecordsPended);
            RecordTileCameras();
            if (0 >= _numRecordsPended)
            {
                _numRecordsPended = 0;
                return;
            }
            _timer.Start();
        }

        /// <summary>
        /// Sends the start-recording command, for 5 minutes, to every camera stream of the tile
        /// whose id the view item instance given to Init carries.
        /// </summary>
        private void RecordTileCameras()
        {
            _viewItemInstance.Properties.TryGetValue(ViewItemMgr.GetGuidPropKey(), out string tileId);
            foreach (ViewItemPlugin plugin in _pluginDef.ViewItemPlugins)
            {
                foreach (ViewItemMgr vim in plugin.GetVims())
                {
                    if (tileId == null || vim.GetProperty(ViewItemMgr.GetGuidPropKey()) != tileId)
                    {
                        continue;
                    }
                    OpteraCamera camera = vim.GetCamera();
                    foreach (var face in camera.GetCameraInfo().faces)
                    {
                        Item stream = camera.GetStream(face);
                        if (stream != null)
                        {
                            EnvironmentManager.Instance.SendMessage(new Message(MessageId.Control.StartRecordingCommand, System.TimeSpan.FromMinutes(5)), stream.FQID);
                        }
                    }
                }
            }
        }

        public override void Activate()
        {
            // Only the first pending request starts the timer. Later clicks lengthen the chain
            // instead.
            if (0 == _numRecordsPended)
            {
                _timer.Start();
            }
            System.Threading.Interlocked.Increment(ref _numRecordsPended);
        }

        public override void Close()
        {
            _numRecordsPended = 0;
            // Null-conditional because Close can run on an instance whose Init never created the
            // timer.
            _timer?.Stop();
            _timer?.Dispose();
        }
    }
}
