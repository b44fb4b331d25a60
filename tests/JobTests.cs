using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ImExTkDotNet;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;
using VideoOS.Platform.Live;
using VideoOS.Platform.Messaging;
using Xunit;
using static ImExTkDotNet.VideoStream;
using Message = VideoOS.Platform.Messaging.Message;

namespace SelsaLin.Tests
{
    /// <summary>
    /// Each job of the plug-in, driven as the host drives it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Adapts a two-argument handler to the receiver signature, dropping the sender and
        /// returning null. The object returned is what UnRegisterReceiver takes at the end of the
        /// test.
        /// </summary>
        private static object Listen(string messageId, Action<Message, FQID> heard)
        {
            return EnvironmentManager.Instance.RegisterReceiver((m, d, s) => { heard(m, d); return null; }, new MessageIdFilter(messageId));
        }

        /// <summary>
        /// Always the left button and one click. The delta is the wheel amount, and the tests use
        /// 120 for one notch in and -120 for one notch out.
        /// </summary>
        private static MouseEventArgs Mouse(int x, int y, int delta = 0)
        {
            return new MouseEventArgs(MouseButtons.Left, 1, x, y, delta);
        }

        /// <summary>
        /// The luma of the stream's recorded frame nearest the time, and that frame's time.
        /// </summary>
        private static (int luma, DateTime time) Recorded(Item stream, DateTime? near = null)
        {
            // A separate source on the same camera keeps its own sequence and frame position, so
            // reading it moves none of the tile's sources. The size and format don't affect the
            // check, because every byte of a luma plane holds the same value.
            var source = new BitmapVideoSource(stream);
            source.Init(64, 32, BitmapFormat.YUYV);
            // With no time this is the last frame of the last sequence. With a time it is the
            // frame whose time is nearest. Both values are read inside the using, since disposing
            // the frame frees its pinned planes.
            using (BitmapData frame = near == null ? source.GetEnd() : source.GetNearest(near.Value))
            {
                return (Marshal.ReadByte(frame.GetPlanePointer(0)), frame.DateTime);
            }
        }

        [Fact]
        public void LoadOffersTheViewItemTypesTheRecordButtonAndExport()
        {
            // The plug-in definition and toolbar are built on the UI thread, as the host builds
            // them.
            Ui.Run(() =>
            {
                var pluginDef = new PluginDef();
                Assert.Equal(new[] { "180", "270", "360", "180 Low Res", "270LowRes", "360LowRes" }, pluginDef.ViewItemPlugins.Select(p => p.Name));
                ViewItemToolbarPlugin toolbar = Assert.Single(pluginDef.ViewItemToolbarPlugins);
                toolbar.Init();
                // Both sides are sorted, so the toolbar must cover exactly the view item ids in
                // any order.
                Assert.Equal(pluginDef.ViewItemPlugins.Select(p => p.Id).OrderBy(g => g), toolbar.ViewItemToolbarPlaceDefinition.ViewItemIds.OrderBy(g => g));
                Assert.True(pluginDef.IncludeInExport);
                VideoOS.Platform.Client.ExportManager manager = pluginDef.GenerateExportManager(new ExportParameters { DestinationPath = "export" });
                Assert.IsType<ExportManager>(manager);
                // Starting and then completing an export must leave progress at 100.
                manager.ExportStarting();
                manager.ExportComplete();
                Assert.Equal(100, manager.Progress);
            });
        }

