/* Stand-in for the Win32 calls NailView.BuildFont makes (gdi32 SelectObject and DeleteObject,
   opengl32 wglUseFontBitmaps), for Mono on X11/GLX. Built into libwinshim.so. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <GL/glx.h>

/* No GDI device contexts here: "selecting" just hands the object back. */
void *SelectObject(void *hdc, void *obj)
{
    (void)hdc;
    return obj;
}

/* There are no GDI objects here, so there is nothing to free. */
int DeleteObject(void *obj)
{
    (void)obj;
    return 1;
}

/* Builds bitmap display lists from the core X font "fixed" into the current context.
   Returns 1 (TRUE) always; does nothing when no context is current. */
int wglUseFontBitmaps(void *hdc, unsigned first, unsigned count, unsigned listBase)
{
    (void)hdc;
    Display *dpy = glXGetCurrentDisplay();
    GLXContext ctx = glXGetCurrentContext();
    if (dpy == NULL || ctx == NULL)
    {
        return 1;
    }

    /* glXUseXFont needs a current drawable (it makes pixmaps on its screen):
       bind a throwaway unmapped window of the context's visual if there is none. */
    Window temp = None;
    Colormap cmap = None;
    if (glXGetCurrentDrawable() == None)
    {
        int vid = 0;
        int n = 0;
        glXQueryContext(dpy, ctx, GLX_VISUAL_ID_EXT, &vid);
        XVisualInfo tmpl;
        tmpl.visualid = (VisualID)vid;
        XVisualInfo *vi = XGetVisualInfo(dpy, VisualIDMask, &tmpl, &n);
        if (vi == NULL)
        {
            return 1;
        }
        Window root = RootWindow(dpy, vi->screen);
        XSetWindowAttributes swa;
        cmap = XCreateColormap(dpy, root, vi->visual, AllocNone);
        swa.colormap = cmap;
        swa.border_pixel = 0;
        temp = XCreateWindow(dpy, root, 0, 0, 1, 1, 0, vi->depth, InputOutput, vi->visual,
                             CWColormap | CWBorderPixel, &swa);
        XFree(vi);
        glXMakeCurrent(dpy, temp, ctx);
    }

    Font font = XLoadFont(dpy, "fixed");
    glXUseXFont(font, (int)first, (int)count, (int)listBase);
    XUnloadFont(dpy, font);

    if (temp != None)
    {
        glXMakeCurrent(dpy, None, ctx);
        XDestroyWindow(dpy, temp);
        XFreeColormap(dpy, cmap);
    }
    return 1;
}
