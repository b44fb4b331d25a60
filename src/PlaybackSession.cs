/*
 * Plays recorded video for each cube face of a camera in a view tile, following the client's
 * playback timeline and commands. Two message receivers store the latest timeline time and turn
 * command strings into a pending Command. A dedicated fetch thread reads these on each pass,
 * sleeping 50 ms between passes. Each pass fetches a frame for the timeline face first, then the
 * frame nearest that frame's time for every other face. Frames far from the wanted time are drawn
 * grayed, and when the selected tile moves the timeline it posts a Goto so that other views
 * follow.
 */
using ImExTkDotNet;
using System;
using System.Collections.Generic;
using System.Threading;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;

namespace SelsaLin
{
    public class PlaybackSession : Session
    {
        private PlaybackSessionConfig _cfg;

        //  ================================================================== communication
        private Locked<VideoStream.CUBEFACE> _timelineFace;
        /// <summary>
        /// Cleared by Close. The fetch loop and each per-face step of BFT_ShowNextFrame check it,
        /// so a close stops work between faces.
        /// </summary>
        private volatile bool _allowPlayback;
        private readonly object _allowPlaybackLock = new object();

        private bool GetAllowPlayback()
        {
            lock (_allowPlaybackLock)
            {
                return _allowPlayback;
            }
        }

        private void SetAllowPlayback(bool allow)
        {
            lock (_allowPlaybackLock)
            {
                _allowPlayback = allow;
            }
        }

        //  ====================================================================== options and constants

        private enum CmdClass
        {
            /// <summary>
            /// Bits shared by Command values: Forward or Reverse gives the direction, and
            /// ChangesTimeline marks commands after which a selected tile posts Goto.
            /// </summary>
            Forward             = 0x1000,
            Reverse             = 0x2000,
            ChangesTimeline     = 0x4000
        };

        private enum Command
        {
            Idle                = 0,
            SyncFrame           = 1,
            /// <summary>
            /// Each command is its class bits plus a unique low bit; for example, GoStart is 0x4000
            /// | 0x2000 | 0x2 = 0x6002.
            /// </summary>
            GoStart             = (int)CmdClass.ChangesTimeline | (int)CmdClass.Reverse | 0x2,
            GoEnd               = (int)CmdClass.ChangesTimeline | (int)CmdClass.Forward | 0x4,
            NextSequence        = (int)CmdClass.ChangesTimeline | (int)CmdClass.Forward | 0x8,
            PrevSequence        = (int)CmdClass.ChangesTimeline | (int)CmdClass.Reverse | 0x10,
            NextFrame           = (int)CmdClass.ChangesTimeline | (int)CmdClass.Forward | 0x20,
            PrevFrame           = (int)CmdClass.ChangesTimeline | (int)CmdClass.Reverse | 0x40,
            /// <summary>
            /// Play commands lack ChangesTimeline, so starting playback posts no Goto.
            /// </summary>
            PlayFwd             = (int)CmdClass.Forward | 0x80,
            PlayRev             = (int)CmdClass.Reverse | 0x100,
            /// <summary>
            /// Set by the fetch loop after PlayFwd or PlayRev, so later passes keep playing by
            /// fetching at the timeline time.
            /// </summary>
            PlayFwdContinue     = (int)CmdClass.Forward | 0x200,
            PlayRevContinue     = (int)CmdClass.Reverse | 0x400
        };

        /// <summary>
        /// Used only to give the fetch thread a distinct name.
        /// </summary>
        private readonly int _idCounter;

        /// <summary>
        /// Collects redisplay requests and lets the fetch loop act on them only on every eleventh
        /// Check. The countdown starts at 10, the first ten calls only decrement it, and the
        /// eleventh resets it and consumes any pending request.
        /// </summary>
        private class RedisplayCfg
        {
            private const int CountdownFrom = 10;

            private bool _requested;
            private int _countdown;
            private readonly Locker _locker;

            public RedisplayCfg()
            {
                _requested = false;
                _countdown = CountdownFrom;
                _locker = new Locker(false);
            }

            /// <summary>
            /// If the locker cannot be taken, the request is not recorded.
            /// </summary>
            public void Request(bool wantRedisplay)
            {
                if (_locker.Take())
                {
                    try
                    {
                        _requested = wantRedisplay;
                    }
                    finally
                    {
                        _locker.Release();
                    }
                }
            }