        [Fact]
        public void SetupDropAssignsTheSetSavesItAndReportsMissingCameras()
        {
            var shown = new Dictionary<Guid, string>();
            // Shown messages are keyed by their message id, so the matching remove command can
            // take each one out.
            object show = Listen(MessageId.SmartClient.ShowSmartClientMessageCommand, (m, d) => { var data = (SmartClientMessageData)m.Data; shown[data.MessageId] = data.Message; });
            object wipe = Listen(MessageId.SmartClient.RemoveSmartClientMessageCommand, (m, d) => shown.Remove((Guid)m.Data));
            using (Tile tile = Tile.Create("360"))
            {
                // In the Garage set the third face in stream order stays null, while every other
                // face gets a camera.
                tile.Drop("Garage 30");
                OpteraCamera camera = tile.Vim.GetCamera();
                Assert.Equal(new[] { "Garage 31", "Garage 32", null, "Garage 34", "Garage 35" },
                    camera.GetCameraInfo().streamOrder.Select(f => camera.GetStream(f)?.Name));
                Assert.Equal("CAMTYPE360", tile.Vim.GetProperty("OpteraCamClass"));
                Assert.NotNull(tile.Vim.GetProperty("OpteraStream_" + CUBEFACE.FACE_FRONT));
                // The drop must have saved the properties at least once through the manager's
                // PropertiesSaved event.
                Assert.True(tile.Saves > 0);
                Assert.Equal(camera.GetDisplayName(), tile.HeaderName);
                // Exactly one message is shown, and it reports the single missing camera.
                Assert.Contains("1 camera could not be found", Assert.Single(shown.Values));
                Assert.True(Ui.Run(() => tile.Immersive.Controls.OfType<PictureBox>().Single().Visible));
                // Outside live and playback the front face shows the stream's last recorded frame,
                // the same frame GetEnd returns. The vacant right face holds a luma of 0.
                Assert.Equal(Recorded(camera.GetStream(CUBEFACE.FACE_FRONT)).luma, tile.FaceLuma(CUBEFACE.FACE_FRONT));
                Assert.Equal(0, tile.FaceLuma(CUBEFACE.FACE_RIGHT));

                // Hall 20 is a complete set, so dropping it must remove the earlier missing-camera
                // message.
                tile.Drop("Hall 20");
                Assert.Empty(shown);
            }
            EnvironmentManager.Instance.UnRegisterReceiver(show);
            EnvironmentManager.Instance.UnRegisterReceiver(wipe);
        }

        [Fact]
        public void RestoreBringsBackTheModelStreamsTimelineAndId()
        {
            Dictionary<string, string> saved;
            OpteraCamera original;
            using (Tile tile = Tile.Create("360"))
            {
                tile.Drop("Hall 20");
                // A later set with a missing camera leaves a face empty, which must not keep Hall's.
                tile.Drop("Garage 30");
                // The properties are copied so they survive the disposal of the tile.
                saved = new Dictionary<string, string>(tile.Vim.Properties);
                original = tile.Vim.GetCamera();
            }

            // The manager is built for the 180 type, but after loading the saved properties it
            // must report the 360 model that was saved.
            ViewItemMgr restored = Ui.Run(() =>
            {
                // A manager of another type: the saved model wins.
                var vim = (ViewItemMgr)new PluginDef().ViewItemPlugins.First(p => p.Name == "180").GenerateViewItemManager();
                foreach (var property in saved) vim.SetProperty(property.Key, property.Value);
                vim.PropertiesLoaded();
                return vim;
            });
            OpteraCamera camera = restored.GetCamera();
            Assert.Equal(CameraType.CAMTYPE360, camera.GetCameraInfo().camType);
            Assert.Equal(original.GetCameraNameRoot(), camera.GetCameraNameRoot());
            Assert.All(camera.GetCameraInfo().faces, f => Assert.Equal(original.GetStream(f)?.Name, camera.GetStream(f)?.Name));
            // Hall 20 had filled the right face before, but the later Garage set left it empty,
            // and the restored camera must keep it empty.
            Assert.Null(camera.GetStream(CUBEFACE.FACE_RIGHT));
            Assert.Equal(CUBEFACE.FACE_FRONT, restored.GetTimelineFace());
            // The view item's id property comes back unchanged.
            Assert.Equal(saved[ViewItemMgr.GetGuidPropKey()], restored.GetProperty(ViewItemMgr.GetGuidPropKey()));

            // A set dropped on a restored tile, even one with no following cameras, shows on it.
            using (Tile tile = Tile.Create("360", saved))
            {
                tile.Drop("Dock 1");
                // The header must take the new set's display name, even on a tile built from saved
                // properties.
                Assert.Equal(tile.Vim.GetCamera().GetDisplayName(), tile.HeaderName);
            }
        }

