/*
 * Keeps per-camera stream bookkeeping for live and playback viewing. A session config attaches to
 * a view item manager, asks its camera for its cube faces, and builds one stream config per face,
 * numbered in order. Live stream configs receive content through event handlers and keep only the
 * newest EventArgs in a Locked slot, which a consumer drains with DequeueContent. Each session
 * config merges its streams' state into the text of the single most severe error and an OR of
 * status flags, and Release closes every stream's video source. Locker and Locked<T> are the small
 * synchronization helpers this relies on.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Live;

namespace SelsaLin
{
    /// <summary>
    /// Base for sessions: it keeps the user control it was built for, and each subclass decides
    /// what Close tears down.
    /// </summary>
    public abstract class Session
    {
        protected UserCtrl _usrCtl;
        protected Locker _busy;

        public Session(UserCtrl userCtrl)
        {
            _usrCtl = userCtrl;
        }

        public abstract void Close();
    }

    /// <summary>
    /// Per-face state shared by live and playback: the cube face, the camera Item that serves it,
    /// its position in the owning session's Streams list, and the error slot that GetWorstError
    /// reads.
    /// </summary>
    public abstract class StreamConfig
    {
        public ImExTkDotNet.VideoStream.CUBEFACE face;
        public Item stream;
        /// <summary>
        /// Readonly and set by Attach from a running counter, so it matches the config's position
        /// in Streams.
        /// </summary>
        public readonly int index;
        public StreamError error;

        public StreamConfig(
            ImExTkDotNet.VideoStream.CUBEFACE aFace,
            Item aStream,
            int anIndex)
        {
            face = aFace;
            stream = aStream;
            index = anIndex;
            // Created up front so GetWorstError can call GetSeverity on every stream without a
            // null check.
            error = new StreamError();
        }

        public abstract void Release();

    }

    public class LiveStreamConfig : StreamConfig
    {
        /// <summary>
        /// Holds at most one pending content; each Set swaps, so a newer reception replaces an
        /// unread one instead of queueing behind it.
        /// </summary>
        private readonly Locked<EventArgs> _evtArgs;            // A thread-safe container
        public BitmapLiveSource bitmapLiveSource;

        /// <summary>
        /// Kept so Release can unsubscribe exactly the delegates HookEvents attached.
        /// </summary>
        private EventHandler _hookedContentEvent = null;
        private EventHandler _hookedStatusEvent = null;

        // notice: these make up a protected namespace, where they're maintained by the session's Run() thread
        public StatusFlags status;
        public double LastMsecTicks { get; }                            // the time at which we set this stream for live (monotonic clock)
        public bool HasSeenActivity { get; set; }                       // we've had at least one OK frame and one incremented stamp

        public LiveStreamConfig(
            ImExTkDotNet.VideoStream.CUBEFACE aFace,
            Item aStream,
            int anIndex)
            : base(aFace, aStream, anIndex)
        {
            // Starting at null makes HasContent false until the first EnqueueContent.
            _evtArgs = new Locked<EventArgs>(null);               // most recent reception (might be something in future)
            LastMsecTicks = 0;                                    // reflects the time at which we set this stream to live (monotonic clock)
            HasSeenActivity = false;
        }

        public void EnqueueContent(EventArgs e)     // single, latest content (drops previous not-yet-read content)
        {
            _evtArgs.Set(e);
        }

        /// <summary>
        /// Swaps null in and returns the old value inside one lock, so reading and clearing can't
        /// interleave with an enqueue; it returns null when nothing is pending, and a second call
        /// in a row also returns null.
        /// </summary>
        public EventArgs DequeueContent()
        {
            return _evtArgs.Set(null);
        }

        /// <summary>
        /// True while a content waits for DequeueContent.
        /// </summary>
        public bool HasContent()
        {
            // Only a snapshot: another thread may enqueue or dequeue right after, so the result of
            // DequeueContent still needs its own null check.
            return _evtArgs.Get() != null;
        }

        /// <summary>
        /// Detaches both handlers before stopping live mode and closing the source; setting
        /// bitmapLiveSource to null makes any later call do nothing.
        /// </summary>
        public override void Release()
        {
            if (null != bitmapLiveSource)
            {
                if (null != _hookedContentEvent)
                {
                    bitmapLiveSource.LiveContentEvent -= _hookedContentEvent;
                    _hookedContentEvent = null;
                }
                if (null != _hookedStatusEvent)
                {
                    bitmapLiveSource.LiveStatusEvent -= _hookedStatusEvent;
                    _hookedStatusEvent = null;
                }
                bitmapLiveSource.LiveModeStart = false;
                bitmapLiveSource.Close();
                bitmapLiveSource = null;
            }
        }

        /// <summary>
        /// bitmapLiveSource must be assigned first or the += throws NullReferenceException; calling
        /// this twice overwrites the stored handlers, so Release then detaches only the second
        /// pair.
        /// </summary>
        public void HookEvents(EventHandler evtContent, EventHandler evtStatus)
        {
            this._hookedContentEvent = evtContent;
            this._hookedStatusEvent = evtStatus;
            bitmapLiveSource.LiveContentEvent += _hookedContentEvent;
            bitmapLiveSource.LiveStatusEvent += _hookedStatusEvent;
        }
    }

    public class PlaybackStreamConfig : StreamConfig
    {
        public BitmapVideoSource bitmapVideoSource;
        public DateTime thisFrameTime;
        public bool hasValidImage;

        public PlaybackStreamConfig(
            ImExTkDotNet.VideoStream.CUBEFACE aFace,
            Item aStream,
            int anIndex)
             : base(aFace, aStream, anIndex)
        {
            // A new playback stream starts with its frame time set to construction time and
            // hasValidImage false.
            thisFrameTime = DateTime.Now;
        }

        /// <summary>
        /// Closes the video source once; after the field is nulled, repeat calls do nothing.
        /// </summary>
        public override void Release()
        {
            if (null != bitmapVideoSource)
            {
                bitmapVideoSource.Close();
                bitmapVideoSource = null;
            }
        }

    }

    public class LiveSessionConfig
    {
        protected ViewItemMgr _attachedVim;
        /// <summary>
        /// Taken by Attach while it swaps in and fills a new Streams list.
        /// </summary>
        protected readonly object _streamsLock;
        private readonly object _xStopLiveLock;
        private volatile bool _xStopLive;       // best effort, not required to be synchronized with setLiveStreams()

        public List<LiveStreamConfig> Streams { get; private set; }

        public bool GetStopLive()
        {
            lock (_xStopLiveLock) {
                return _xStopLive;  
            }
        }

        public void SetStopLive(bool stop)
        {
            lock (_xStopLiveLock) {
                _xStopLive = stop;      
            }
        }


        public LiveSessionConfig(ViewItemMgr vim)
        {
            _attachedVim = null;
            Streams = null;
            _streamsLock = new object();
            _xStopLiveLock = new object();
            // Starts true, so a new config reports stop-live as set until SetStopLive(false) is
            // called.
            _xStopLive = true;

            // Attach runs from the constructor, so Streams is a list (possibly empty) even when
            // vim is null.
            Attach(vim);
        }

        /// <summary>
        /// Replaces Streams before any check, so a null manager or a manager without a camera
        /// leaves an empty list and no attached manager; the previous stream configs are dropped
        /// here without calling their Release.
        /// </summary>
        public void Attach(ViewItemMgr vim)
        {
            lock (_streamsLock)
            {
                Streams = new List<LiveStreamConfig>();

                if (null == vim)
                {
                    _attachedVim = null;
                    return;
                }

                OpteraCamera cam = vim.GetCamera();
                if (null == cam)
                {
                    _attachedVim = null;
                    return;
                }

                var camInfo = cam.GetCameraInfo();

                // The counter gives each face its list position, e.g. three faces get indices 0, 1
                // and 2.
                int index = 0;
                foreach (ImExTkDotNet.VideoStream.CUBEFACE face in camInfo.faces)
                {
                    Streams.Add(new LiveStreamConfig(face, cam.GetStream(face), index++));
                }
                // Set only after the streams are built, so a non-null _attachedVim always comes
                // with a camera that was found.
                _attachedVim = vim;
            }
        }

        /// <summary>
        /// Strict &gt; keeps the first stream on ties, and a severity of 0 or less counts as no
        /// error. For severities [0, 2, 2] it returns stream 1's text; with all zeros or an empty
        /// list it returns null.
        /// </summary>
        public string GetWorstError()
        {
            // Only the single Worst error is returned, to keep things simple.
            int worstseveritySoFar = 0;
            int indexOfWorstSeverity = 0;

            for (int i = 0; i < Streams.Count; i++)
            {
                int s = Streams[i].error.GetSeverity();
                if (s > worstseveritySoFar)
                {
                    worstseveritySoFar = s;
                    indexOfWorstSeverity = i;
                }
            }
            return (0 == worstseveritySoFar) ? null : Streams[indexOfWorstSeverity].error.GetText();
        }

        /// <summary>
        /// Releases each stream's source but keeps the list, so Streams still names the faces
        /// afterwards.
        /// </summary>
        public void Release()
        {
            foreach (LiveStreamConfig config in Streams)
            {
                config.Release();
            }
            _attachedVim = null;
        }

        /// <summary>
        /// Each stream's flags are ORed in, so a flag set on any stream shows in the result; an
        /// empty list gives 0.
        /// </summary>
        public StatusFlags GetOverallStatus()
        {
            StatusFlags sf = 0;
            foreach (LiveStreamConfig sc in Streams)
            {
                sf |= sc.status;
            }
            return sf;
        }

        public override string ToString()
        {
            string camName = "not attached";
            if (null != _attachedVim)
                camName = _attachedVim.GetCamera().GetDisplayName(false);

            string strms = "no streams";

            if (null != Streams)
            {
                int n = Streams.Count;
                // Pluralises and leaves a trailing space before the face list, e.g. two faces give
                // "2 streams " followed by the two face names joined by "/".
                strms = n.ToString() + " stream" + ((1==n) ? " " : "s ");

                for (int i = 0; i < n; i++)
                {
                    strms += (0 != i ? "/" : "") + Streams[i].face.ToString();
                }
            }

            return "Live - " + camName + " - " + strms;
        }

    }

    /// <summary>
    /// Playback counterpart of LiveSessionConfig: same per-face stream building and error
    /// reporting, plus the camera type, but without the stop flag or status merging.
    /// </summary>
    public class PlaybackSessionConfig
    {
        protected ViewItemMgr _attachedVim;
        protected readonly object _streamsLock;

        public List<PlaybackStreamConfig> Streams { get; private set; }
        public CameraType CamType { get; private set; }

        public PlaybackSessionConfig(ViewItemMgr vim)
        {
            _attachedVim = null;
            Streams = null;
            _streamsLock = new object();

            Attach(vim);
        }

        public void Attach(ViewItemMgr vim)
        {
            lock (_streamsLock)
            {
                Streams = new List<PlaybackStreamConfig>();

                if (null == vim)
                {
                    _attachedVim = null;
                    // Detached state reports no camera type alongside the empty stream list.
                    CamType = CameraType.CAMTYPE__NONE__;
                    return;
                }

                OpteraCamera cam = vim.GetCamera();
                // Camera type comes from the camera info, which is read again below for the faces.
                CamType = cam.GetCameraInfo().camType;

                int index = 0;
                foreach (ImExTkDotNet.VideoStream.CUBEFACE face in cam.GetCameraInfo().faces)
                {
                    Streams.Add(new PlaybackStreamConfig(face, cam.GetStream(face), index++));
                }
                _attachedVim = vim;
            }
        }

        /// <summary>
        /// Same rules as the live GetWorstError: the first stream wins a tie, and null is returned
        /// when no severity is above 0.
        /// </summary>
        public string GetWorstError()
        {
            // Only the single Worst error is returned, to keep things simple.
            int worstseveritySoFar = 0;
            int indexOfWorstSeverity = 0;
            for (int i = 0; i < Streams.Count; i++)
            {
                int s = Streams[i].error.GetSeverity();
                if (s > worstseveritySoFar)
                {
                    worstseveritySoFar = s;
                    indexOfWorstSeverity = i;
                }
            }
            return (0 == worstseveritySoFar) ? null : Streams[indexOfWorstSeverity].error.GetText();
        }

        public void Release()
        {
            foreach (PlaybackStreamConfig config in Streams)
            {
                config.Release();
            }
            _attachedVim = null;
        }

        public override string ToString()
        {
            string camName = "not attached";
            if (null != _attachedVim)
                camName = _attachedVim.GetCamera().GetDisplayName(false);

            string strms = "no streams";

            if (null != Streams)
            {
                int n = Streams.Count;
                strms = n.ToString() + " stream" + ((1 == n) ? " " : "s ");

                for (int i = 0; i < n; i++)
                {
                    strms += (0 != i ? "/" : "") + Streams[i].face.ToString();
                }
            }

            return "PlayBack - " + camName + " - " + strms;
        }
    }

    // Minimal thread-safe try-lock flag. Please do not confuse this class with ordinary C# locks.
    public class Locker
    {
        /// <summary>
        /// 0 means free and 1 means taken.
        /// </summary>
        private int _flag;

        public Locker(bool startLocked = false)
        {
            _flag = (startLocked) ? 1 : 0;
        }

        /// <summary>
        /// CompareExchange writes 1 only when the flag is 0, atomically, so exactly one of several
        /// racing callers gets true; the others get false right away instead of waiting.
        /// </summary>
        public bool Take()
        {
            int origvalue = Interlocked.CompareExchange(ref _flag, 1, 0);
            return (0 == origvalue);
        }

        /// <summary>
        /// A plain store that frees the flag no matter who took it; calling it while free changes
        /// nothing.
        /// </summary>
        public void Release()
        {
            _flag = 0;
        }
    }

    // Minimal thread-safe exchange of a single object. Please do not confuse this class with ordinary C# locks.
    public class Locked<T>
    {
        private readonly object _lock;
        private T _value;

        public Locked(T startValue)
        {
            _value = startValue;
            _lock = new object();
        }

        // Flicking a value into this container swaps old value out
        public T Set(T newValue)
        {
            // The swap returns the value it replaced, so a caller can read and clear in one locked
            // step, as DequeueContent does.
            lock (_lock)
            {
                T oldValue = _value;
                _value = newValue;
                return oldValue;
            }
        }

        // Client can Get() frequently (low cost if lots of no change)
        public T Get()
        {
            // Locking here as well means Get never sees a value halfway through a Set.
            lock (_lock)
            {
                return _value;
            }
        }
    }
}
