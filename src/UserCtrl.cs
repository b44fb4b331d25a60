/*
 * Displays a camera's frames in two panels rendered through the ImExTk library: an overview panel
 * (mercator, or radial for 270 camera types) and an immersive panel that can be panned, tilted and
 * zoomed. Live or playback sessions push planar YUV frames through the public YUVToImextk
 * overloads, which copy them into ImExTk frame buffers on the UI thread and re-render both views.
 * Init builds the GL contexts and view generators and then applies the current application mode.
 * Each mode change closes any sessions and opens a new one, and having no session counts as setup
 * mode, where cameras can be dragged onto the panels. Close tears down in reverse order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Windows.Threading;
using ImExTkDotNet;
using SelsaLin.Properties;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;
using VideoOS.Platform.Live;
using VideoOS.Platform.Messaging;
using Image = System.Drawing.Image;
using Item = VideoOS.Platform.Item;
using MethodInvoker = System.Windows.Forms.MethodInvoker;
using Message = VideoOS.Platform.Messaging.Message;
using Rectangle = System.Drawing.Rectangle;
using Timer = System.Timers.Timer;
using Control = System.Windows.Forms.Control;

namespace SelsaLin
{
    /// <summary>
    /// Mouse handlers drive the immersive view generator. Drag-and-drop sets the camera's streams,
    /// and header clicks are split into single and double clicks with a timer.
    /// </summary>
    public class UserCtrl : ViewItemUserControl
    {
        public ViewItemMgr ViewItemManager { get { return _viewItemManager; } }
        public HeaderPanel Header { get { return _hdr; } }

        /// <summary>
        /// YUV420 carries a full-size luma plane and two quarter-size chroma planes, which is the
        /// three-plane layout the YUVToImextk overloads read.
        /// </summary>
        public const BitmapFormat ColorSpaceToUse = BitmapFormat.YUV420;
        private enum TrackingEvent
        {
            TRACK,
            END_TRACKING,
            POINT_OF_INTEREST
        }

        /// <summary>
        /// Field initializers run on the thread that constructs the control, so this is the UI
        /// thread's dispatcher; OnTimedMouseClick compares against it.
        /// </summary>
        private readonly Dispatcher _mainDispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// ImExTk handles use -1 for "not created"; CleanupImextk resets them to -1, and the view
        /// handlers return early while a generator handle is -1.
        /// </summary>
        private int _imextk = -1;
        private int _imextkViewImmersive = -1;
        private int _imextkViewMercator = -1;
        /// <summary>
        /// The overall pack owns the GL context, and the mercator and immersive packs are created
        /// on their panels sharing that context; Use() must be called to make the right one current
        /// before each ImExTk GL call.
        /// </summary>
        private GraphicPack _graphOverall;
        private GraphicPack _graphMercator;
        private GraphicPack _graphImmersive;
        private ImExTkDotNet.VideoStream _videoStream;
        /// <summary>
        /// Set in ChangeImextkResolution alongside _videoStream and used to release the per-face
        /// frame buffers around each upload.
        /// </summary>
        private ImextkStreamBuffMgr _imextkBuffer;
        private readonly ViewItemMgr _viewItemManager;
        private LiveSession _liveSession;
        private PlaybackSession _playbackSession;
        private readonly Previewer _previewer;
        private int _playbackCounter;
        private object _modeChangeReceiver;
        private object _themeChangeReceiver;
        private readonly HeaderPanel _hdr;
        private readonly DisplayPanel _sitPnl;
        private readonly DisplayPanel _immPnl;
        private readonly SplitView _disp;

        private void MouseSetup()
        {
            // The timer is one-shot and 10% longer than the system double-click time, so a header
            // single click only acts if no double click stops the timer first.
            _clickTimer = new Timer();
            _clickTimer.Stop();
            _clickTimer.AutoReset = false; // not periodic
            _clickTimer.Interval = SystemInformation.DoubleClickTime * 1.1;
            _clickTimer.Enabled = false;
            _clickTimer.Elapsed += OnTimedMouseClick;
        }

        private void MouseTeardown()
        {
            // Disposed last in Close, after sessions and listeners are gone.
            _clickTimer.Dispose();
        }

        /// <summary>
        /// Every click path raises the view item's click event and then gives keyboard focus to the
        /// immersive panel.
        /// </summary>
        private void HandleAnyClick()
        {
            FireClickEvent();
            _immPnl.Focus();
        }

        private void OnMouseEnterImmersive(object sender, EventArgs e)
        {
            _immPnl.Focus();
        }

        private void OnMouseLeaveImmersive(object sender, EventArgs e)
        {
            // Hands focus back up two levels, undoing the focus taken when the mouse entered.
            Parent.Parent.Focus();
        }

        private void OnMouseClickMercator(object sender, MouseEventArgs e)
        {
            HandleAnyClick();
        }

        /// <summary>
        /// One wheel notch is a delta of 120, so it changes zoom by 0.05; for example, a zoom of
        /// 0.98 plus one notch gives 1.03, which is clipped to 1.0, and a zoom already at 1.0
        /// leaves the view untouched and skips the redraw. Zooming in first turns the view toward
        /// the point under the cursor, so zoom-in heads toward that point; zooming out keeps the
        /// current direction.
        /// </summary>
        protected void OnMouseWheel(object sender, MouseEventArgs e)
        {
            if (_imextkViewImmersive == -1) return;

            if (_immPnl.GetDynamicControl().ClientRectangle.Contains(e.Location))
            {
                // Zoom in immersive view
                float SPEED = 0.05f;

                // Compute the zoom increment in the range [-1, 1].
                const float WHEEL_DELTA = 120.0f; // a constant defined by Windows
                float zoomIncrement = (e.Delta * SPEED) / WHEEL_DELTA;

                if (zoomIncrement > 0)
                {
                    CenterOnMouse(e.Location);
                }

                // Get the current zoom
                ViewGenerator.get_zoom(_imextkViewImmersive, out var currentZoom);

                // Make the new zoom
                float newZoom = currentZoom + zoomIncrement;

                // Clip the zoom to the valid range
                newZoom = Math.Min(Math.Max(newZoom, 0.0f), 1.0f);

                // Set the zoom if it has changed
                if (newZoom != currentZoom)
                {
                    ViewGenerator.set_zoom(_imextkViewImmersive, newZoom);
                    RedrawImmersiveView();
                }

                HandleAnyClick();
            }

            // The base wheel handling runs whether or not the cursor was inside the immersive
            // panel.
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// A double click inside the overview panel's bounds turns the immersive view toward that
        /// spot; points outside, such as during a drag past the edge, are ignored.
        /// </summary>
        private void OnMouseDoubleClickMercator(object sender, MouseEventArgs e)
        {
            // Emit track event if we double clicked in the mercator view
            var pt = e.Location;
            var sz = _sitPnl.Size;
            if (pt.X >= 0 && pt.X < sz.Width && pt.Y >= 0 && pt.Y < sz.Height)
            {
                EmitPositionTrackingEvent(pt, TrackingEvent.POINT_OF_INTEREST);
            }

            HandleAnyClick();
        }

        /// <summary>
        /// Dragging is only armed outside setup mode, that is while a live or playback session
        /// exists.
        /// </summary>
        private void OnMouseDownImmersive(object sender, MouseEventArgs e)
        {
            if (!InSetupMode())
            {
                _ptzAnchor = e.Location;
                _panTilting = true;
            }

            HandleAnyClick();
        }

        /// <summary>
        /// Each move rotates the view by the spherical difference between the previous and current
        /// mouse points. The difference is subtracted, so the image follows the cursor instead of
        /// moving against it. Leaving the control's display rectangle ends the drag.
        /// </summary>
        private void OnMouseMoveImmersive(object sender, MouseEventArgs e)
        {
            if (_imextkViewImmersive == -1) return;

            if (InSetupMode()) return;

            if (_panTilting)
            {
                try
                {
                    if (sender is Control c)
                    {
                        if (!c.DisplayRectangle.Contains(new Point(e.X, e.Y)))
                        {
                            _panTilting = false;
                            return;
                        }
                    }

                    // Get the current angles
                    ViewGenerator.get_view_angle(_imextkViewImmersive, out var panAngle, out var tiltAngle);

                    // Convert the two points to spherical angles
                    ViewGenerator.view_to_spherical(
                        _imextkViewImmersive,
                        _ptzAnchor.X, _ptzAnchor.Y, out var panBase, out var tiltBase);
                    ViewGenerator.view_to_spherical(
                        _imextkViewImmersive,
                        e.Location.X, e.Location.Y, out var panNew, out var tiltNew);

                    // Apply the differences to the immersive view
                    RotateTo(
                        panAngle - (panNew - panBase),
                        tiltAngle - (tiltNew - tiltBase),
                        false
                    );
                }
                catch
                {
                }
            }

            // Updating the anchor on every move, dragging or not, keeps each rotation incremental
            // from the last seen point.
            _ptzAnchor = e.Location;
        }

        /// <summary>
        /// Dragging also ends when the cursor leaves the panel area during a move.
        /// </summary>
        private void OnMouseUpImmersive(object sender, MouseEventArgs e)
        {
            if (_panTilting)
            {
                _panTilting = false;
            }
        }

        /// <summary>
        /// Turns the immersive view toward the point of it under the mouse.
        /// </summary>
        private void CenterOnMouse(Point pt)
        {
            // If the point cannot be mapped to spherical angles, the view is left as it is.
            if (ViewGenerator.view_to_spherical(_imextkViewImmersive, pt.X, pt.Y, out var pan, out var tilt) == Result.OK)
            {
                RotateTo(pan, tilt, true);
            }
        }

        /// <summary>
        /// With autoZoom, AutoZoomInWithPanTilt is switched on only for this one set_view_angle
        /// call and the saved options are then reapplied, so later rotations use the normal limits.
        /// The immersive view is always redrawn afterwards.
        /// </summary>
        private void RotateTo(float panRadians, float tiltRadians, bool autoZoom)
        {
            var ptzSave = new PtzLimitOptions();
            if (autoZoom)
            {
                // Save then change options.
                ptzSave = GetPtzLimitOptions();
                var ptzHere = ptzSave;
                ptzHere.AutoZoomInWithPanTilt = true;
                SetPtzLimitOptions(ptzHere, _imextkViewImmersive);
            }

            ViewGenerator.set_view_angle(_imextkViewImmersive, panRadians, tiltRadians);

            if (autoZoom)
            {
                // Restore.
                SetPtzLimitOptions(ptzSave, _imextkViewImmersive);
            }

            RedrawImmersiveView();
        }

        /// <summary>
        /// Reads the immersive generator's four PTZ limit settings into one options value so
        /// RotateTo can save and restore them.
        /// </summary>
        private PtzLimitOptions GetPtzLimitOptions()
        {
            ViewGenerator.get_ptz_limit_options(
                _imextkViewImmersive,
                out var ptzMode, out var autoInWithPan,
                out var autoOutWithPan, out var autoPanOut);

            var opts = new PtzLimitOptions
            {
                PtzMode = ptzMode,
                AutoZoomInWithPanTilt = autoInWithPan,
                AutoZoomOutWithPanTilt = autoOutWithPan,
                AutoPanTiltWithZoomOut = autoPanOut
            };
            return opts;
        }

        /// <summary>
        /// Takes the generator id, so SetupImextk can apply the same defaults to both views.
        /// </summary>
        private void SetPtzLimitOptions(PtzLimitOptions opts, int viewGeneratorId)
        {
            ViewGenerator.set_ptz_limit_options(
                viewGeneratorId, opts.PtzMode,
                opts.AutoZoomInWithPanTilt,
                opts.AutoZoomOutWithPanTilt,
                opts.AutoPanTiltWithZoomOut);
        }

        /// <summary>
        /// TRACK maps the point through the immersive view, POINT_OF_INTEREST through the overview
        /// view, and END_TRACKING sends angles of 0, 0 without mapping. A failed mapping drops the
        /// event.
        /// </summary>
        private void EmitPositionTrackingEvent(Point pt, TrackingEvent evt)
        {
            var x = 0.0f;
            var y = 0.0f;

            if (evt == TrackingEvent.TRACK)
            {
                if (ViewGenerator.view_to_spherical(_imextkViewImmersive, pt.X, pt.Y, out x, out y) !=
                    Result.OK)
                {
                    return;
                }
            }
            else if (evt == TrackingEvent.POINT_OF_INTEREST)
            {
                if (ViewGenerator.view_to_spherical(_imextkViewMercator, pt.X, pt.Y, out x, out y) !=
                    Result.OK)
                {
                    return;
                }
            }

            OnPositionTrackingEvent(evt, x, y);
        }

        /// <summary>
        /// Only POINT_OF_INTEREST moves the view; TRACK and END_TRACKING just record state through
        /// TrackPosition.
        /// </summary>
        private void OnPositionTrackingEvent(TrackingEvent evt, float panAngleRadians, float tiltAngleRadians)
        {
            // Handle the event
            switch (evt)
            {
                case TrackingEvent.TRACK:
                    TrackPosition(true, panAngleRadians, tiltAngleRadians);
                    break;
                case TrackingEvent.END_TRACKING:
                    TrackPosition(false, panAngleRadians, tiltAngleRadians);
                    break;
                case TrackingEvent.POINT_OF_INTEREST:
                    RotateTo(panAngleRadians, tiltAngleRadians, false);
                    break;
            }
        }

        private void TrackPosition(bool isTracking, float panAngleRadians, float tiltAngleRadians)
        {
            _isTrackingPosition = isTracking;
            _trackedPanAngleRadians = panAngleRadians;
            _trackedTiltAngleRadians = tiltAngleRadians;
        }

        // Handling below is for single camera item at a time.
        private Item GetDraggedCamera(DragEventArgs e)
        {
            // Only the first data format offered is examined, and it must carry a list of GUIDs;
            // the first GUID is looked up as a camera.
            var dataFormats = e.Data.GetFormats();
            Item cam = null;
            if (e.Data.GetDataPresent(dataFormats[0]))
            {
                if (e.Data.GetData(dataFormats[0]) is List<System.Guid> guids)
                {
                    cam = Util.FindItemByGuid(guids[0], Kind.Camera, null);
                }
            }

            return cam;
        }

        /// <summary>
        /// Copy is offered only in setup mode, when the view item has a camera with a usable type
        /// and the dragged data resolves to a camera; otherwise the effect stays None, so Windows
        /// Forms does not raise DragDrop.
        /// </summary>
        private void UserCtrl_DragEnter(object sender, DragEventArgs e)
        {
            var drop = DragDropEffects.None;
            if (InSetupMode())
            {
                var cam = ViewItemManager.GetCamera();
                if (cam != null)
                {
                    var camType = cam.GetCameraInfo().camType;
                    if (CameraType.CAMTYPE__ILLEGAL != camType && CameraType.CAMTYPE__NONE__ != camType)
                    {
                        var draggedCamera = GetDraggedCamera(e);
                        if (draggedCamera != null)
                        {
                            drop = DragDropEffects.Copy;
                        }
                    }
                }
            }

            e.Effect = drop;
        }

        /// <summary>
        /// Points the view item's camera at the dropped camera's streams, saves the arrangement and
        /// shows the matching camera-type picture.
        /// </summary>
        private void UserCtrl_DragDrop(object sender, DragEventArgs e)
        {
            var draggedCamera = GetDraggedCamera(e);
            if (draggedCamera != null)
            {
                var cam = ViewItemManager.GetCamera();
                cam.SetStreams(draggedCamera);
                ViewItemManager.SaveCameraArrangement();
                ShowCameraType(cam);
            }
        }

        /// <summary>
        /// A left click starts the single-click timer; HeaderMouseDoubleClick stops it if a double
        /// click follows.
        /// </summary>
        private void HeaderMouseClick(object sender, MouseEventArgs e)
        {
            if (MouseButtons.Left == e.Button)
            {
                _clickTimer.Start();
            }

            HandleAnyClick();
        }

        /// <summary>
        /// Timers.Timer raises Elapsed on a pool thread, so the handler re-posts itself to the UI
        /// thread through the control (Mono's Dispatcher.BeginInvoke is not implemented).
        /// BeginInvoke does not wait.
        /// </summary>
        private void OnTimedMouseClick(object source, ElapsedEventArgs e)
        {
            // Elapsed runs on a pool thread, which fails this check against the UI dispatcher.
            if (!_mainDispatcher.CheckAccess())
            {
                BeginInvoke(new Action(() =>
                {
                    OnTimedMouseClick(source, e);
                }));
                return;
            }

            // Reached only once per uncancelled single click, on the UI thread.
            ViewItemManager.SetTimelineStream(true);
        }

        /// <summary>
        /// Stopping the timer cancels the pending single-click action so only the double-click
        /// event fires.
        /// </summary>
        private void HeaderMouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (MouseButtons.Left == e.Button)
            {
                _clickTimer.Stop();
                FireDoubleClickEvent();
            }
        }

        /// <summary>
        /// Dragging the splitter reruns the full layout and re-renders both views at their new
        /// sizes.
        /// </summary>
        private void SplitViewSplitterMoved(object sender, SplitterEventArgs e)
        {
            OnOpteraViewResize(sender, e);
            HandleAnyClick();
        }

        private void VideoSetup()
        {
        }

        /// <summary>
        /// The overall context is made current and the stream buffers are released before
        /// CleanupImextk deletes the generators, stream and context.
        /// </summary>
        private void VideoTeardown()
        {
            if (_graphOverall != null)
            {
                _graphOverall.Use();
                if (_imextkBuffer != null)
                {
                    _imextkBuffer.GlReleaseAllBuffers();
                }
            }

            CleanupImextk();
        }

        /// <summary>
        /// Builds everything in dependency order: the GL packs, the ImExTk context, the video
        /// stream, then one view generator per panel with that panel's context current. Any failed
        /// step throws, leaving the parts already created for CleanupImextk.
        /// </summary>
        private void SetupImextk(CameraType newCamType)
        {
            // Set the context before all rendering operations
            _graphOverall = new GraphicPack(this);
            _graphOverall.Use();
            _graphMercator = new GraphicPack(_sitPnl.GetDynamicControl(), _graphOverall.GetContext());
            _graphImmersive = new GraphicPack(_immPnl.GetDynamicControl(), _graphOverall.GetContext());

            // Create the imextk context
            var result = Context.gl_create_context(out _imextk, StreamOptimizedType.OPTIMIZE_SPEED,
                StreamImageFormat.DUAL_UINT16);
            if (result != Result.OK)
            {
                throw new Exception("Failed to create ImExTk context: " + result);
            }

            // Create the video streaming context
            ChangeImextkResolution(newCamType);

            // Create the immersive view generator
            _graphImmersive.Use();
            result = ViewGenerator.gl_create_view_generator(_imextk, ViewType.IMMERSIVE, out _imextkViewImmersive);
            if (result != Result.OK)
            {
                Context.get_last_error_details(_imextk, out var err);
                throw new Exception("Failed to create view generator\n" + err);
            }

            // Create the mercator view generator
            _graphMercator.Use();
            // The 270 camera types use a radial overview; all other types use mercator.
            var viewType = (CameraType.CAMTYPE270 == newCamType || CameraType.CAMTYPE270LOWRES == newCamType
                ? ViewType.RADIAL
                : ViewType.MERCATOR);
            result = ViewGenerator.gl_create_view_generator(_imextk, viewType, out _imextkViewMercator);
            if (result != Result.OK)
            {
                throw new Exception("Failed to create view generator");
            }

            // Size the view to the viewer widget
            _graphImmersive.Use();
            var sz = _immPnl.Size;
            result = ViewGenerator.gl_resize_view(_imextkViewImmersive, sz.Width, sz.Height);
            if (result != Result.OK)
            {
                throw new Exception("Failed to resize view: " + result);
            }

            _graphMercator.Use();
            sz = _sitPnl.Size;
            result = ViewGenerator.gl_resize_view(_imextkViewMercator, sz.Width, sz.Height);
            if (result != Result.OK)
            {
                throw new Exception("Failed to resize view: " + result);
            }

            // Sets the fill shown around the overview image when its aspect does not match the
            // panel.
            result = ViewGenerator.set_letterboxing_color(_imextkViewMercator, 40, 40, 40);
            if (result != Result.OK)
            {
                throw new Exception("Failed to set letterbox color: " + result);
            }

            // Configure defaults
            SetPtzLimitOptions(new PtzLimitOptions(), _imextkViewImmersive);
            SetPtzLimitOptions(new PtzLimitOptions(), _imextkViewMercator);
        }

        /// <summary>
        /// Deletes any previous stream before creating one sized for the camera type. If CamCfg has
        /// no info for the type, _videoStream stays null and _imextkBuffer keeps its previous
        /// value.
        /// </summary>
        private void ChangeImextkResolution(CameraType newCamType)
        {
            _graphOverall.Use();

            // Delete the existing stream resources
            if (_videoStream != null)
            {
                _videoStream.gl_deleteVideoStream();
                _videoStream = null;
            }

            var camInfo = CamCfg.GetCamInfo(newCamType);
            if (camInfo != null)
            {
                _videoStream = new ImExTkDotNet.VideoStream(_imextk,
                    camInfo.faces, camInfo.layouts, camInfo.widths, camInfo.heights,
                    2u);
                _imextkBuffer = new ImextkStreamBuffMgr(_videoStream, camInfo.faces);
            }
        }

        /// <summary>
        /// Deletion runs generators first, then the stream, then the context, with the overall
        /// context current. Handles are reset to -1 so a second call skips them, and the three GL
        /// packs are released afterwards.
        /// </summary>
        private void CleanupImextk()
        {
            if (_graphOverall != null)
            {
                _graphOverall.Use();

                // Delete the view generator
                if (_imextkViewMercator != -1)
                {
                    ViewGenerator.gl_delete_view_generator(_imextkViewMercator);
                    _imextkViewMercator = -1;
                }

                if (_imextkViewImmersive != -1)
                {
                    ViewGenerator.gl_delete_view_generator(_imextkViewImmersive);
                    _imextkViewImmersive = -1;
                }

                // Delete the video streaming resources
                if (_videoStream != null)
                {
                    _videoStream.gl_deleteVideoStream();
                }

                if (_imextk != -1)
                {
                    Context.gl_delete_context(_imextk);
                    _imextk = -1;
                }
            }

            if (_graphMercator != null)
            {
                _graphMercator.Release();
            }

            if (_graphImmersive != null)
            {
                _graphImmersive.Release();
            }

            if (_graphOverall != null)
            {
                _graphOverall.Release();
            }
        }

        /// <summary>
        /// Collects the size, stride and pointer of planes 0 to 2 from a live bitmap; this path
        /// never draws grayed out.
        /// </summary>
        public void YUVToImextk(LiveSourceBitmapContent bmc, ImExTkDotNet.VideoStream.CUBEFACE face,
            bool mercatorOnly = false)
        {
            YUVToImextk(face,
                new List<Size>
                {
                    new Size(bmc.GetPlaneWidth(0), bmc.GetPlaneHeight(0)),
                    new Size(bmc.GetPlaneWidth(1), bmc.GetPlaneHeight(1)),
                    new Size(bmc.GetPlaneWidth(2), bmc.GetPlaneHeight(2))
                },
                new List<int>
                {
                    bmc.GetPlaneStride(0),
                    bmc.GetPlaneStride(1),
                    bmc.GetPlaneStride(2)
                },
                new List<System.IntPtr>
                {
                    bmc.GetPlanePointer(0), bmc.GetPlanePointer(1), bmc.GetPlanePointer(2)
                }, false, mercatorOnly);
        }

        /// <summary>
        /// Same as the live overload but for BitmapData, with an option to draw the frame grayed
        /// out.
        /// </summary>
        public void YUVToImextk(BitmapData bmd, ImExTkDotNet.VideoStream.CUBEFACE face, bool grayedOut = false,
            bool mercatorOnly = false)
        {
            YUVToImextk(face,
                new List<Size>
                {
                    new Size(bmd.GetPlaneWidth(0), bmd.GetPlaneHeight(0)),
                    new Size(bmd.GetPlaneWidth(1), bmd.GetPlaneHeight(1)),
                    new Size(bmd.GetPlaneWidth(2), bmd.GetPlaneHeight(2))
                },
                new List<int>
                {
                    bmd.GetPlaneStride(0),
                    bmd.GetPlaneStride(1),
                    bmd.GetPlaneStride(2),
                },
                new List<System.IntPtr>
                {
                    bmd.GetPlanePointer(0), bmd.GetPlanePointer(1), bmd.GetPlanePointer(2)
                }, grayedOut, mercatorOnly);
        }

        // Partial-YUV frame of default pixel values in dimension cntY, with or without immersive-view rendering
        public void VacantToImextk(int cntY, ImExTkDotNet.VideoStream.CUBEFACE face, bool mercatorOnly = false)
        {
            // New byte arrays are zero-filled, so the luma bytes are all zero while the chroma
            // array is set to 255 below.
            var unchangedLuma = new byte[cntY];
            var blackChroma = new byte[cntY / 4];
            for (var i = 0; i < (cntY / 4); i++)
            {
                blackChroma[i] = 255;
            }

            unsafe
            {
                // Both arrays are pinned only for the duration of the upload, which completes
                // before the fixed block ends because the UI-thread path uses the synchronous
                // Invoke.
                fixed (byte* pUnchangedLuma = unchangedLuma)
                    fixed (byte* pBlackChroma = blackChroma)
                    {
                        IntPtr u_p = (IntPtr) pUnchangedLuma;
                        IntPtr v_p = (IntPtr) pBlackChroma;
                        // The first two planes are read from the zeroed array and the third from
                        // the 255-filled array.
                        YUVToImextk(face, new List<Size> {new Size(cntY / 2, 2), new Size(cntY / 4, 1), new Size(cntY / 4, 1), },
                            new List<int> {cntY / 2, cntY / 4, cntY / 4,},
                            new List<IntPtr> {u_p, u_p, v_p }, false,
                            mercatorOnly);
                    }
            }
        }

        /// <summary>
        /// Does nothing until SetupImextk has run. Calls from other threads go through the
        /// synchronous Invoke, so the caller's plane pointers are read before it regains control.
        /// The face's buffer is fetched, filled, and handed back to ImExTk, and then the views are
        /// rendered: the immersive one unless mercatorOnly, and always the overview.
        /// </summary>
        private void YUVToImextk(
            ImExTkDotNet.VideoStream.CUBEFACE face,
            List<Size> sizes, List<int> strides, List<IntPtr> planes,
            bool grayedOut, bool mercatorOnly)
        {
            if (_graphOverall == null) return;

            if (InvokeRequired)
            {
                Invoke(new MethodInvoker((() =>
                {
                    YUVToImextk(face, sizes, strides, planes, grayedOut, mercatorOnly);
                })));
                return;
            }

            _graphOverall.Use();

            // Releases any buffer still held for this face so gl_getFrameBuffer can hand out a
            // fresh set.
            _imextkBuffer.GlReleaseBuffer(face, false);
            _videoStream.gl_getFrameBuffer(face, out var m, out var uv, out var v);

            // If any of the three buffers is missing, the frame is dropped without rendering.
            if (IntPtr.Zero == m || IntPtr.Zero == uv || IntPtr.Zero == v) return;

            var bufs = new List<IntPtr> {m, uv, v};

            // Copy the bitmap data to the opengl buffer
            TransferYUV(sizes, strides, planes, bufs, grayedOut);

            // Release the buffer for imextk processing (at a low level, this is a GL call hence the GL function, but there are other similar function names that indicate that it's OK to use here)
            _videoStream.gl_releaseFrameBuffer(face, bufs[0], true);
            _imextkBuffer.GlReleaseAllBuffers();

            var result = Result.OK;
            if (!mercatorOnly)
            {
                _graphImmersive.Use();

                result = ViewGenerator.gl_render_direct(_imextkViewImmersive);
                if (result != Result.OK)
                {
                    throw new Exception("Failed to render direct: " + result);
                }

                _graphImmersive.SwapBuffers();
            }

            _graphMercator.Use();

            result = ViewGenerator.gl_render_direct(_imextkViewMercator);
            if (result != Result.OK)
            {
                throw new Exception("Failed to render direct: " + result);
            }

            _graphMercator.SwapBuffers();
        }

        /// <summary>
        /// When a plane's stride equals its width, the plane is copied in one block. Otherwise it
        /// is copied row by row and the row padding is dropped, because the destination is tightly
        /// packed. For example, width 1920, stride 2048 and height 1080 give 1080 copies of 1920
        /// bytes each.
        /// </summary>
        private void TransferYUV(List<Size> sizes, List<int> strides, List<System.IntPtr> planes,
            List<System.IntPtr> bufs, bool grayedOut = false)
        {
            if (grayedOut)
            {
                TransferGrayedYUV(sizes, strides, planes, bufs);
                return;
            }

            for (var i = 0; i < 3; i++)
            {
                unsafe
                {
                    var src = (byte*) (planes[i].ToPointer());
                    var des = (byte*) (bufs[i].ToPointer());
                    if (strides[i] == sizes[i].Width)
                    {
                        MoveMemory(des, src, sizes[i].Height * strides[i]);
                    }
                    else
                    {
                        var j = 0;
                        while (j < sizes[i].Height)
                        {
                            MoveMemory(des + j * sizes[i].Width, src + j * strides[i], sizes[i].Width);

                            j++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// RtlMoveMemory copies size bytes from source to destination, handling overlapping ranges.
        /// </summary>
        [DllImport("Kernel32.dll" , EntryPoint = "RtlMoveMemory")]
        private static unsafe extern void MoveMemory(void* destination, void* source, int size);

        [DllImport("msvcrt.dll")]
        private static extern unsafe void memset(void* dest, int c, int count);

        /// <summary>
        /// Luma becomes 100 + Y/4, which squeezes 0..255 into 100..163 and gives a dim,
        /// low-contrast picture. Chroma is pulled toward the neutral 128 by a factor of four: 255
        /// becomes 31 + 128 = 159, and 0 becomes -32 + 128 = 96, since the shift on a negative int
        /// keeps the sign. Destination rows are packed by width, and source rows advance by stride.
        /// </summary>
        private unsafe void TransferGrayedYUV(List<Size> sizes, List<int> strides, List<IntPtr> planes, List<IntPtr> bufs)
        {
            // Transfer luma specially
            var j = 0;
            byte* m = (byte*) (planes[j].ToPointer());
            byte* mp = (byte*) (bufs[j].ToPointer());
            int k = 0;
            while (k < sizes[j].Height)
            {
                for (var i = 0; i < sizes[j].Width; i++)
                {
                    mp[i] = (byte) (100 + (m[i] >> 2));
                }

                mp += sizes[j].Width;
                m += strides[j];
                k++;
            }

            // Transfer chroma
            for (j = 1; j < 3; j++)
            {
                m = (byte*) (planes[j].ToPointer());
                mp = (byte*) (bufs[j].ToPointer());
                k = 0;
                while (k < sizes[j].Height)
                {
                    for (var i = 0; i < sizes[j].Width; i++)
                    {
                        mp[i] = (byte) (((m[i] - 128) >> 2) + 128);
                    }

                    mp += sizes[j].Width;
                    m += strides[j];
                    k++;
                }
            }
        }

        /// <summary>
        /// The overview panel takes clicks, double clicks and drops; the immersive panel takes
        /// drag-to-rotate, the wheel, focus changes and drops. The timer is created last, before
        /// any header click can start it.
        /// </summary>
        public UserCtrl(ViewItemMgr viewItemManager)
        {
            _viewItemManager = viewItemManager;
            _liveSession = null;
            _playbackSession = null;
            InitializeComponent();
            _hdr = new HeaderPanel(header, HeaderMouseClick, HeaderMouseDoubleClick);
            _disp = new SplitView();
            Controls.Add(_disp);
            _disp.SplitterMoved += SplitViewSplitterMoved;
            _sitPnl = _disp.GetSitPnl();
            _immPnl = _disp.GetImmPnl();
            _sitPnl.MouseClick += OnMouseClickMercator;
            _sitPnl.MouseDoubleClick += OnMouseDoubleClickMercator;
            _sitPnl.DragEnter += UserCtrl_DragEnter;
            _sitPnl.DragDrop += UserCtrl_DragDrop;
            _immPnl.MouseDown += OnMouseDownImmersive;
            _immPnl.MouseMove += OnMouseMoveImmersive;
            _immPnl.MouseUp += OnMouseUpImmersive;
            _immPnl.MouseWheel += OnMouseWheel;
            _immPnl.MouseEnter += OnMouseEnterImmersive;
            _immPnl.MouseLeave += OnMouseLeaveImmersive;
            _immPnl.DragEnter += UserCtrl_DragEnter;
            _immPnl.DragDrop += UserCtrl_DragDrop;
            _viewItemManager.PropertyChanged += OnVimChanged;
            _previewer = new Previewer(this);
            VideoSetup();
            MouseSetup();
        }

        /// <summary>
        /// Identifier of the warning currently shown to the user, valid only while the flag below
        /// is set, so it can be wiped before a new one is shown.
        /// </summary>
        private Guid _lastMisconfigureMsgToUser;
        private bool _lastMisconfigureMsgToUserIsValid;
        /// <summary>
        /// Lets ShowError skip repeats of the text already shown.
        /// </summary>
        private string _lastErrorText;

        /// <summary>
        /// Runs whenever the view item's properties change. In setup mode it either prompts for a
        /// camera or refreshes the preview, replacing any earlier warning with a count of faces
        /// that have no stream; for example, two missing faces give "2 cameras could not be found".
        /// The change is then passed on to any open session.
        /// </summary>
        public void OnVimChanged(object sender, EventArgs e)
        {
            var cam = _viewItemManager.GetCamera();
            _hdr.SetCamera(cam);
            _hdr.ShowStatus();

            if (InSetupMode())
            {
                if (cam == null || !cam.IsAnyFaceOccupied())
                {
                    _previewer.Hold();
                    _sitPnl.ShowText("Drag a camera here to configure.", Color.Gray, 40 /* Font size in px */);
                }
                else
                {
                    _previewer.Refresh();
                    _sitPnl.ShowDynamicImage();
                    var camRec = cam.GetCameraInfo();

                    if (_lastMisconfigureMsgToUserIsValid)
                    {
                        SmartClientUI.WipeUserMessage(_lastMisconfigureMsgToUser);
                        _lastMisconfigureMsgToUserIsValid = false;
                    }

                    var bestStreamNotFoundCount = 0;
                    foreach (var face in camRec.faces)
                    {
                        if (null == cam.GetStream(face))
                        {
                            bestStreamNotFoundCount++;
                        }
                    }
                    if (bestStreamNotFoundCount != 0)
                    {
                        _lastMisconfigureMsgToUser = SmartClientUI.ShowUserMessage(
                            cam.GetCameraNameRoot() + " confuration error: " +
                            bestStreamNotFoundCount + " camera" + 
                            (1 == bestStreamNotFoundCount ? "" : "s") + " could not be found.",
                            SmartClientMessageDataPriority.Medium, SmartClientMessageDataType.Warning);
                        _lastMisconfigureMsgToUserIsValid = true;
                    }
                }
            }

            if (_playbackSession != null)
            {
                _playbackSession.OnVimChanged(sender, e);
            }

            if (_liveSession != null)
            {
                _liveSession.OnVimChanged(sender, e);
            }
        }

        public override bool ShowToolbar { get { return false; } }

        /// <summary>
        /// Subscribes to mode-change and theme-change messages; the returned receiver objects are
        /// kept so RemoveApplicationEventListeners can unregister them.
        /// </summary>
        private void SetUpApplicationEventListeners()
        {
            _modeChangeReceiver = EnvironmentManager.Instance.RegisterReceiver(
                ApplicationModeChangedMessage,
                new MessageIdFilter(VideoOS.Platform.Messaging.MessageId.System.ModeChangedIndication));
            _themeChangeReceiver = EnvironmentManager.Instance.RegisterReceiver(
                ThemeChangedIndicationHandler,
                new MessageIdFilter(VideoOS.Platform.Messaging.MessageId.SmartClient.ThemeChangedIndication));
        }

        private void RemoveApplicationEventListeners()
        {
            EnvironmentManager.Instance.UnRegisterReceiver(_modeChangeReceiver);
            _modeChangeReceiver = null;
            EnvironmentManager.Instance.UnRegisterReceiver(_themeChangeReceiver);
            _themeChangeReceiver = null;
        }

        /// <summary>
        /// ImExTk is only set up if a camera is already configured at this point. ModeHandler then
        /// applies the current window mode, which opens a live or playback session if needed.
        /// </summary>
        public override void Init()
        {
            _hdr.SetCamera(_viewItemManager.GetCamera());
            if (_viewItemManager.GetCamera() != null)
            {
                SetupImextk(_viewItemManager.GetCamera().GetCameraInfo().camType);
            }

            SetUpApplicationEventListeners();

            ModeHandler(WindowInformation.Mode);
        }

        /// <summary>
        /// Nulling both sessions is what makes InSetupMode return true afterwards.
        /// </summary>
        private void CloseSessions()
        {
            _liveSession?.Close();
            _liveSession = null;
            _playbackSession?.Close();
            _playbackSession = null;

            // Component: header
            _hdr.ShowStatus();
        }

        /// <summary>
        /// Sessions stop first so no frames arrive during teardown, then the previewer and
        /// listeners go, and the GL resources and timer are freed last.
        /// </summary>
        public override void Close()
        {
            CloseSessions();
            _previewer.Shutdown();
            RemoveApplicationEventListeners();
            _viewItemManager.PropertyChanged -= OnVimChanged;
            VideoTeardown();
            MouseTeardown();
        }

        /// <summary>
        /// The message data is the new Mode; the handler returns null.
        /// </summary>
        private object ApplicationModeChangedMessage(Message message, FQID destination, FQID sender)
        {
            ModeHandler((Mode) message.Data);
            return null;
        }

        private object ThemeChangedIndicationHandler(Message message, FQID destination, FQID source)
        {
            return null;
        }

        /// <summary>
        /// Every mode change pauses the previewer, closes the sessions and rebuilds the stream for
        /// the current camera type, then starts a session for live or playback. Each playback
        /// session gets the next value of _playbackCounter. Setup shows the camera-type picture and
        /// reruns OnVimChanged, which now sees setup mode because no session is open.
        /// </summary>
        private void ModeHandler(Mode newMode)
        {
            _previewer.Hold();
            CloseSessions();
            // Reset imextk resolution in case user changes back and forth
            var cam = _viewItemManager.GetCamera();
            if (cam != null)
            {
                ChangeImextkResolution(cam.GetCameraInfo().camType);
            }

            switch (newMode)
            {
                case Mode.ClientLive:
                    _sitPnl.ShowDynamicImage();
                    _immPnl.ShowDynamicImage();
                    _liveSession = new LiveSession(this);
                    break;
                case Mode.ClientPlayback:
                    _sitPnl.ShowDynamicImage();
                    _immPnl.ShowDynamicImage();
                    _playbackSession = new PlaybackSession(this, _playbackCounter++);
                    break;
                case Mode.ClientSetup:
                    ShowCameraType(cam);
                    OnVimChanged(null, null);
                    break;
            }
        }

        /// <summary>
        /// Maps each known camera type to its product picture; a null camera or any other type
        /// keeps the wordmark image.
        /// </summary>
        public void ShowCameraType(OpteraCamera cam)
        {
            Image img = Resources.OpteraWordmarkAndTagline;
            var camType = cam == null ? CameraType.CAMTYPE__ILLEGAL : cam.GetCameraInfo().camType;

            switch (camType)
            {
                case CameraType.CAMTYPE180:
                    img = Resources.Optera180;
                    break;
                case CameraType.CAMTYPE180LOWRES:
                    img = Resources.Optera180LR;
                    break;
                case CameraType.CAMTYPE270:
                    img = Resources.Optera270;
                    break;
                case CameraType.CAMTYPE270LOWRES:
                    img = Resources.Optera270LR;
                    break;
                case CameraType.CAMTYPE360:
                    img = Resources.Optera360;
                    break;
                case CameraType.CAMTYPE360LOWRES:
                    img = Resources.Optera360LR;
                    break;
            }

            _immPnl.ShowStaticImage(img, 0.8f, 120);
        }

        /// <summary>
        /// The repeat check happens before marshalling to the UI thread, so duplicate calls from
        /// any thread are cheap. Null or empty text clears the message and restores the video
        /// image.
        /// </summary>
        public void ShowError(string text)
        {
            if (text == _lastErrorText) return;

            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(
                    delegate { ShowError(text); })
                );

                return;
            }

            if (string.IsNullOrEmpty(text))
            {
                _immPnl.ShowDynamicImage();
            }
            else
            {
                _immPnl.ShowText(text, default(Color?), 40 /* Font size in px */);
            }

            _lastErrorText = text;
        }

        /// <summary>
        /// Derived from the sessions, not from the window mode, so it is also true briefly inside
        /// ModeHandler between closing the old session and opening a new one.
        /// </summary>
        public bool InSetupMode()
        {
            return (_liveSession == null && _playbackSession == null);
        }

        public override bool Maximizable
        {
            get { return true; }
        }

        public override bool Selectable
        {
            get { return true; }
        }

        /// <summary>
        /// The split view fills the space below the header; for example, a 602 by 602 control with
        /// a 25-pixel header puts it at top 25 with a size of 602 by 577. Both views are then
        /// re-rendered, and any playback session is asked to redisplay.
        /// </summary>
        private void OnOpteraViewResize(object sender, EventArgs e)
        {
            _hdr.Resize();
            var height = _hdr.GetSize().Height;
            _disp.Top = height;
            _disp.Left = 0;
            _disp.Size = new Size(Width, Height - height);
            RefreshViews();
            _playbackSession?.RequestRedisplay();
        }

        /// <summary>
        /// Skipped until both generators exist and both panels have a size. Each generator is
        /// resized to its panel and rendered with its own context current; in setup mode the
        /// previewer is refreshed too.
        /// </summary>
        private void RefreshViews()
        {
            if (_imextkViewImmersive == -1 || _imextkViewMercator == -1 || !_sitPnl.HasSize() || !_immPnl.HasSize()) return;

            _graphMercator.Use();
            var sz = _sitPnl.Size;
            var result = ViewGenerator.gl_resize_view(_imextkViewMercator, sz.Width, sz.Height);
            if (result != Result.OK)
            {
                throw new Exception("Failed to resize view: " + result);
            }

            result = ViewGenerator.gl_render_direct(_imextkViewMercator);
            _graphMercator.SwapBuffers();

            _graphImmersive.Use();
            sz = _immPnl.Size;
            result = ViewGenerator.gl_resize_view(_imextkViewImmersive, sz.Width, sz.Height);
            if (result != Result.OK)
            {
                throw new Exception("Failed to resize view: " + result);
            }

            result = ViewGenerator.gl_render_direct(_imextkViewImmersive);
            _graphImmersive.SwapBuffers();
            if (InSetupMode())
            {
                _previewer.Refresh();
            }
        }

        /// <summary>
        /// Re-renders only the immersive view, used after zoom and rotation changes. It needs the
        /// same preconditions as RefreshViews and throws with ImExTk's error details if rendering
        /// fails.
        /// </summary>
        private void RedrawImmersiveView()
        {
            if (_imextkViewImmersive != -1 && _imextkViewMercator != -1 && _sitPnl.HasSize() && _immPnl.HasSize())
            {
                _graphImmersive.Use();

                var result = ViewGenerator.gl_render_direct(_imextkViewImmersive);
                if (result != Result.OK)
                {
                    Context.get_last_error_details(_imextk, out var err);
                    throw new Exception("Failed to render direct: " + result + "\n" + err);
                }

                _graphImmersive.SwapBuffers();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel header;

        /// <summary>
        /// Lays out the header panel, enables drops on the control itself and hooks Resize to the
        /// layout routine.
        /// </summary>
        private void InitializeComponent()
        {
            this.header = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // header
            // 
            this.header.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.header.BackColor = Color.Red;
            this.header.Location = new System.Drawing.Point(4, 3);
            this.header.Margin = new System.Windows.Forms.Padding(0);
            this.header.Name = "header";
            this.header.Size = new System.Drawing.Size(597, 25);
            this.header.TabIndex = 7;
            this.header.MouseClick += new System.Windows.Forms.MouseEventHandler(this.HeaderMouseClick);
            this.header.MouseDoubleClick +=
                new System.Windows.Forms.MouseEventHandler(this.HeaderMouseDoubleClick);

            // 
            // UserCtrl
            // 
            this.AllowDrop = true;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.header);
            this.ForeColor = System.Drawing.SystemColors.ActiveCaption;
            this.Name = "UserCtrl";
            this.Size = new System.Drawing.Size(602, 602);
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.UserCtrl_DragDrop);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.UserCtrl_DragEnter);
            this.Resize += new System.EventHandler(this.OnOpteraViewResize);
            this.ResumeLayout(false);
        }

        #region Immersive mouse ptz functions

        /// <summary>
        /// True between a mouse down outside setup mode and the mouse up or a move outside the
        /// control.
        /// </summary>
        bool _panTilting;
        /// <summary>
        /// Last mouse position seen over the immersive panel, used as the start of each incremental
        /// rotation.
        /// </summary>
        Point _ptzAnchor;
        /// <summary>
        /// Set only through TrackPosition, from TRACK and END_TRACKING events.
        /// </summary>
        bool _isTrackingPosition;
        float _trackedPanAngleRadians;
        float _trackedTiltAngleRadians;

        #endregion

        #region Auto Move to clicked position

        /// <summary>
        /// Created in MouseSetup and disposed in MouseTeardown.
        /// </summary>
        private Timer _clickTimer = null;

        #endregion
    }
}
