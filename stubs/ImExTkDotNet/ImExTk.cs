// Stand-in for ImExTkDotNet, the immersive-view renderer library, which no package registry serves.
// It keeps what its callers read back: contexts, each view's size, angles, zoom and limit options,
// and each video stream face's frame buffers. It renders no image: gl_render_direct clears the
// current OpenGL surface to the view's letterboxing colour.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ImExTkDotNet
{
    public enum Result
    {
        OK = 0,
        ERROR_INVALID_ID,
        ERROR_INVALID_ARGUMENT
    }

    public enum StreamOptimizedType
    {
        OPTIMIZE_SPEED
    }

    public enum StreamImageFormat
    {
        DUAL_UINT16
    }

    public enum ViewType
    {
        IMMERSIVE,
        MERCATOR,
        RADIAL
    }

    /// <summary>
    /// How the view's pan, tilt and zoom are limited; the stand-in keeps the value only.
    /// </summary>
    public enum PtzLimitMode
    {
        LIMIT_VIEW,
        LIMIT_CENTER,
        NO_LIMIT
    }

    public static class Context
    {
        private static readonly Dictionary<int, string> s_lastErrors = new Dictionary<int, string>();
        private static int s_nextId = 1;

        public static Result gl_create_context(out int id, StreamOptimizedType optimisation, StreamImageFormat format)
        {
            lock (s_lastErrors)
            {
                id = s_nextId++;
                s_lastErrors[id] = "";
            }
            return Result.OK;
        }

        public static Result gl_delete_context(int id)
        {
            lock (s_lastErrors)
            {
                return s_lastErrors.Remove(id) ? Result.OK : Result.ERROR_INVALID_ID;
            }
        }

        public static Result get_last_error_details(int id, out string text)
        {
            lock (s_lastErrors)
            {
                return s_lastErrors.TryGetValue(id, out text) ? Result.OK : Result.ERROR_INVALID_ID;
            }
        }

        internal static bool Exists(int id)
        {
            lock (s_lastErrors)
            {
                return s_lastErrors.ContainsKey(id);
            }
        }
    }

    public static class ViewGenerator
    {
        // Horizontal field of view of the immersive view at zoom 0 and at zoom 1.
        private const double WideFov = 100 * Math.PI / 180;
        private const double NarrowFov = 20 * Math.PI / 180;

        private class View
        {
            public ViewType type;
            public int width, height;
            public float pan, tilt, zoom;
            public float red = 0, green = 0, blue = 0;
            public PtzLimitMode mode;
            public bool zoomInWithPanTilt, zoomOutWithPanTilt, panTiltWithZoomOut;
        }

        private static readonly Dictionary<int, View> s_views = new Dictionary<int, View>();
        private static int s_nextId = 1;

        private static View Find(int id)
        {
            lock (s_views)
            {
                return s_views.TryGetValue(id, out var view) ? view : null;
            }
        }

        public static Result gl_create_view_generator(int context, ViewType type, out int id)
        {
            id = -1;
            if (!Context.Exists(context))
            {
                return Result.ERROR_INVALID_ID;
            }
            lock (s_views)
            {
                id = s_nextId++;
                s_views[id] = new View { type = type };
            }
            return Result.OK;
        }

        public static Result gl_delete_view_generator(int id)
        {
            lock (s_views)
            {
                return s_views.Remove(id) ? Result.OK : Result.ERROR_INVALID_ID;
            }
        }

        public static Result gl_resize_view(int id, int width, int height)
        {
            var view = Find(id);
            if (view == null) return Result.ERROR_INVALID_ID;
            if (width < 0 || height < 0) return Result.ERROR_INVALID_ARGUMENT;
            view.width = width;
            view.height = height;
            return Result.OK;
        }

        public static Result gl_render_direct(int id)
        {
            var view = Find(id);
            if (view == null) return Result.ERROR_INVALID_ID;
            glViewport(0, 0, view.width, view.height);
            glClearColor(view.red, view.green, view.blue, 1f);
            glClear(GL_COLOR_BUFFER_BIT);
            return Result.OK;
        }

        public static Result set_letterboxing_color(int id, byte red, byte green, byte blue)
        {
            var view = Find(id);
            if (view == null) return Result.ERROR_INVALID_ID;
            view.red = red / 255f;
            view.green = green / 255f;
            view.blue = blue / 255f;
            return Result.OK;
        }

        public static Result get_zoom(int id, out float zoom)
        {
            var view = Find(id);
            zoom = view?.zoom ?? 0;
            return view == null ? Result.ERROR_INVALID_ID : Result.OK;
        }

        public static Result set_zoom(int id, float zoom)
        {
            var view = Find(id);
            if (view == null) return Result.ERROR_INVALID_ID;
            if (zoom < 0 || zoom > 1) return Result.ERROR_INVALID_ARGUMENT;
            view.zoom = zoom;
            return Result.OK;
        }

        public static Result get_view_angle(int id, out float pan, out float tilt)
        {
            var view = Find(id);
            pan = view?.pan ?? 0;
            tilt = view?.tilt ?? 0;
            return view == null ? Result.ERROR_INVALID_ID : Result.OK;
        }

        public static Result set_view_angle(int id, float pan, float tilt)
        {
            var view = Find(id);
            if (view == null) return Result.ERROR_INVALID_ID;
            view.pan = pan;
            view.tilt = tilt;
            return Result.OK;
        }

        public static Result get_ptz_limit_options(int id, out PtzLimitMode mode, out bool autoZoomInWithPanTilt,
            out bool autoZoomOutWithPanTilt, out bool autoPanTiltWithZoomOut)
        {
            var view = Find(id);
            var options = view ?? new View();
            mode = options.mode;
            autoZoomInWithPanTilt = options.zoomInWithPanTilt;
            autoZoomOutWithPanTilt = options.zoomOutWithPanTilt;
            autoPanTiltWithZoomOut = options.panTiltWithZoomOut;
            return view == null ? Result.ERROR_INVALID_ID : Result.OK;
        }

        public static Result set_ptz_limit_options(int id, PtzLimitMode mode, bool autoZoomInWithPanTilt,
            bool autoZoomOutWithPanTilt, bool autoPanTiltWithZoomOut)
        {
            var view = Find(id);
            if (view == null) return Result.ERROR_INVALID_ID;
            view.mode = mode;
            view.zoomInWithPanTilt = autoZoomInWithPanTilt;
            view.zoomOutWithPanTilt = autoZoomOutWithPanTilt;
            view.panTiltWithZoomOut = autoPanTiltWithZoomOut;
            return Result.OK;
        }

        /// <summary>
        /// The angles seen at pixel (x, y) of the view. The immersive view is a pinhole camera
        /// turned to the view's angles, its field of view narrowing with the zoom; the flat views
        /// spread pan across the width (-pi..pi) and tilt across the height (pi/2..-pi/2).
        /// </summary>
        public static Result view_to_spherical(int id, int x, int y, out float pan, out float tilt)
        {
            pan = 0;
            tilt = 0;
            var view = Find(id);
            if (view == null) return Result.ERROR_INVALID_ID;
            if (view.width <= 0 || view.height <= 0) return Result.ERROR_INVALID_ARGUMENT;

            if (view.type != ViewType.IMMERSIVE)
            {
                pan = (float)((x / (double)view.width - 0.5) * 2 * Math.PI);
                tilt = (float)((0.5 - y / (double)view.height) * Math.PI);
                return Result.OK;
            }

            double fov = WideFov - view.zoom * (WideFov - NarrowFov);
            double focal = view.width / 2.0 / Math.Tan(fov / 2);
            double dx = x - view.width / 2.0;
            double dy = y - view.height / 2.0;
            pan = (float)(view.pan + Math.Atan2(dx, focal));
            tilt = (float)(view.tilt - Math.Atan2(dy, Math.Sqrt(dx * dx + focal * focal)));
            return Result.OK;
        }

        private const int GL_COLOR_BUFFER_BIT = 0x4000;

        [DllImport("libGL.so.1")]
        private static extern void glViewport(int x, int y, int width, int height);

        [DllImport("libGL.so.1")]
        private static extern void glClearColor(float red, float green, float blue, float alpha);

        [DllImport("libGL.so.1")]
        private static extern void glClear(int mask);
    }

    /// <summary>
    /// The frame buffers of one camera's faces: each face the stream is made with gets the given
    /// number of buffers, each a luma plane of width x height and two chroma planes of a quarter
    /// of that.
    /// </summary>
    public class VideoStream
    {
        /// <summary>
        /// Two spellings name each face. The numbers follow the camera layouts' face numbers;
        /// Mosaic, the default, is a low-resolution model's single stream.
        /// </summary>
        public enum CUBEFACE
        {
            NONE = -1,
            Mosaic = 0,
            FACE_LEFT = 1,
            Left = 1,
            FACE_BACK = 2,
            Back = 2,
            FACE_RIGHT = 3,
            Right = 3,
            FACE_FRONT = 4,
            Front = 4,
            FACE_TOP = 5,
            Up = 5,
            FACE_BOTTOM = 6,
            Down = 6
        }

        private class Buffer
        {
            public IntPtr y, u, v;
            public bool isOut;
            public long updated;
        }

        private readonly Dictionary<CUBEFACE, List<Buffer>> _faces = new Dictionary<CUBEFACE, List<Buffer>>();
        private long _updates;

        public VideoStream(int context, List<CUBEFACE> faces, List<string> layouts, List<int> widths,
            List<int> heights, uint buffers)
        {
            for (int i = 0; i < faces.Count; i++)
            {
                int luma = widths[i] * heights[i];
                var list = new List<Buffer>();
                for (int b = 0; b < buffers; b++)
                {
                    list.Add(new Buffer
                    {
                        y = Marshal.AllocHGlobal(luma),
                        u = Marshal.AllocHGlobal(luma / 4),
                        v = Marshal.AllocHGlobal(luma / 4)
                    });
                }
                _faces[faces[i]] = list;
            }
        }

        /// <summary>
        /// Hands out a free buffer of the face, the most recently updated first; zero pointers when
        /// the face is unknown or all its buffers are out.
        /// </summary>
        public Result gl_getFrameBuffer(CUBEFACE face, out IntPtr y, out IntPtr u, out IntPtr v)
        {
            y = u = v = IntPtr.Zero;
            lock (_faces)
            {
                if (!_faces.TryGetValue(face, out var list)) return Result.ERROR_INVALID_ID;
                Buffer best = null;
                foreach (var buffer in list)
                {
                    if (!buffer.isOut && (best == null || buffer.updated > best.updated)) best = buffer;
                }
                if (best == null) return Result.ERROR_INVALID_ARGUMENT;
                best.isOut = true;
                y = best.y;
                u = best.u;
                v = best.v;
                return Result.OK;
            }
        }

        /// <summary>
        /// Takes back a buffer that gl_getFrameBuffer handed out, named by its luma pointer; with
        /// update it becomes the face's newest frame.
        /// </summary>
        public Result gl_releaseFrameBuffer(CUBEFACE face, IntPtr buffer, bool update)
        {
            lock (_faces)
            {
                if (!_faces.TryGetValue(face, out var list)) return Result.ERROR_INVALID_ID;
                var found = list.Find(b => b.y == buffer && b.isOut);
                if (found == null) return Result.ERROR_INVALID_ARGUMENT;
                found.isOut = false;
                if (update) found.updated = ++_updates;
                return Result.OK;
            }
        }

        public Result gl_deleteVideoStream()
        {
            lock (_faces)
            {
                foreach (var list in _faces.Values)
                {
                    foreach (var buffer in list)
                    {
                        Marshal.FreeHGlobal(buffer.y);
                        Marshal.FreeHGlobal(buffer.u);
                        Marshal.FreeHGlobal(buffer.v);
                    }
                }
                _faces.Clear();
            }
            return Result.OK;
        }
    }
}
