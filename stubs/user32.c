/* Stand-in for Windows' user32.dll: the functions that NativeMethods declares, on Xlib, where an
   HWND is an X window id. Mono loads it as libuser32.so from beside the exe. It has its own X
   connection behind a mutex, and an error handler that ignores errors of that connection. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef int (*WNDENUMPROC)(Window, void *);

static Display *display;
static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler previousHandler;

static int OnError(Display *d, XErrorEvent *error)
{
    return d == display || !previousHandler ? 0 : previousHandler(d, error);
}

static Display *Enter(void)
{
    pthread_mutex_lock(&mutex);
    if (!display)
        display = XOpenDisplay(NULL);
    XErrorHandler handler = XSetErrorHandler(OnError);
    if (handler != OnError)
        previousHandler = handler;
    return display;
}

static void Leave(void)
{
    XSync(display, False);
    pthread_mutex_unlock(&mutex);
}

static Window *Children(Display *d, Window parent, unsigned int *count)
{
    Window root, parentReturn, *children = NULL;
    *count = 0;
    XQueryTree(d, parent ? parent : DefaultRootWindow(d), &root, &parentReturn, &children, count);
    return children;
}

/* The window's title, _NET_WM_NAME else WM_NAME, to be freed with XFree; NULL when it has none. */
static char *Title(Display *d, Window w)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *name = NULL;
    XGetWindowProperty(d, w, XInternAtom(d, "_NET_WM_NAME", False), 0, 1024, False,
                       XInternAtom(d, "UTF8_STRING", False), &type, &format, &count, &after, &name);
    if (name && count > 0)
        return (char *)name;
    XFree(name);
    char *fetched = NULL;
    XFetchName(d, w, &fetched);
    return fetched;
}

static int CopyOut(char *text, char *buffer, int maxCount)
{
    int length = text ? strlen(text) : 0;
    if (length >= maxCount)
        length = maxCount - 1;
    if (length >= 0)
    {
        memcpy(buffer, text ? text : "", length);
        buffer[length] = 0;
    }
    XFree(text);
    return length;
}

int EnumWindows(WNDENUMPROC enumProc, void *lParam)
{
    unsigned int count;
    Window *children = Children(Enter(), 0, &count);
    Leave();
    /* XQueryTree lists bottom to top; Windows enumerates from the top. */
    while (count > 0 && enumProc(children[count - 1], lParam))
        count--;
    XFree(children);
    return 1;
}

int IsWindow(Window w)
{
    XWindowAttributes attributes;
    int exists = XGetWindowAttributes(Enter(), w, &attributes);
    Leave();
    return exists;
}

int IsWindowVisible(Window w)
{
    XWindowAttributes attributes;
    int viewable = XGetWindowAttributes(Enter(), w, &attributes) && attributes.map_state == IsViewable;
    Leave();
    return viewable;
}

int GetWindowTextLength(Window w)
{
    char *title = Title(Enter(), w);
    int length = title ? strlen(title) : 0;
    XFree(title);
    Leave();
    return length;
}

int GetWindowText(Window w, char *text, int maxCount)
{
    int length = CopyOut(Title(Enter(), w), text, maxCount);
    Leave();
    return length;
}

int GetClassName(Window w, char *className, int maxCount)
{
    XClassHint hint = { NULL, NULL };
    XGetClassHint(Enter(), w, &hint);
    int length = CopyOut(hint.res_class, className, maxCount);
    XFree(hint.res_name);
    Leave();
    return length;
}

Window FindWindowEx(Window parent, Window childAfter, const char *className, const char *windowName)
{
    unsigned int count, i = 0;
    Window found = 0, *children = Children(Enter(), parent, &count);
    if (childAfter)
        while (i < count && children[i++] != childAfter)
            ;
    for (; i < count && !found; i++)
    {
        XClassHint hint = { NULL, NULL };
        char *title = windowName ? Title(display, children[i]) : NULL;
        XGetClassHint(display, children[i], &hint);
        if ((!className || (hint.res_class && !strcmp(hint.res_class, className)))
            && (!windowName || (title && !strcmp(title, windowName))))
            found = children[i];
        XFree(hint.res_name);
        XFree(hint.res_class);
        XFree(title);
    }
    Leave();
    XFree(children);
    return found;
}

Window FindWindow(const char *className, const char *windowName)
{
    return FindWindowEx(0, 0, className, windowName);
}

int GetWindowRect(Window w, RECT *rect)
{
    XWindowAttributes attributes;
    Window child;
    int x = 0, y = 0;
    Display *d = Enter();
    int found = XGetWindowAttributes(d, w, &attributes)
                && XTranslateCoordinates(d, w, attributes.root, 0, 0, &x, &y, &child);
    Leave();
    rect->left = x;
    rect->top = y;
    rect->right = found ? x + attributes.width : x;
    rect->bottom = found ? y + attributes.height : y;
    return found;
}