            /// <summary>
            /// Returns true, and clears the request, only on a counted-out call with a request
            /// pending. With the fetch loop's 50 ms sleep, this is roughly every 550 ms plus fetch
            /// time.
            /// </summary>
            public bool Check()
            {
                if (_countdown-- <= 0)
                {
                    _countdown = CountdownFrom;

                    if (_locker.Take())
                    {
                        try
                        {
                            if (_requested)
                            {
                                _requested = false;
                                return true;
                            }
                        }
                        finally
                        {
                            _locker.Release();
                        }
                    }
                }
                return false;
            }
        }

        private readonly RedisplayCfg _redisplay = new RedisplayCfg();

        public void RequestRedisplay()
        {
            _redisplay.Request(true);
        }

        private readonly DateTime _lastTimePassedBackToFramework = DateTime.MinValue;

        private volatile Thread _fetchThread;

        //  ================================================= current timeline play position from others
        private Locked<DateTime> _currPlayingTime;

        //  ========================================================================================= movable cmd data
        private Command _cmd;

        //  ============================================================= construct/destruct

        public PlaybackSession(UserCtrl userCtrl, int counter) : base(userCtrl)
        {
            _idCounter = counter;

            // _busy is held for the whole of Setup and released in finally, so a Setup that throws
            // still frees it.
            _busy = new Locker(true);

            try
            {
                Setup();
            }
            finally
            {
                _busy.Release();
            }
        }

        /// <summary>
        /// Clears the playback flag first so the fetch loop ends, and unregisters both receivers so
        /// that no further messages change the time or command. It then waits up to two seconds for
        /// the thread before releasing the streams.
        /// </summary>
        public override void Close()
        {
            SetAllowPlayback(false);

            _usrCtl.Header.ShowStatus();

            _ = EnvironmentManager.Instance.UnRegisterReceiver(_timeChangedReceiver);
            _timeChangedReceiver = null;
            _ = EnvironmentManager.Instance.UnRegisterReceiver(_commandReceiver);
            _commandReceiver = null;

            Thread t = _fetchThread;
            if (t != null)
            {
                _ = t.Join(new TimeSpan(0, 0, 0, 2));
                _fetchThread = null;
            }

            _cfg.Release();
        }

        private object _timeChangedReceiver;
        private object _commandReceiver;

        /// <summary>
        /// The receivers are registered and the playback flag is set before the thread starts.
        /// Without the flag the loop would exit on its first check, and the first pass already sees
        /// incoming messages.
        /// </summary>
        private void Setup()
        {
            _cfg = new PlaybackSessionConfig(_usrCtl.ViewItemManager);

            _fetchThread = null;

            _currPlayingTime = new Locked<DateTime>(DateTime.UtcNow);

            _timelineFace = new Locked<VideoStream.CUBEFACE>(_usrCtl.ViewItemManager.GetTimelineFace());

            _cfg.Attach(_usrCtl.ViewItemManager);

            _fetchThread = new Thread(BitmapFetchThread) { Name = "bitmapFetch" + _idCounter };

            _timeChangedReceiver = EnvironmentManager.Instance.RegisterReceiver(PlaybackTimeChangedHandler, new PlaybackControllerFilter(MessageId.SmartClient.PlaybackCurrentTimeIndication, _usrCtl.WindowInformation));
            _commandReceiver = EnvironmentManager.Instance.RegisterReceiver(PlaybackCommandHandler, new PlaybackControllerFilter(MessageId.SmartClient.PlaybackIndication, _usrCtl.WindowInformation));

            // Leaves a redisplay pending for the first counted-out Check in the fetch loop.
            _redisplay.Request(true);

            SetAllowPlayback(true);

            _fetchThread.Start();
        }

        public void OnVimChanged(object sender, EventArgs e)
        {
            _timelineFace.Set(_usrCtl.ViewItemManager.GetTimelineFace());
        }

        //  ============================================================= event handlers

        private object PlaybackTimeChangedHandler(Message message, FQID dest, FQID sender)
        {
            // Stores the timeline time the platform reports; the fetch loop compares it with the
            // last time it served.
            _currPlayingTime.Set((DateTime)message.Data);
            Thread.Sleep(10);
            return null;
        }