        [Fact]
        public void LiveShowsEveryFacesFramesTheStatusAndAVacantFace()
        {
            using (Tile tile = Tile.Create("360"))
            {
                tile.Drop("Garage 30");
                tile.SetMode(Mode.ClientLive);
                OpteraCamera camera = tile.Vim.GetCamera();
                foreach (CUBEFACE face in camera.GetCameraInfo().faces)
                {
                    Item stream = camera.GetStream(face);
                    int expected = stream == null ? 0 : Tile.LiveLuma(stream);
                    // Each face is polled until its newest buffered frame has the expected luma,
                    // or until WaitFor's 8-second limit.
                    Assert.True(Ui.WaitFor(() => tile.FaceLuma(face) == expected), face + " shows luma " + tile.FaceLuma(face));
                }
                // Once live status arrives, the header shows it as the text Motion.
                Assert.True(Ui.WaitFor(() => tile.HeaderStatus == "Motion"), tile.HeaderStatus);

                // Frames that several faces deliver while a render waits are all drawn, even when
                // no further frame comes.
                var streams = ((LiveSessionConfig)Ui.Field(Ui.Field(tile.Ctrl, "_liveSession"), "_cfg")).Streams;
                // Sleeping on the UI thread for 600 ms lets each live thread deliver about two
                // frames while nothing is drawn. Every source is then stopped on that same thread,
                // so no further frame arrives.
                Ui.Run(() => { Thread.Sleep(600); streams.FindAll(s => s.bitmapLiveSource != null).ForEach(s => s.bitmapLiveSource.LiveModeStart = false); });
                // Each stream must still empty its held content. That shows the frames queued
                // during the block get drawn without a new frame to trigger it.
                Assert.True(Ui.WaitFor(() => streams.TrueForAll(s => !s.HasContent())));
            }
        }

        [Fact]
        public void LiveErrorStatusShowsTheWorstErrorOnTheTile()
        {
            using (Tile tile = Tile.Create("180"))
            {
                tile.Drop("Roof 40");
                tile.SetMode(Mode.ClientLive);
                // Polls for the immersive panel's one Label to become visible with the Database
                // Failure text.
                Assert.True(Ui.WaitFor(() => tile.Immersive.Controls.OfType<Label>().Single() is Label text && text.Visible && text.Text == "Database Failure"));
            }
        }