/* Fails, as on Windows, for a handle that is no shown window, such as the 0 of a process without one. */
int SetForegroundWindow(Window w)
{
    if (!IsWindowVisible(w))
        return 0;
    Display *d = Enter();
    XRaiseWindow(d, w);
    XSetInputFocus(d, w, RevertToParent, CurrentTime);
    Leave();
    return 1;
}

/* WM_CLOSE asks the window to close as a window manager does; WM_GETICON and the rest answer 0. */
void *SendMessage(Window w, int msg, void *wParam, void *lParam)
{
    if (msg == 0x0010)
    {
        Display *d = Enter();
        XEvent event = { 0 };
        event.xclient.type = ClientMessage;
        event.xclient.window = w;
        event.xclient.message_type = XInternAtom(d, "WM_PROTOCOLS", False);
        event.xclient.format = 32;
        event.xclient.data.l[0] = XInternAtom(d, "WM_DELETE_WINDOW", False);
        event.xclient.data.l[1] = CurrentTime;
        XSendEvent(d, w, False, NoEventMask, &event);
        Leave();
    }
    return NULL;
}

/* No icons here: the icon box stays empty. */
unsigned int GetClassLong(Window w, int index) { return 0; }
void *GetClassLongPtr(Window w, int index) { return NULL; }
void *LoadIcon(void *instance, void *iconName) { return NULL; }

Window WindowFromPoint(POINT point)
{
    Display *d = Enter();
    Window root = DefaultRootWindow(d), w = root, child = 0;
    int x, y;
    while (XTranslateCoordinates(d, root, w, point.x, point.y, &x, &y, &child) && child)
        w = child;
    Leave();
    return w;
}

/* Copies the window's pixels into the bitmap behind hdc, which under Mono is libgdiplus' GpGraphics. */
int PrintWindow(Window w, void *hdc, unsigned int flags)
{
    void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY);
    int (*createBitmap)(int, int, int, int, void *, void **) = dlsym(gdiplus, "GdipCreateBitmapFromScan0");
    int (*drawImage)(void *, void *, int, int) = dlsym(gdiplus, "GdipDrawImageI");
    int (*disposeImage)(void *) = dlsym(gdiplus, "GdipDisposeImage");
    int (*releaseDC)(void *, void *) = dlsym(gdiplus, "GdipReleaseDC");
    int (*getDC)(void *, void **) = dlsym(gdiplus, "GdipGetDC");
    XWindowAttributes attributes;
    XImage *image = NULL;
    Display *d = Enter();
    if (XGetWindowAttributes(d, w, &attributes))
        image = XGetImage(d, w, 0, 0, attributes.width, attributes.height, AllPlanes, ZPixmap);
    Leave();
    if (!image)
        return 0;
    unsigned int *pixels = malloc(4 * image->width * image->height);
    for (int y = 0; y < image->height; y++)
        for (int x = 0; x < image->width; x++)
            pixels[y * image->width + x] = 0xFF000000 | XGetPixel(image, x, y);
    void *bitmap = NULL;
    createBitmap(image->width, image->height, 4 * image->width, 0x26200A /* 32bppARGB */, pixels, &bitmap);
    /* The graphics is busy while its hdc is out: release it to draw, then take it again. */
    releaseDC(hdc, hdc);
    int status = drawImage(hdc, bitmap, 0, 0);
    getDC(hdc, &hdc);
    disposeImage(bitmap);
    free(pixels);
    XDestroyImage(image);
    return status == 0;
}

/* While a mouse button is down Mono holds the X pointer grab, so the capture goes to Mono:
   Control.FromHandle(w).Capture = true, through Mono's embedding API. X grabs only a shown window,
   so the control is shown first. */
Window SetCapture(Window w)
{
    void *(*imageLoaded)(const char *) = dlsym(RTLD_DEFAULT, "mono_image_loaded");
    void *(*classFromName)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*methodFromName)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    void *(*invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    void *control = classFromName(imageLoaded("System.Windows.Forms"), "System.Windows.Forms", "Control");
    void *arguments[1] = { &w };
    void *target = invoke(methodFromName(control, "FromHandle", 1), NULL, arguments, NULL);
    int on = 1;
    arguments[0] = &on;
    if (target)
    {
        invoke(methodFromName(control, "set_Visible", 1), target, arguments, NULL);
        invoke(methodFromName(control, "set_Capture", 1), target, arguments, NULL);
    }
    return 0;
}