        /// <summary>
        /// Maps the platform's playback command strings to a pending Command for the fetch loop to
        /// pick up. Unknown strings leave the pending command unchanged, and a later message
        /// overwrites an earlier one that has not yet been picked up.
        /// </summary>
        private object PlaybackCommandHandler(Message message, FQID dest, FQID sender)
        {
            if (message.Data is PlaybackCommandData command)
            {
                switch (command.Command)
                {
                case "Begin":
                    _cmd = Command.GoStart;
                    break;
                case "End":
                    _cmd = Command.GoEnd;
                    break;
                case "Previous":
                    _cmd = Command.PrevFrame;
                    break;
                case "Next":
                    _cmd = Command.NextFrame;
                    break;
                case "PreviousSequence":
                    _cmd = Command.PrevSequence;
                    break;
                case "NextSequence":
                    _cmd = Command.NextSequence;
                    break;
                case "Play":
                case "PlayForward":
                    _cmd = Command.PlayFwd;
                    break;
                case "PlayReverse":
                    _cmd = Command.PlayRev;
                    break;
                case "PlayStop":
                    _cmd = Command.Idle;
                    break;
                }
            }
            return null;
        }

        private void BFT_SendPlaybackCommand(string playbackCmd, DateTime tstamp) // tell others my play state
        {
            EnvironmentManager.Instance.PostMessage(
                new Message(MessageId.SmartClient.PlaybackCommand, new PlaybackCommandData { Command = playbackCmd, DateTime = tstamp }));
        }

        /// <summary>
        /// Updates the header with the time actually shown and returns it: the timeline face's
        /// frame time when its image is valid, otherwise the requested time. When this tile is
        /// selected and the command moved the timeline, it first posts Goto with that frame time so
        /// that the other views follow.
        /// </summary>
        private DateTime BFT_DealWithFrameTime(int timelineIdx, DateTime requestedTime, Command cmd)
        {
            PlaybackStreamConfig scfg = _cfg.Streams[timelineIdx];

            if (scfg == null)
            {
                // Without a timeline stream, the header is cleared and the requested time is
                // passed back unchanged.
                _usrCtl.Header.ShowStatus();
                return requestedTime;
            }

            bool causedTimelineChange = ((int)cmd & (int)CmdClass.ChangesTimeline) != 0;

            if (_usrCtl.Selected && causedTimelineChange) // letting others go somewhere
            {
                BFT_SendPlaybackCommand("Goto", scfg.thisFrameTime);
            }

            DateTime newTime = requestedTime;

            if (scfg.hasValidImage)
            {
                _usrCtl.Header.ShowStatus(scfg.thisFrameTime);
                newTime = scfg.thisFrameTime;
            }
            else
            {
                _usrCtl.Header.ShowStatus(requestedTime);
            }

            return newTime;
        }

        /// <summary>
        /// Example: 10:00:00.000 and 10:00:00.300 differ by 3,000,000 ticks, above the 2,500,000
        /// limit, so they are not close enough.
        /// </summary>
        private bool BFT_TimeIsCloseEnough(DateTime a, DateTime b)
        {
            TimeSpan span = a - b; // ticks are 10ths of usec; keep within a quarter of a second
            return Math.Abs(span.Ticks) < 2500000;
        }

        /// <summary>
        /// Fetches the timeline face's frame for a command. Step commands use the source's relative
        /// navigation, while SyncFrame and the play-continue commands fetch at the requested time.
        /// If that yields nothing, the nearest frame is used, and a frame more than a quarter
        /// second from the requested time is marked not valid so that it is drawn grayed.
        /// </summary>
        private BitmapData BFT_GetFrame(int idx, DateTime requestedTime, Command cmd) // typical thread context
        {
            BitmapData mdata = null;

            PlaybackStreamConfig scfg = _cfg.Streams[idx];

            // Stays true when no frame is found at all; the caller then handles the null.
            scfg.hasValidImage = true; // live odds are good

            if ((scfg.stream == null) || (scfg.bitmapVideoSource == null))
            {
                return null;
            }

            switch (cmd)
            {
            case Command.GoStart:
                mdata = scfg.bitmapVideoSource.GetBegin();
                break;

            case Command.GoEnd:
                mdata = scfg.bitmapVideoSource.GetEnd();
                break;

            case Command.PrevSequence:
                mdata = scfg.bitmapVideoSource.GetPreviousSequence();
                break;

            case Command.NextSequence:
                mdata = scfg.bitmapVideoSource.GetNextSequence();
                break;

            case Command.PlayFwd:
            case Command.NextFrame:
                mdata = scfg.bitmapVideoSource.GetNext();
                break;

            case Command.PlayRev:
            case Command.PrevFrame:
                mdata = scfg.bitmapVideoSource.GetPrevious();
                break;

            case Command.SyncFrame:
            case Command.PlayFwdContinue:
            case Command.PlayRevContinue:
                mdata = scfg.bitmapVideoSource.Get(requestedTime);
                break;
            }

            if (mdata == null)
            {
                mdata = scfg.bitmapVideoSource.GetNearest(requestedTime);
            }

            if ((mdata != null) && !BFT_TimeIsCloseEnough(mdata.DateTime, requestedTime))
            {
                scfg.hasValidImage = false;
            }

            return mdata;
        }

