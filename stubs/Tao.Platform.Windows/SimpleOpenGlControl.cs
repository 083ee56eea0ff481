// Stand-in for Tao.Platform.Windows.SimpleOpenGlControl: same public surface, but GLX on Mono/X11 instead of WGL.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Tao.Platform.Windows
{
    public class SimpleOpenGlControl : UserControl
    {
        // All live contexts share one display-list/texture namespace (lists may be built while another view is current).
        static readonly List<IntPtr> liveContexts = new List<IntPtr>();
        static IntPtr display;

        IntPtr context;
        IntPtr bound;           // drawable bound by MakeCurrent (0 = none)
        bool doubleBuffered;

        public SimpleOpenGlControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.DoubleBuffer, false);
        }

        public bool AutoMakeCurrent { get; set; }

        public void InitializeContexts()
        {
            if (context != IntPtr.Zero)
            {
                return;
            }
            IntPtr dpy = XDisplay;
            XGetWindowAttributes(dpy, Handle, out XWindowAttributes attrs);
            // The context takes the window's existing X visual, so its colour, depth and stencil
            // buffers are whatever that visual has; the Tao control instead chooses a pixel format
            // from its ColorBits, DepthBits, StencilBits and AccumBits settings.
            var template = new XVisualInfo { visualid = XVisualIDFromVisual(attrs.visual) };
            IntPtr vi = XGetVisualInfo(dpy, (IntPtr)1 /* VisualIDMask */, ref template, out _);
            if (vi == IntPtr.Zero)
            {
                // Failures here and at context creation below throw an exception, whereas the Tao
                // control shows an error message box and ends the process with Environment.Exit.
                throw new InvalidOperationException("SimpleOpenGlControl: no X visual info for the window.");
            }
            glXGetConfig(dpy, vi, 5 /* GLX_DOUBLEBUFFER */, out int db);
            doubleBuffered = db != 0;
            context = glXCreateContext(dpy, vi, liveContexts.Count > 0 ? liveContexts[0] : IntPtr.Zero, true);
            XFree(vi);
            if (context == IntPtr.Zero)
            {
                throw new InvalidOperationException("SimpleOpenGlControl: glXCreateContext failed.");
            }
            liveContexts.Add(context);
            MakeCurrent();
        }

        public void MakeCurrent()
        {
            if (context == IntPtr.Zero)
            {
                return;
            }
            IntPtr dpy = XDisplay;
            IntPtr drawable = IntPtr.Zero;
            if (IsHandleCreated && !IsDisposed)
            {
                // Until the window is viewable bind no drawable: Mesa fixes the buffer size at the first
                // real bind (binding a mapped child of a not-yet-shown form froze it at 150x150).
                XGetWindowAttributes(dpy, Handle, out XWindowAttributes attrs);
                if (attrs.map_state == 2 /* IsViewable */)
                {
                    drawable = Handle;
                }
            }
            // The return value goes unchecked, whereas the Tao control shows an error box and
            // exits when making its context current fails.
            glXMakeCurrent(dpy, drawable, context);
            bound = drawable;
        }

        public void SwapBuffers()
        {
            if (context == IntPtr.Zero || bound == IntPtr.Zero)
            {
                return;
            }
            if (doubleBuffered)
            {
                glXSwapBuffers(XDisplay, bound);
            }
            else if (glXGetCurrentContext() == context)
            {
                glFlush();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Unlike the Tao control, nothing runs after base.OnPaint, so there is no automatic
            // finish, error check or buffer swap, and the paint handler has to call SwapBuffers
            // itself.
            if (AutoMakeCurrent)
            {
                MakeCurrent();
            }
            base.OnPaint(e);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // The X window goes away (also when Mono recreates it): keep the context, drop the drawable.
            if (bound != IntPtr.Zero)
            {
                if (glXGetCurrentContext() == context)
                {
                    glXMakeCurrent(XDisplay, IntPtr.Zero, context);
                }
                bound = IntPtr.Zero;
            }
            base.OnHandleDestroyed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && context != IntPtr.Zero)
            {
                if (glXGetCurrentContext() == context)
                {
                    glXMakeCurrent(XDisplay, IntPtr.Zero, IntPtr.Zero);
                }
                glXDestroyContext(XDisplay, context);
                liveContexts.Remove(context);
                context = IntPtr.Zero;
                bound = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }

        // Mono's own X connection (private static XplatUIX11.DisplayHandle).
        static IntPtr XDisplay
        {
            get
            {
                if (display == IntPtr.Zero)
                {
                    Type t = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11");
                    FieldInfo f = t?.GetField("DisplayHandle", BindingFlags.NonPublic | BindingFlags.Static);
                    display = f == null ? IntPtr.Zero : (IntPtr)f.GetValue(null);
                    if (display == IntPtr.Zero)
                    {
                        throw new PlatformNotSupportedException("SimpleOpenGlControl needs Mono's X11 WinForms driver.");
                    }
                }
                return display;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct XWindowAttributes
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

        [StructLayout(LayoutKind.Sequential)]
        struct XVisualInfo
        {
            public IntPtr visual, visualid;
            public int screen, depth, c_class;
            public IntPtr red_mask, green_mask, blue_mask;
            public int colormap_size, bits_per_rgb;
        }

        [DllImport("libX11.so.6")] static extern int XGetWindowAttributes(IntPtr dpy, IntPtr w, out XWindowAttributes attrs);
        [DllImport("libX11.so.6")] static extern IntPtr XVisualIDFromVisual(IntPtr visual);
        [DllImport("libX11.so.6")] static extern IntPtr XGetVisualInfo(IntPtr dpy, IntPtr mask, ref XVisualInfo template, out int count);
        [DllImport("libX11.so.6")] static extern int XFree(IntPtr data);
        [DllImport("libGL.so.1")] static extern IntPtr glXCreateContext(IntPtr dpy, IntPtr vi, IntPtr share, bool direct);
        [DllImport("libGL.so.1")] static extern void glXDestroyContext(IntPtr dpy, IntPtr ctx);
        [DllImport("libGL.so.1")] static extern bool glXMakeCurrent(IntPtr dpy, IntPtr drawable, IntPtr ctx);
        [DllImport("libGL.so.1")] static extern IntPtr glXGetCurrentContext();
        [DllImport("libGL.so.1")] static extern void glXSwapBuffers(IntPtr dpy, IntPtr drawable);
        [DllImport("libGL.so.1")] static extern int glXGetConfig(IntPtr dpy, IntPtr vi, int attrib, out int value);
        [DllImport("libGL.so.1")] static extern void glFlush();
    }
}
