/*
 * xUnit tests that pin down the behaviour the jobs depend on: error severity and text,
 * session-wide error and status, camera naming and face numbering, timeline face rotation,
 * property loading, and frame-buffer return. Most tests work on a manager, camera or stream object
 * through its public calls and then assert the result. Tests that use the Camera helper need the
 * named cameras to be found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ImExTkDotNet;
using VideoOS.Platform;
using Xunit;
using static ImExTkDotNet.VideoStream;

namespace SelsaLin.Tests
{
    /// <summary>
    /// The rules that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Looks a camera item up by name through Util.FindNamedItem, so the names "Gate 1", "Gate
        /// 2" and "Lobby 1" must resolve.
        /// </summary>
        private static Item Camera(string name)
        {
            return Util.FindNamedItem(name, Kind.Camera);
        }

        [Fact]
        public void StreamErrorKeepsTheMostSevereErrorAndItsFirstInfo()
        {
            var error = new StreamError();
            Assert.Null(error.GetText());
            // DiskFull with D: is kept. The later ConnectionLost and the second DiskFull with E:
            // replace neither the error nor its info, so the text stays "Disk Full D:".
            error.Set(StreamError.ErrDiskFull, "D:");
            error.Set(StreamError.ErrCameraConnectionLost);
            error.Set(StreamError.ErrDiskFull, "E:");
            Assert.Equal("Disk Full D:", error.GetText());
            // Exception outranks DiskFull at severity 8, so both the error and its info are
            // replaced.
            error.Set(StreamError.ErrException, "boom");
            Assert.Equal(8, error.GetSeverity());
            Assert.Equal("Exception boom", error.GetText());
            error.Clear();
            Assert.Equal(0, error.GetSeverity());
        }

        [Fact]
        public void SessionReportsTheFirstOfTheWorstErrorsAndEveryFacesStatus()
        {
            var vim = new ViewItemMgr270(new ViewItemPlugin270(null));
            var config = new LiveSessionConfig(vim);
            Assert.Null(config.GetWorstError());
            // Streams 1 and 2 share the same error, so the first one's info wins. The Notification
            // on stream 3 ranks lower and is not reported.
            config.Streams[1].error.Set(StreamError.ErrCameraConnectionLost, "first");
            config.Streams[2].error.Set(StreamError.ErrCameraConnectionLost, "second");
            config.Streams[3].error.Set(StreamError.ErrNotification);
            Assert.Equal("Camera Connection Lost.. first", config.GetWorstError());

            config.Streams[0].status = VideoOS.Platform.Live.StatusFlags.LiveFeed;
            config.Streams[3].status = VideoOS.Platform.Live.StatusFlags.Motion;
            // The overall status is the bitwise OR of every stream's flags: LiveFeed from stream 0
            // plus Motion from stream 3.
            Assert.Equal(VideoOS.Platform.Live.StatusFlags.LiveFeed | VideoOS.Platform.Live.StatusFlags.Motion, config.GetOverallStatus());
        }

        [Fact]
        public void CameraStreamsNamesAndNumbering()
        {
            var camera = new OpteraCamera(CameraType.CAMTYPE180);
            Assert.Equal("Optera 180  - unconfigured -", camera.GetDisplayName());

            // One stream cannot stand on two faces.
            camera.SetStream(Camera("Gate 2"), CUBEFACE.FACE_FRONT);
            // Gate 2 already stands on the front face, so this call leaves the left face empty.
            camera.SetStream(Camera("Gate 2"), CUBEFACE.FACE_LEFT);
            Assert.Null(camera.GetStream(CUBEFACE.FACE_LEFT));
            Assert.False(camera.AreAllFacesOccupied());

            // Dropping "Gate 1" fills every face from the numbered series. The name root drops the
            // trailing number and keeps the space.
            camera.SetStreams(Camera("Gate 1"));
            Assert.Equal("Gate ", camera.GetCameraNameRoot());
            Assert.Equal("Optera  Gate  2-3", camera.GetDisplayName());
            Assert.True(camera.AreAllFacesOccupied());

            // A name without a trailing number names no following streams.
            var unnumbered = new OpteraCamera(CameraType.CAMTYPE180);
            // The item is built directly rather than looked up. Its name has no trailing number,
            // so no face gets a stream.
            unnumbered.SetStreams(new Item(new FQID(), "Porch"));
            Assert.Equal("Porch", unnumbered.GetCameraNameRoot());
            Assert.False(unnumbered.IsAnyFaceOccupied());
            // Asking this 180 model for FACE_BACK throws ArgumentException.
            Assert.Throws<ArgumentException>(() => unnumbered.GetStream(CUBEFACE.FACE_BACK));

            // A low-resolution model takes the dropped stream itself.
            var lowRes = new OpteraCamera(CameraType.CAMTYPE360LOWRES);
            // On the low-resolution model the dropped stream goes to the Mosaic face itself.
            lowRes.SetStreams(Camera("Lobby 1"));
            Assert.Equal("Optera Lobby  1", lowRes.GetDisplayName());
            Assert.Equal("Lobby 1", lowRes.GetStream(CUBEFACE.Mosaic).Name);
            // Dropped again, it stays.
            lowRes.SetStreams(Camera("Lobby 1"));
            Assert.Equal("Lobby 1", lowRes.GetStream(CUBEFACE.Mosaic).Name);
        }

        [Fact]
        public void TimelineRotationWrapsAroundToTheFirstFace()
        {
            var vim = new ViewItemMgr180(new ViewItemPlugin180(null));
            vim.GetCamera().SetStreams(Camera("Gate 1"));
            // The arrangement is saved before the timeline is queried. The timeline starts on
            // FACE_FRONT.
            vim.SaveCameraArrangement();
            Assert.Equal(CUBEFACE.FACE_FRONT, vim.GetTimelineFace());
            vim.SetTimelineStream(true);
            Assert.Equal(CUBEFACE.FACE_LEFT, vim.GetTimelineFace());
            // Two steps from FRONT pass through LEFT and come back to FRONT, and that face holds
            // Gate 2.
            vim.SetTimelineStream(true);
            Assert.Equal(CUBEFACE.FACE_FRONT, vim.GetTimelineFace());
            Assert.Equal("Gate 2", vim.GetTimelineStreamProperty().Name);
        }

        [Fact]
        public void PropertiesLoadedWithoutASavedModelKeepsTheCameraAndTheTileId()
        {
            var vim = new ViewItemMgr270(new ViewItemPlugin270(null));
            // The saved model name is unknown, so PropertiesLoaded keeps the manager's own 270
            // type. It also creates an id that starts with the guid key.
            vim.SetProperty("OpteraCamClass", "CAMTYPE_UNKNOWN");
            vim.PropertiesLoaded();
            string id = vim.GetProperty(ViewItemMgr.GetGuidPropKey());
            Assert.StartsWith(ViewItemMgr.GetGuidPropKey(), id);
            // A second load keeps the same id and camera type.
            vim.PropertiesLoaded();
            Assert.Equal(CameraType.CAMTYPE270, vim.GetCamera().GetCameraInfo().camType);
            Assert.Equal(id, vim.GetProperty(ViewItemMgr.GetGuidPropKey()));
        }

        [Fact]
        public void BufferLeftOutByADroppedFrameGoesBackToTheStream()
        {
            Context.gl_create_context(out int context, StreamOptimizedType.OPTIMIZE_SPEED, StreamImageFormat.DUAL_UINT16);
            var faces = new List<CUBEFACE> { CUBEFACE.Mosaic };
            var stream = new VideoStream(context, faces, new List<string> { "" }, new List<int> { 8 }, new List<int> { 4 }, 1u);
            var buffers = new ImextkStreamBuffMgr(stream, faces);

            // While the first buffer is still held, the next request returns IntPtr.Zero.
            stream.gl_getFrameBuffer(CUBEFACE.Mosaic, out IntPtr dropped, out _, out _);
            stream.gl_getFrameBuffer(CUBEFACE.Mosaic, out IntPtr none, out _, out _);
            Assert.Equal(IntPtr.Zero, none);
            // Releasing with false hands the held buffer back, so the next request gets the same
            // pointer.
            buffers.GlReleaseBuffer(CUBEFACE.Mosaic, false);
            stream.gl_getFrameBuffer(CUBEFACE.Mosaic, out IntPtr again, out _, out _);
            Assert.Equal(dropped, again);
            // Cleanup runs in order: buffers first, then the stream, then the context.
            buffers.GlReleaseAllBuffers();
            stream.gl_deleteVideoStream();
            Context.gl_delete_context(context);
        }
    }
}