        /// <summary>
        /// Fetches the frame nearest the timeline face's time for another face. No frame, or one
        /// more than a quarter second away, marks the image not valid.
        /// </summary>
        private BitmapData BFT_GetCompanionFrame(int idx, DateTime requestedTime) // typical thread context, non-timeline thread
        {
            BitmapData mdata = null;

            PlaybackStreamConfig scfg = _cfg.Streams[idx];

            scfg.hasValidImage = true; // optimistic

            if (scfg.stream == null)
            {
                return null;
            }

            if (scfg.bitmapVideoSource == null)
            {
                scfg.hasValidImage = false;
                return null;
            }

            mdata = scfg.bitmapVideoSource.GetNearest(requestedTime); // nearest...

            if ((mdata == null) || !BFT_TimeIsCloseEnough(mdata.DateTime, requestedTime))
            {
                scfg.hasValidImage = false;
            }

            return mdata;
        }

        private void BFT_ShowVacantFace(PlaybackStreamConfig scfg)
        {
            CameraInfo info = _usrCtl.ViewItemManager.GetCamera().GetCameraInfo();
            // Draws the face as vacant, sized as width times height for the stream's index.
            _usrCtl.VacantToImextk(info.widths[scfg.index] * info.heights[scfg.index], scfg.face);
        }

        /// <summary>
        /// Draws one frame for every face in a pass. The timeline face goes first, and when its
        /// frame is valid, its actual frame time replaces requestedTime, so the other faces are
        /// matched to the frame shown rather than the time asked for. Example: three streams with
        /// timelineIdx 1 give the order 1, 0, 2.
        /// </summary>
        private void BFT_ShowNextFrame(int timelineIdx, DateTime requestedTime, Command cmd) // typical thread context
        {
            List<int> indices = new List<int>();

            indices.Add(timelineIdx);

            for (int i = 0; i < _cfg.Streams.Count; ++i)
            {
                if (i != timelineIdx)
                {
                    indices.Add(i);
                }
            }

            for (int i = 0; (i < indices.Count) && GetAllowPlayback(); ++i)
            {
                PlaybackStreamConfig scfg = _cfg.Streams[indices[i]];

                if (scfg == null)
                {
                    continue;
                }

                scfg.hasValidImage = true; // live hope

                if (scfg.stream == null)
                {
                    scfg.hasValidImage = false;
                    BFT_ShowVacantFace(scfg);
                    scfg.error.Clear();
                    continue;
                }

                if (scfg.bitmapVideoSource == null)
                {
                    // Sources that failed to initialize, or were released after an error, are
                    // re-created here on the next pass.
                    scfg.bitmapVideoSource = BFT_InitVideoSource(scfg.stream, scfg.index);

                    if (scfg.bitmapVideoSource == null)
                    {
                        continue; // keep trying to init until stream is fixed or dropped
                    }

                    scfg.error.Clear();
                }

                BitmapData mdata = null;

                try
                {
                    // Position 0 of indices always holds the timeline face.
                    if (i == 0)
                    {
                        mdata = BFT_GetFrame(indices[i], requestedTime, cmd);

                        if (scfg.hasValidImage && (mdata != null))
                        {
                            requestedTime = mdata.DateTime;
                        }
                    }
                    else
                    {
                        mdata = BFT_GetCompanionFrame(indices[i], requestedTime);
                    }

                    // When no frame is found at all, the source's end frame is shown grayed
                    // instead.
                    if (mdata == null)
                    {
                        mdata = scfg.bitmapVideoSource.GetEnd();
                        scfg.hasValidImage = false;
                    }
                }
                catch (Exception)
                {
                    // The source is released so that the next pass re-creates it.
                    scfg.error.Set(StreamError.ErrConnectionLostToServer, null);
                    scfg.Release();
                    scfg.hasValidImage = false;
                    mdata = null;
                    continue; // keep trying to init until stream is fixed or dropped
                }

                if (mdata == null)
                {
                    BFT_ShowVacantFace(scfg);
                    continue;
                }

                scfg.error.Clear();
                // Frames marked not valid are drawn grayed; thisFrameTime records the time shown,
                // which BFT_DealWithFrameTime reports for the timeline face.
                _usrCtl.YUVToImextk(mdata, scfg.face, grayedOut: !scfg.hasValidImage);
                scfg.thisFrameTime = mdata.DateTime;
                mdata.Dispose();
            }
        }

