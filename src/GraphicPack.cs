/*
 * Creates an OpenGL context through GLX on the X window behind a WinForms control, matched to that
 * window's visual. All packs share one display connection, opened by the first pack made and kept
 * in a static field. A caller constructs a pack, calls Use before drawing and SwapBuffers to
 * present, and calls Release to destroy the context. Passing another pack's GetContext as the
 * share context makes both contexts share objects.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SelsaLin
{
    /// <summary>
    /// An OpenGL context for a control's native window, through GLX: the control's Handle is its X
    /// window. A pack made with another pack's context shares that context's objects. Every
    /// failure throws, which is how OpenGlProbe learns that there is no OpenGL.
    /// </summary>
    public class GraphicPack
    {
        /// <summary>
        /// The Xlib mask bit that makes XGetVisualInfo match on the visual id field alone.
        /// </summary>
        private const int VisualIDMask = 1;
        /// <summary>
        /// Opened by GetDisplay and shared by every pack. Nothing in the class closes it once it is
        /// stored.
        /// </summary>
        private static IntPtr s_display;
        private readonly IntPtr _window;
        /// <summary>
        /// Zero after Release, which Use and Release both check.
        /// </summary>
        private IntPtr _context;

        public GraphicPack(Control control) : this(control, IntPtr.Zero)
        {
        }

        public GraphicPack(Control control, IntPtr shareContext)
        {
            _window = control.Handle;
            IntPtr display = GetDisplay();
            var attributes = new XWindowAttributes();
            // XGetWindowAttributes returns 0 on failure, for example when the handle is not a
            // window on this display.
            if (XGetWindowAttributes(display, _window, ref attributes) == 0)
            {
                throw new InvalidOperationException("The control has no X window");
            }

            // Only visualid is filled in, and the mask tells XGetVisualInfo to compare that field
            // alone.
            var template = new XVisualInfo { visualid = XVisualIDFromVisual(attributes.visual) };
            IntPtr visualInfo = XGetVisualInfo(display, VisualIDMask, ref template, out int count);
            if (visualInfo == IntPtr.Zero || count == 0)
            {
                throw new InvalidOperationException("The control's window has no visual");
            }

            // Asks for direct rendering. The visual list is freed right after the call, before the
            // result is checked, so it is freed whether or not creation succeeded.
            _context = glXCreateContext(display, visualInfo, shareContext, true);
            XFree(visualInfo);
            if (_context == IntPtr.Zero)
            {
                throw new InvalidOperationException("glXCreateContext failed");
            }
        }

        public IntPtr GetContext()
        {
            return _context;
        }

        /// <summary>
        /// Makes the context current on the window; a released pack makes nothing current.
        /// </summary>
        public void Use()
        {
            // On a released pack, this clears whatever context is current on the calling thread.
            if (_context == IntPtr.Zero)
            {
                glXMakeCurrent(s_display, IntPtr.Zero, IntPtr.Zero);
            }
            else if (!glXMakeCurrent(s_display, _window, _context))
            {
                throw new InvalidOperationException("glXMakeCurrent failed");
            }
        }

        public void SwapBuffers()
        {
            glXSwapBuffers(s_display, _window);
        }

        /// <summary>
        /// Leaves nothing current that was this pack's own, then destroys the context.
        /// </summary>
        public void Release()
        {
            // A second Release does nothing.
            if (_context == IntPtr.Zero)
            {
                return;
            }
            // The context is unbound only when it is current on the calling thread, so another
            // pack's current context is left alone.
            if (glXGetCurrentContext() == _context)
            {
                glXMakeCurrent(s_display, IntPtr.Zero, IntPtr.Zero);
            }
            glXDestroyContext(s_display, _context);
            _context = IntPtr.Zero;
        }

        /// <summary>
        /// After any failure s_display stays zero, so the next pack tries again. A display without
        /// GLX is closed before the exception.
        /// </summary>
        private static IntPtr GetDisplay()
        {
            if (s_display == IntPtr.Zero)
            {
                IntPtr display = XOpenDisplay(IntPtr.Zero);
                if (display == IntPtr.Zero)
                {
                    throw new InvalidOperationException("No X display");
                }
                if (!glXQueryExtension(display, out _, out _))
                {
                    XCloseDisplay(display);
                    throw new InvalidOperationException("The X display has no GLX");
                }
                s_display = display;
            }
            return s_display;
        }

        /// <summary>
        /// The fields follow Xlib's XWindowAttributes in order and size: int for C int, and IntPtr
        /// for pointers and long-sized values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct XWindowAttributes
        {
            public int x, y, width, height, border_width, depth;
            public IntPtr visual, root;
            public int c_class, bit_gravity, win_gravity, backing_store;
            public IntPtr backing_planes, backing_pixel;
            public int save_under;
            public IntPtr colormap;
            public int map_installed, map_state;
            public IntPtr all_event_masks, your_event_mask, do_not_propagate_mask;
            public int override_redirect;
            public IntPtr screen;
        }

        /// <summary>
        /// Same rule as above, for Xlib's XVisualInfo. The visualid field is long-sized, hence
        /// IntPtr.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct XVisualInfo
        {
            public IntPtr visual, visualid;
            public int screen, depth, c_class;
            public IntPtr red_mask, green_mask, blue_mask;
            public int colormap_size, bits_per_rgb;
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        [DllImport("libX11.so.6")]
        private static extern int XGetWindowAttributes(IntPtr display, IntPtr window, ref XWindowAttributes attributes);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XVisualIDFromVisual(IntPtr visual);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XGetVisualInfo(IntPtr display, long mask, ref XVisualInfo template, out int count);

        [DllImport("libX11.so.6")]
        private static extern int XFree(IntPtr data);

        [DllImport("libGL.so.1")]
        private static extern bool glXQueryExtension(IntPtr display, out int errorBase, out int eventBase);

        [DllImport("libGL.so.1")]
        private static extern IntPtr glXCreateContext(IntPtr display, IntPtr visualInfo, IntPtr shareContext, bool direct);

        [DllImport("libGL.so.1")]
        private static extern bool glXMakeCurrent(IntPtr display, IntPtr drawable, IntPtr context);

        [DllImport("libGL.so.1")]
        private static extern IntPtr glXGetCurrentContext();

        [DllImport("libGL.so.1")]
        private static extern void glXSwapBuffers(IntPtr display, IntPtr drawable);

        [DllImport("libGL.so.1")]
        private static extern void glXDestroyContext(IntPtr display, IntPtr context);
    }
}
