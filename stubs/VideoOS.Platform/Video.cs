// Stand-in for the host SDK's live and recorded video sources (VideoOS.Platform.Live and .Data),
// which fetch frames from the video server. Here they compute each frame from the stand-in
// server's camera and the frame's time: a luma plane and two chroma planes of half by half.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace VideoOS.Platform.Data
{
    public enum BitmapFormat
    {
        BGR24 = 0,
        YUYV = 1,
        YUV420 = 5
    }

    /// <summary>
    /// Three planes in pinned memory, freed by Dispose or, for a frame nobody disposed, by the
    /// garbage collector.
    /// </summary>
    public abstract class PlanarFrame : IDisposable
    {
        private readonly int[] _widths, _heights;
        private GCHandle[] _planes;

        protected PlanarFrame(int width, int height, byte luma, byte blue, byte red)
        {
            _widths = new[] { width, width / 2, width / 2 };
            _heights = new[] { height, height / 2, height / 2 };
            _planes = new GCHandle[3];
            byte[] values = { luma, blue, red };
            for (int i = 0; i < 3; i++)
            {
                var plane = new byte[_widths[i] * _heights[i]];
                for (int j = 0; j < plane.Length; j++) plane[j] = values[i];
                _planes[i] = GCHandle.Alloc(plane, GCHandleType.Pinned);
            }
        }

        ~PlanarFrame()
        {
            Free();
        }

        public int GetPlaneWidth(int plane) { return _widths[plane]; }
        public int GetPlaneHeight(int plane) { return _heights[plane]; }
        public int GetPlaneStride(int plane) { return _widths[plane]; }

        public IntPtr GetPlanePointer(int plane)
        {
            if (_planes == null) throw new ObjectDisposedException(GetType().Name);
            return _planes[plane].AddrOfPinnedObject();
        }

        public void Dispose()
        {
            Free();
            GC.SuppressFinalize(this);
        }

        private void Free()
        {
            GCHandle[] planes = Interlocked.Exchange(ref _planes, null);
            if (planes == null) return;
            foreach (GCHandle plane in planes) plane.Free();
        }
    }

    /// <summary>
    /// A recorded frame; its luma tells its time.
    /// </summary>
    public class BitmapData : PlanarFrame
    {
        internal BitmapData(int width, int height, DateTime time, byte seed)
            : base(width, height, Camera.RecordedLuma(time), seed, 128)
        {
            DateTime = time;
        }

        /// <summary>
        /// The frame's time, in UTC.
        /// </summary>
        public DateTime DateTime { get; }
    }

    /// <summary>
    /// A camera's recordings. GetNext and GetPrevious step from the frame returned last.
    /// </summary>
    public class BitmapVideoSource
    {
        private readonly Item _item;
        private Camera _camera;
        private int _width, _height;
        private int _sequence = -1, _frame = -1;

        public BitmapVideoSource(Item item)
        {
            _item = item;
        }

        /// <summary>
        /// Empty in this stub, so recorded frames always have exactly the width and height given to
        /// Init. The SDK uses these flags to keep the camera's aspect ratio.
        /// </summary>
        public void SetKeepAspectRatio(bool keep, bool fill)
        {
        }

        /// <summary>
        /// The format is ignored here: every frame has three planes, a full-size luma plane and two
        /// chroma planes of half by half. The SDK delivers the layout that the format names.
        /// </summary>
        public void Init(int width, int height, BitmapFormat format)
        {
            _camera = VideoServer.Open(_item);
            _width = width;
            _height = height;
        }

        public void Close()
        {
            _camera = null;
        }

        public BitmapData GetBegin() { return Frame(0, 0); }
        public BitmapData GetEnd() { return Frame(Sequences.Count - 1, Sequences[Sequences.Count - 1].frames - 1); }
        public BitmapData GetNextSequence() { return _sequence < 0 ? GetBegin() : Frame(_sequence + 1, 0); }
        public BitmapData GetPreviousSequence() { return _sequence < 0 ? GetEnd() : Frame(_sequence - 1, 0); }

        public BitmapData GetNext()
        {
            if (_sequence < 0) return GetBegin();
            return _frame + 1 < Sequences[_sequence].frames ? Frame(_sequence, _frame + 1) : Frame(_sequence + 1, 0);
        }

        public BitmapData GetPrevious()
        {
            if (_sequence < 0) return GetEnd();
            return _frame > 0 ? Frame(_sequence, _frame - 1) : Frame(_sequence - 1, Sequences[Math.Max(_sequence - 1, 0)].frames - 1);
        }

        /// <summary>
        /// The frame at exactly that time, or null.
        /// </summary>
        public BitmapData Get(DateTime time)
        {
            Nearest(time, out int sequence, out int frame, out TimeSpan distance);
            return distance == TimeSpan.Zero ? Frame(sequence, frame) : null;
        }

        public BitmapData GetNearest(DateTime time)
        {
            Nearest(time, out int sequence, out int frame, out _);
            return Frame(sequence, frame);
        }

        private void Nearest(DateTime time, out int sequence, out int frame, out TimeSpan distance)
        {
            sequence = frame = 0;
            distance = TimeSpan.MaxValue;
            DateTime utc = time.ToUniversalTime();
            for (int i = 0; i < Sequences.Count; i++)
            {
                var (start, frames) = Sequences[i];
                long k = (long)Math.Round((utc - start).Ticks / (double)Camera.FrameStep.Ticks);
                int clamped = (int)Math.Max(0, Math.Min(frames - 1, k));
                TimeSpan d = FrameTime(i, clamped) - utc;
                if (d.Duration() < distance)
                {
                    distance = d.Duration();
                    sequence = i;
                    frame = clamped;
                }
            }
        }

        private BitmapData Frame(int sequence, int frame)
        {
            if (sequence < 0 || sequence >= Sequences.Count) return null;
            _sequence = sequence;
            _frame = frame;
            return new BitmapData(_width, _height, FrameTime(sequence, frame), _camera.Seed);
        }

        private DateTime FrameTime(int sequence, int frame)
        {
            return Sequences[sequence].start + TimeSpan.FromTicks(Camera.FrameStep.Ticks * frame);
        }

        private System.Collections.Generic.List<(DateTime start, int frames)> Sequences
        {
            get { return (_camera ?? throw new InvalidOperationException("BitmapVideoSource is not initialised")).Sequences; }
        }
    }
}