        [Fact]
        public void PlaybackShowsEveryFaceAtTheTimelineFramesTime()
        {
            var gotos = new List<DateTime>();
            List<BitmapVideoSource> sources;
            // The host's part: a Goto sets its clock, which it then announces.
            object host = Listen(MessageId.SmartClient.PlaybackCommand, (m, d) =>
            {
                var command = (PlaybackCommandData)m.Data;
                EnvironmentManager.Instance.SendMessage(new Message(MessageId.SmartClient.PlaybackCurrentTimeIndication, command.DateTime));
                lock (gotos) gotos.Add(command.DateTime);
            });
            using (Tile tile = Tile.Create("360"))
            {
                tile.Drop("Hall 20");
                tile.Ctrl.Selected = true;
                tile.SetMode(Mode.ClientPlayback);
                // As a user would, wait for the tile's first frame before pressing a button.
                Assert.True(Ui.WaitFor(() => tile.HeaderStatus != ""));
                Thread.Sleep(300);
                // Each button press, sent as a playback indication, must make the tile send at
                // least one Goto.
                foreach (string command in new[] { "NextSequence", "Previous" })
                {
                    int before = gotos.Count;
                    EnvironmentManager.Instance.SendMessage(new Message(MessageId.SmartClient.PlaybackIndication, new PlaybackCommandData { Command = command }));
                    Assert.True(Ui.WaitFor(() => gotos.Count > before), command + " sent no Goto");
                }

                DateTime time = gotos.Last();
                // The header shows the last Goto time in local time, with milliseconds.
                Assert.True(Ui.WaitFor(() => tile.HeaderStatus == time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff")), tile.HeaderStatus);
                OpteraCamera camera = tile.Vim.GetCamera();
                foreach (CUBEFACE face in camera.GetCameraInfo().faces)
                {
                    var (luma, frameTime) = Recorded(camera.GetStream(face), time);
                    // A face whose nearest recorded frame is within 250 ms of the time must show
                    // that frame's luma. Otherwise it must show 100 + luma / 4; for a luma of 40
                    // that is 110.
                    bool close = Math.Abs((frameTime - time).Ticks) < TimeSpan.FromMilliseconds(250).Ticks;
                    Assert.Equal(close ? luma : 100 + luma / 4, tile.FaceLuma(face));
                }
                // The Goto time must fall exactly on a frame of the timeline face's stream.
                Assert.Equal(Recorded(camera.GetStream(tile.Vim.GetTimelineFace()), time).time, time);
                // The sources are captured before the tile is disposed, so they can be checked
                // once it is closed.
                sources = ((PlaybackSessionConfig)Ui.Field(Ui.Field(tile.Ctrl, "_playbackSession"), "_cfg")).Streams.Select(s => s.bitmapVideoSource).ToList();
            }
            // Closing the tile closes every source that its playback opened.
            Assert.All(sources, s => Assert.Null(Ui.Field(s, "_camera")));
            EnvironmentManager.Instance.UnRegisterReceiver(host);
        }

        [Fact]
        public void RecordChainRecordsEveryCameraOfTheTileOncePerRequest()
        {
            var sends = new List<(DateTime at, Guid camera)>();
            object server = Listen(MessageId.Control.StartRecordingCommand, (m, d) => { lock (sends) sends.Add((DateTime.UtcNow, d.ObjectId)); });
            using (Tile tile = Tile.Create("180"))
            {
                tile.Drop("Gate 1");
                ViewItemToolbarPlugin toolbar = tile.PluginDef.ViewItemToolbarPlugins.Single();
                toolbar.Init();
                ViewItemToolbarPluginInstance button = toolbar.GenerateViewItemToolbarPluginInstance();
                // The button is given a tile item that carries the manager's properties, which is
                // where it finds the tile's cameras.
                button.Init(new Item(new FQID(), "tile") { Properties = tile.Vim.Properties }, new Item(new FQID(), "window"));
                ((System.Timers.Timer)Ui.Field(button, "_timer")).Interval = 400;

                // Two presses in a row make two requests, and each sends one command per camera of
                // the tile. With two cameras that makes four commands.
                button.Activate();
                button.Activate();
                Assert.True(Ui.WaitFor(() => sends.Count == 4), sends.Count + " commands");
                // After another 800 ms there must still be only four commands, so neither request
                // repeats.
                Thread.Sleep(800);
                Assert.Equal(4, sends.Count);
                // The third command opens the second request. It must come at least 350 ms after
                // the first when the timer is set to 400 ms, which shows the requests ran one
                // after the other.
                Assert.True(sends[2].at - sends[0].at >= TimeSpan.FromMilliseconds(350), "the second request ran beside the first");

                OpteraCamera camera = tile.Vim.GetCamera();
                foreach (Item stream in camera.GetCameraInfo().faces.Select(camera.GetStream))
                {
                    Assert.Equal(2, sends.Count(s => s.camera == stream.FQID.ObjectId));
                    // A fresh live source on each camera must report Recording, because the
                    // command set how long that camera records. Close ends the source's thread
                    // without waiting.
                    var live = new BitmapLiveSource(stream, BitmapFormat.YUYV);
                    StatusFlags status = 0;
                    live.LiveStatusEvent += (s, e) => status = ((LiveStatusEventArgs)e).CurrentStatusFlags;
                    live.Init();
                    live.LiveModeStart = true;
                    Assert.True(Ui.WaitFor(() => (status & StatusFlags.Recording) != 0), stream.Name + " is not recording");
                    live.Close();
                }
                button.Close();
            }
            EnvironmentManager.Instance.UnRegisterReceiver(server);
        }

        [Fact]
        public void NavigationDragWheelAndDoubleClickTurnAndZoomTheImmersiveView()
        {
            using (Tile tile = Tile.Create("360"))
            {
                tile.Drop("Hall 20");
                tile.SetMode(Mode.ClientLive);
                Ui.Run(() =>
                {
                    int view = tile.ImmersiveView;
                    Control surface = tile.Immersive.GetDynamicControl();
                    // The drag and the zoom both start from the centre of the immersive surface.
                    int x = surface.Width / 2, y = surface.Height / 2;

                    // A drag turns the view by the angle between its ends.
                    ViewGenerator.get_view_angle(view, out float pan, out float tilt);
                    // The spherical angles under the two ends of the drag are taken before the
                    // drag, while the view is still unturned.
                    ViewGenerator.view_to_spherical(view, x, y, out float panFrom, out float tiltFrom);
                    ViewGenerator.view_to_spherical(view, x + 40, y + 30, out float panTo, out float tiltTo);
                    Ui.Call(tile.Immersive, "OnMouseDown", Mouse(x, y));
                    Ui.Call(tile.Immersive, "OnMouseMove", Mouse(x + 40, y + 30));
                    Ui.Call(tile.Immersive, "OnMouseUp", Mouse(x + 40, y + 30));
                    ViewGenerator.get_view_angle(view, out float draggedPan, out float draggedTilt);
                    // Dragging by the angle between the two ends moves the view the opposite way,
                    // so the point first grabbed stays under the mouse.
                    Assert.Equal(pan - (panTo - panFrom), draggedPan, 5);
                    Assert.Equal(tilt - (tiltTo - tiltFrom), draggedTilt, 5);

                    // A notch in zooms toward the point under the mouse.
                    ViewGenerator.view_to_spherical(view, x + 60, y - 20, out float panAt, out float tiltAt);
                    // One notch in from zoom 0 gives zoom 0.05 and re-centres the view on the
                    // point that was under the mouse.
                    Ui.Call(tile.Immersive, "OnMouseWheel", Mouse(x + 60, y - 20, 120));
                    ViewGenerator.get_zoom(view, out float zoom);
                    ViewGenerator.get_view_angle(view, out float centredPan, out float centredTilt);
                    Assert.Equal(0.05f, zoom, 5);
                    Assert.Equal(panAt, centredPan, 5);
                    Assert.Equal(tiltAt, centredTilt, 5);

                    // Notches out stop at zoom 0.
                    for (int i = 0; i < 3; i++) Ui.Call(tile.Immersive, "OnMouseWheel", Mouse(x, y, -120));
                    ViewGenerator.get_zoom(view, out zoom);
                    Assert.Equal(0f, zoom);

                    // A double click on the flat view turns the immersive view to that point.
                    ViewGenerator.view_to_spherical(tile.FlatView, 30, 40, out float panFlat, out float tiltFlat);
                    Ui.Call(tile.Flat, "OnMouseDoubleClick", Mouse(30, 40));
                    ViewGenerator.get_view_angle(view, out float turnedPan, out float turnedTilt);
                    Assert.Equal(panFlat, turnedPan, 5);
                    Assert.Equal(tiltFlat, turnedTilt, 5);
                });
            }
        }

        [Fact]
        public void HeaderClickMovesTheTimelineToTheNextFaceWithAStream()
        {
            var selected = new List<Guid>();
            object host = Listen(MessageId.SmartClient.SelectedCameraChangedIndication, (m, d) => selected.Add(((FQID)m.Data).ObjectId));
            using (Tile tile = Tile.Create("360"))
            {
                tile.Drop("Garage 30");
                // Waits 800 ms after the drop before the timeline face is checked.
                Thread.Sleep(800);
                Assert.Equal(CUBEFACE.FACE_FRONT, tile.Vim.GetTimelineFace());
                Control name = Ui.Run(() => tile.Ctrl.Controls["header"].Controls["name"]);

                // A click on the header's name label moves the timeline from the front face to the
                // left face.
                Ui.Run(() => Ui.Call(name, "OnMouseClick", Mouse(5, 5)));
                Assert.True(Ui.WaitFor(() => tile.Vim.GetTimelineFace() == CUBEFACE.FACE_LEFT), tile.Vim.GetTimelineFace().ToString());
                // The right face has no stream: the next click passes it by.
                Ui.Run(() => Ui.Call(name, "OnMouseClick", Mouse(5, 5)));
                Assert.True(Ui.WaitFor(() => tile.Vim.GetTimelineFace() == CUBEFACE.FACE_BOTTOM), tile.Vim.GetTimelineFace().ToString());
                // The last selected-camera indication must carry the bottom face's stream id.
                Assert.Equal(tile.Vim.GetCamera().GetStream(CUBEFACE.FACE_BOTTOM).FQID.ObjectId, selected.Last());
            }
            EnvironmentManager.Instance.UnRegisterReceiver(host);
        }
    }
}