        /// <summary>
        /// If Init fails, the source is dropped and the call sleeps 250 ms, which also spaces out
        /// the retries made on later passes.
        /// </summary>
        private BitmapVideoSource BFT_InitVideoSource(VideoOS.Platform.Item stream, int idx)
        {
            CameraInfo info = _usrCtl.ViewItemManager.GetCamera().GetCameraInfo();

            BitmapVideoSource bitmapSource = new BitmapVideoSource(stream);

            bitmapSource.SetKeepAspectRatio(false, false);

            try
            {
                bitmapSource.Init(info.widths[idx], info.heights[idx], BitmapFormat.YUYV);
            }
            catch (Exception)
            {
                Thread.Sleep(250);
                return null; // try again periodically
            }

            return bitmapSource;
        }

        /// <summary>
        /// Runs until Close clears the playback flag. Each pass reads the pending command, the
        /// wanted time and the timeline face. It turns an idle pass into SyncFrame when the
        /// timeline time has moved or a redisplay is due, draws the faces and updates the header,
        /// then shows the worst error and sleeps 50 ms.
        /// </summary>
        private void BitmapFetchThread() // context
        {
            CameraInfo info = _usrCtl.ViewItemManager.GetCamera().GetCameraInfo();

            //  ----------------------------------------------------- initialize video sources
            foreach (PlaybackStreamConfig scfg in _cfg.Streams)
            {
                if (scfg != null)
                {
                    if (scfg.stream != null)
                    {
                        scfg.bitmapVideoSource = BFT_InitVideoSource(scfg.stream, scfg.index);
                    }
                }
            }
            //  -------------------------------------------------------------------- while open

            DateTime nextForcedTimelineCmdTime = DateTime.MinValue;
            // Timeline time last served. Together with nextForcedTimelineCmdTime, the time this
            // tile last reported, it decides whether a time change needs a resync.
            DateTime playBackLastTimeRequested = DateTime.MinValue;
            
            while (GetAllowPlayback())
            {
                //  ----------------------------------------- flash accumulated command when time window has passed

                Command cmd = _cmd;
                DateTime timeWant = _currPlayingTime.Get();
                VideoStream.CUBEFACE tlFace = _timelineFace.Get();
                // A timeline face not found among the streams falls back to stream 0.
                int timelineIdx = Math.Max(_cfg.Streams.FindIndex(x => x.face == tlFace), 0);

                // A changed timeline time within a quarter second of the time this tile last
                // reported does not force a resync.
                if ((cmd == Command.Idle) && (playBackLastTimeRequested != timeWant) && !BFT_TimeIsCloseEnough(timeWant, nextForcedTimelineCmdTime))
                {
                    cmd = Command.SyncFrame;
                }

                if ((cmd == Command.Idle) && _redisplay.Check())
                {
                    cmd = Command.SyncFrame;
                    _redisplay.Request(false);
                }

                // Play commands turn into their continue forms and stay pending across passes,
                // while every other command runs once and resets to Idle.
                switch (cmd)
                {
                case Command.PlayFwd:
                case Command.PlayFwdContinue:
                    _cmd = Command.PlayFwdContinue;
                    break;
                case Command.PlayRev:
                case Command.PlayRevContinue:
                    _cmd = Command.PlayRevContinue;
                    break;
                default:
                    _cmd = Command.Idle;
                    break;
                }

                if (cmd != Command.Idle) // concurrent idle's possible, harmless
                {
                    BFT_ShowNextFrame(timelineIdx, timeWant, cmd);
                    nextForcedTimelineCmdTime = BFT_DealWithFrameTime(timelineIdx, timeWant, cmd);
                    playBackLastTimeRequested = timeWant;
                }

                // Shown on every pass, idle or not, so errors set in BFT_ShowNextFrame reach the
                // display.
                _usrCtl.ShowError(_cfg.GetWorstError());
                Thread.Sleep(50);
            }
        }
    }
}