namespace VideoOS.Platform.Live
{
    [Flags]
    public enum StatusFlags
    {
        LiveFeed = 1,
        Recording = 2,
        Motion = 4,
        Notification = 8,
        CameraConnectionLost = 16,
        DatabaseFail = 32,
        RunningOutOfDiskSpace = 64,
        ClientLiveStopped = 128
    }

    /// <summary>
    /// A live frame: its luma is the camera's own value, its chroma moves with the frame's time.
    /// </summary>
    public class LiveSourceBitmapContent : Data.PlanarFrame
    {
        internal LiveSourceBitmapContent(int width, int height, byte seed, long frameNumber)
            : base(width, height, seed, (byte)(frameNumber * 8), 128)
        {
        }
    }

    public class LiveContentEventArgs : EventArgs
    {
        public object LiveContent { get; set; }
        public Exception Exception { get; set; }
    }

    public class LiveStatusEventArgs : EventArgs
    {
        public StatusFlags CurrentStatusFlags { get; set; }
    }

    /// <summary>
    /// A camera's live feed. Once started, a background thread raises the status, again whenever
    /// it changes, and a frame of the size asked for four times a second.
    /// </summary>
    public class BitmapLiveSource
    {
        private readonly Item _item;
        private Camera _camera;
        private Thread _thread;
        private volatile bool _running;
        private int _width, _height;

        /// <summary>
        /// The format is ignored here as well, and live frames always come as three planes.
        /// </summary>
        public BitmapLiveSource(Item item, Data.BitmapFormat format)
        {
            _item = item;
        }

        public event EventHandler LiveContentEvent;
        public event EventHandler LiveStatusEvent;

        public int Width { get; set; }
        public int Height { get; set; }
        public bool SingleFrameQueue { get; set; }

        public void SetWidthHeight()
        {
            _width = Width;
            _height = Height;
        }

        /// <summary>
        /// Empty in this stub, so live frames always take the size set by SetWidthHeight. The SDK
        /// applies the aspect-ratio flags.
        /// </summary>
        public void SetKeepAspectRatio(bool keep, bool fill)
        {
        }

        public void Init()
        {
            _camera = VideoServer.Open(_item);
        }

        public bool LiveModeStart
        {
            get { return _running; }
            set
            {
                if (value == _running) return;
                _running = value;
                if (value)
                {
                    _thread = new Thread(Run) { IsBackground = true, Name = "live " + _item.Name };
                    _thread.Start();
                }
            }
        }

        /// <summary>
        /// Ends the thread without waiting for it, since it may be waiting on the caller's thread.
        /// </summary>
        public void Close()
        {
            _running = false;
        }

        private void Run()
        {
            StatusFlags reported = 0;
            for (long frame = 0; _running; frame++)
            {
                StatusFlags status = _camera.Status;
                if (status != reported)
                {
                    reported = status;
                    LiveStatusEvent?.Invoke(this, new LiveStatusEventArgs { CurrentStatusFlags = status });
                }
                if ((status & StatusFlags.CameraConnectionLost) == 0 && _running)
                {
                    LiveContentEvent?.Invoke(this, new LiveContentEventArgs
                    {
                        LiveContent = new LiveSourceBitmapContent(_width, _height, _camera.Seed, frame)
                    });
                }
                Thread.Sleep(250);
            }
        }
    }
}
