/*
 * Streams live video for each cube face of a camera into a view tile and turns each face's live
 * status into error text and header state. Frame events arrive on the sources' own threads and are
 * only stored per stream. A static channel and its single reader then run one render at a time on
 * the owning control's UI thread. A static set marks which sessions are already queued, so many
 * frames collapse into one queue entry per session. Each render draws one frame, chosen round
 * robin across faces, and the session queues itself again while frames remain and live is not
 * stopped.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;
using ImExTkDotNet;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Live;

namespace SelsaLin
{
    public class LiveSession : Session
    {
        //  =============================================================================== construction/destruction
        private static readonly ConcurrentDictionary<LiveSession, byte> s_items;
        /// <summary>
        /// Shared by every session: it holds at most 100 queued sessions, accepts writes from any
        /// thread, and is drained by the single reader started in the static constructor.
        /// </summary>
        private static readonly Channel<LiveSession> s_renderQueue;
        private readonly LiveSessionConfig _cfg;
        /// <summary>
        /// Index of the stream rendered last; SelectNextEventToRender advances it before looking,
        /// so each search starts at the following stream.
        /// </summary>
        private int _roundRobinIdx;

        static LiveSession()
        {
            s_items = new ConcurrentDictionary<LiveSession, byte>();
            // With DropWrite, a full queue discards the new entry instead of making writers wait.
            s_renderQueue = Channel.CreateBounded<LiveSession>(new BoundedChannelOptions(capacity: 100)
            {
                SingleWriter = false,
                SingleReader = true,
                FullMode = BoundedChannelFullMode.DropWrite
            });
            // Starts the single reader for the queue that all sessions share; the task is not
            // awaited, and ProcessQueueAsync catches its own exceptions.
            _ = Task.Run(ProcessQueueAsync);
        }

        /// <summary>
        /// Creates one BitmapLiveSource per configured stream and hooks its content and status
        /// events to the handler pair for its face, so each callback knows which face it serves.
        /// Streams with no video item get a vacant face instead, and null entries are skipped.
        /// </summary>
        public LiveSession(UserCtrl userCtrl) : base(userCtrl)
        {
            _cfg = new LiveSessionConfig(_usrCtl.ViewItemManager);
            _roundRobinIdx = 0;

            CameraInfo info = _usrCtl.ViewItemManager.GetCamera().GetCameraInfo();

            for (int idx = 0; idx < _cfg.Streams.Count; ++idx)
            {
                LiveStreamConfig scfg = _cfg.Streams[idx];

                if (scfg != null)
                {
                    if (scfg.stream == null)
                    {
                        // A face without a stream is drawn vacant at once, sized as width times
                        // height for its index; for example, 1920 by 1080 gives 2073600.
                        _usrCtl.VacantToImextk(info.widths[scfg.index] * info.heights[scfg.index], scfg.face);
                    }
                    else
                    {
                        scfg.bitmapLiveSource = new BitmapLiveSource(scfg.stream, BitmapFormat.YUYV);

                        switch (scfg.face)
                        {
                            case VideoStream.CUBEFACE.Mosaic:
                                scfg.HookEvents(BitmapLiveSourceLiveContentEvent_Mosaic, BitmapLiveSourceStatusEvent_Mosaic);
                                break;
                            case VideoStream.CUBEFACE.Front:
                                scfg.HookEvents(BitmapLiveSourceLiveContentEvent_Front, BitmapLiveSourceStatusEvent_Front);
                                break;
                            case VideoStream.CUBEFACE.Back:
                                scfg.HookEvents(BitmapLiveSourceLiveContentEvent_Back, BitmapLiveSourceStatusEvent_Back);
                                break;
                            case VideoStream.CUBEFACE.Left:
                                scfg.HookEvents(BitmapLiveSourceLiveContentEvent_Left, BitmapLiveSourceStatusEvent_Left);
                                break;
                            case VideoStream.CUBEFACE.Right:
                                scfg.HookEvents(BitmapLiveSourceLiveContentEvent_Right, BitmapLiveSourceStatusEvent_Right);
                                break;
                            case VideoStream.CUBEFACE.Up:
                                scfg.HookEvents(BitmapLiveSourceLiveContentEvent_Up, BitmapLiveSourceStatusEvent_Up);
                                break;
                            case VideoStream.CUBEFACE.Down:
                                scfg.HookEvents(BitmapLiveSourceLiveContentEvent_Down, BitmapLiveSourceStatusEvent_Down);
                                break;
                        }

                        scfg.bitmapLiveSource.SingleFrameQueue = false;
                        scfg.bitmapLiveSource.Width = info.widths[idx];
                        scfg.bitmapLiveSource.Height = info.heights[idx];
                        scfg.bitmapLiveSource.SetWidthHeight();
                        scfg.bitmapLiveSource.SetKeepAspectRatio(false, false);
                        scfg.bitmapLiveSource.Init();
                        scfg.bitmapLiveSource.LiveModeStart = true;
                    }
                }
            }

            // Cleared only after every source is set up; the render path checks this flag before
            // drawing.
            _cfg.SetStopLive(false);
        }

        /// <summary>
        /// Sets the stop flag first, so queued renders draw nothing and ProcessQueueAsync stops
        /// queuing this session again. It then resets the header and releases the stream configs.
        /// </summary>
        public override void Close()
        {
            _cfg.SetStopLive(true);
            _usrCtl.Header.ShowStatus();
            _cfg.Release();
        }

        //  =============================================================================================== external API
        public void OnVimChanged(object sender, EventArgs e)
        {

        }

        //  =============================================================================================== event handlers
        private void BitmapLiveSourceStatusEvent_Mosaic(object sender, EventArgs e)
        {
            BitmapLiveSourceStatusEvent(e, VideoStream.CUBEFACE.Mosaic);
        }

        private void BitmapLiveSourceStatusEvent_Front(object sender, EventArgs e)
        {
            BitmapLiveSourceStatusEvent(e, VideoStream.CUBEFACE.Front);
        }

        private void BitmapLiveSourceStatusEvent_Back(object sender, EventArgs e)
        {
            BitmapLiveSourceStatusEvent(e, VideoStream.CUBEFACE.Back);
        }

        private void BitmapLiveSourceStatusEvent_Left(object sender, EventArgs e)
        {
            BitmapLiveSourceStatusEvent(e, VideoStream.CUBEFACE.Left);
        }

        private void BitmapLiveSourceStatusEvent_Right(object sender, EventArgs e)
        {
            BitmapLiveSourceStatusEvent(e, VideoStream.CUBEFACE.Right);
        }

        private void BitmapLiveSourceStatusEvent_Up(object sender, EventArgs e)
        {
            BitmapLiveSourceStatusEvent(e, VideoStream.CUBEFACE.Up);
        }

        private void BitmapLiveSourceStatusEvent_Down(object sender, EventArgs e)
        {
            BitmapLiveSourceStatusEvent(e, VideoStream.CUBEFACE.Down);
        }

        /// <summary>
        /// Stores one face's status flags and updates that face's error and the header. If any
        /// error flag is set, the matching errors are set, the worst error is shown, and the method
        /// returns without touching the header. Otherwise the face's error is cleared, and the
        /// header shows recording and motion from the overall status, or a plain status when that
        /// status lacks LiveFeed.
        /// </summary>
        private void BitmapLiveSourceStatusEvent(EventArgs e, VideoStream.CUBEFACE face) // on live status change
        {
            // Run on the tile's thread, so that each overall status sees every face's status stored
            // before it, and the last one shown is the latest.
            if (_usrCtl.InvokeRequired)
            {
                // Invoke blocks the source thread until the UI thread has run the call; the
                // original call then returns without doing the work itself.
                _usrCtl.Invoke(new MethodInvoker(
                    delegate { BitmapLiveSourceStatusEvent(e, face); })
                );

                return;
            }

            // The face's position in the camera's face list serves as the index into _cfg.Streams;
            // a face that is not in that list is ignored.
            int idx = _usrCtl.ViewItemManager.GetCamera().GetCameraInfo().faces.FindIndex(x => face == x);

            if (idx < 0)
            {
                return;
            }

            // Only LiveStatusEventArgs carry status flags; other argument types are dropped.
            if (!(e is LiveStatusEventArgs lseArgs))
            {
                return;
            }

            LiveStreamConfig scfg = _cfg.Streams[idx];

            scfg.status = lseArgs.CurrentStatusFlags;

            // Read after this face's status is stored, so the overall value already includes it.
            StatusFlags flags = _cfg.GetOverallStatus();

            if ((scfg.status & (StatusFlags.Notification | StatusFlags.CameraConnectionLost | StatusFlags.DatabaseFail | StatusFlags.RunningOutOfDiskSpace | StatusFlags.ClientLiveStopped)) != 0)
            {
                if ((scfg.status & StatusFlags.CameraConnectionLost) != 0)
                {
                    // A connection loss before the first frame has been drawn shows the face as
                    // vacant rather than as an error message.
                    if (scfg.HasSeenActivity)
                    {
                        scfg.error.Set(StreamError.ErrCameraConnectionLost, null);
                    }
                    else
                    {
                        CameraInfo info = _usrCtl.ViewItemManager.GetCamera().GetCameraInfo();
                        _usrCtl.VacantToImextk(info.widths[scfg.index] * info.heights[scfg.index], scfg.face);
                    }
                }
                // Several flags can be set at once. Each matching flag calls Set in this order,
                // and the message shown is whatever GetWorstError then returns.
                if ((scfg.status & StatusFlags.DatabaseFail) != 0)
                {
                    scfg.error.Set(StreamError.ErrDatabaseFailure, null);
                }
                if ((scfg.status & StatusFlags.RunningOutOfDiskSpace) != 0)
                {
                    scfg.error.Set(StreamError.ErrDiskFull, null);
                }
                if ((scfg.status & StatusFlags.ClientLiveStopped) != 0)
                {
                    scfg.error.Set(StreamError.ErrClientLiveStopped, null);
                }
                if ((scfg.status & StatusFlags.Notification) != 0)
                {
                    scfg.error.Set(StreamError.ErrNotification, null);
                }
                _usrCtl.ShowError(_cfg.GetWorstError());
                return;
            }

            // No error flag is set, so this face's error is cleared, but another face's error may
            // still be the worst one shown.
            scfg.error.Clear();

            _usrCtl.ShowError(_cfg.GetWorstError());

            if ((flags & StatusFlags.LiveFeed) == 0)
            {
                _usrCtl.Header.ShowStatus();
            }
            else
            {
                _usrCtl.Header.ShowStatus((flags & StatusFlags.Recording) != 0, (flags & StatusFlags.Motion) != 0);
            }
        }

        private void BitmapLiveSourceLiveContentEvent_Mosaic(object sender, EventArgs e)
        {
            BitmapLiveSourceLiveContentEventGate(e, VideoStream.CUBEFACE.Mosaic);
        }

        private void BitmapLiveSourceLiveContentEvent_Front(object sender, EventArgs e)
        {
            BitmapLiveSourceLiveContentEventGate(e, VideoStream.CUBEFACE.Front);
        }

        private void BitmapLiveSourceLiveContentEvent_Back(object sender, EventArgs e)
        {
            BitmapLiveSourceLiveContentEventGate(e, VideoStream.CUBEFACE.Back);
        }

        private void BitmapLiveSourceLiveContentEvent_Left(object sender, EventArgs e)
        {
            BitmapLiveSourceLiveContentEventGate(e, VideoStream.CUBEFACE.Left);
        }

        private void BitmapLiveSourceLiveContentEvent_Right(object sender, EventArgs e)
        {
            BitmapLiveSourceLiveContentEventGate(e, VideoStream.CUBEFACE.Right);
        }

        private void BitmapLiveSourceLiveContentEvent_Up(object sender, EventArgs e)
        {
            BitmapLiveSourceLiveContentEventGate(e, VideoStream.CUBEFACE.Up);
        }

        private void BitmapLiveSourceLiveContentEvent_Down(object sender, EventArgs e)
        {
            BitmapLiveSourceLiveContentEventGate(e, VideoStream.CUBEFACE.Down);
        }

        /// <summary>
        /// Runs on the thread that raised the frame event and draws nothing: it only stores the
        /// event on the face's stream and asks for a render.
        /// </summary>
        private void BitmapLiveSourceLiveContentEventGate(EventArgs e, VideoStream.CUBEFACE face) // on bitmap ready
        {
            int idx = _usrCtl.ViewItemManager.GetCamera().GetCameraInfo().faces.FindIndex(x => face == x);

            if (idx < 0)
            {
                return;
            }

            _cfg.Streams[idx].EnqueueContent(e);

            ScheduleRender();
        }

        /// <summary>
        /// Queues this session at most once. The s_items mark stays set until ProcessQueueAsync has
        /// finished a render for it, so frames that arrive from several faces in the meantime add
        /// no further entries.
        /// </summary>
        private void ScheduleRender()
        {
            if (!s_items.TryAdd(this, 0))
            {
                return;
            }

            // If the channel refuses the write, the mark is removed so that a later frame can
            // queue the session again.
            if (!s_renderQueue.Writer.TryWrite(this))
            {
                s_items.TryRemove(this, out _);
            }
        }

        /// <summary>
        /// Single consumer of the shared queue. Each session it reads is rendered on that session's
        /// control UI thread via BeginInvoke, and the loop awaits EndInvoke before taking the next,
        /// so renders across all sessions run one at a time. Exceptions from a render are
        /// swallowed, so one failing session does not stop the loop.
        /// </summary>
        private static async Task ProcessQueueAsync()
        {
            try
            {
                while (await s_renderQueue.Reader.WaitToReadAsync())
                {
                    while (s_renderQueue.Reader.TryRead(out LiveSession item))
                    {
                        try
                        {
                            IAsyncResult x = item._usrCtl.BeginInvoke(new Action(() => item.SelectNextEventToRender()));
                            // FromAsync completes when the UI thread has finished
                            // SelectNextEventToRender, or faults if it threw.
                            _ = await Task.Factory.FromAsync(x, item._usrCtl.EndInvoke);
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            // The mark is cleared only after the render has run, so frames that
                            // arrive during it cannot queue the same session a second time. A render
                            // draws one frame, so a session with frames still waiting queues again.
                            _ = s_items.TryRemove(item, out _);
                            // Stopped sessions are not queued again, which ends their rendering
                            // after Close.
                            if (!item._cfg.GetStopLive() && item._cfg.Streams.Exists(x => x.HasContent()))
                            {
                                item.ScheduleRender();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Draws at most one frame per call. For example, with three streams and _roundRobinIdx at
        /// 0, streams 1, 2 and 0 are tried in that order; the first with a queued event is drawn
        /// and becomes the new starting point. With no streams the loop does not run, so the modulo
        /// never divides by zero.
        /// </summary>
        private void SelectNextEventToRender() // main GUI thread interruption, round robin scheduler for rendering live bitmaps
        {
            if (_cfg.GetStopLive())
            {
                return;
            }
            
            for (int i = 0; i < _cfg.Streams.Count; ++i)
            {
                _roundRobinIdx = (_roundRobinIdx + 1) % _cfg.Streams.Count;

                EventArgs e = _cfg.Streams[_roundRobinIdx].DequeueContent();

                if (e != null)
                {
                    BitmapLiveSourceLiveContent(e, _roundRobinIdx);
                    return;
                }
            }
        }

        /// <summary>
        /// Draws a bitmap content event, or records an error from a content event that carries an
        /// exception. Exceptions become errors only once the face has shown a frame, so failures
        /// before the first frame leave no message.
        /// </summary>
        private void BitmapLiveSourceLiveContent(EventArgs e, int index) // main GUI thread, render if event exists
        {
            try
            {
                LiveStreamConfig scfg = _cfg.Streams[index];

                if (e is LiveContentEventArgs lceArgs)
                {
                    if (lceArgs.LiveContent is LiveSourceBitmapContent bmpContent)
                    {
                        scfg.HasSeenActivity = true;
                        _usrCtl.YUVToImextk(bmpContent, scfg.face);
                        // The bitmap is disposed right after YUVToImextk has used it, and the
                        // face's error is cleared because a frame arrived.
                        bmpContent.Dispose();
                        scfg.error.Clear();
                        return;
                    }
                    else
                    {
                        if ((lceArgs.Exception != null) && scfg.HasSeenActivity)
                        {
                            // A CommunicationMIPException is reported as a lost server connection;
                            // any other exception shows its own message.
                            if (lceArgs.Exception is CommunicationMIPException)
                            {
                                scfg.error.Set(StreamError.ErrConnectionLostToServer, null);
                            }
                            else
                            {
                                scfg.error.Set(StreamError.ErrException, lceArgs.Exception.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }

            // Reached on every path except a drawn bitmap; a null worst error leaves the current
            // display as it is.
            string msg = _cfg.GetWorstError();

            if (msg != null)
            {
                _usrCtl.ShowError(msg);
            }
        }
    }
}
