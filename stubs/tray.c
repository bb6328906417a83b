/* Stand-in for the Windows shell's tray: a top-level window of class Shell_TrayWnd holding a child of
   class TrayNotifyWnd, black, with a row of coloured 16x16 squares for icons (how many: the argument,
   3 by default), at the bottom right of the screen, until it is closed. Both windows keep backing
   store, so that their pixels can be read while the bar covers them. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <stdlib.h>

int main(int argc, char **argv)
{
    static const unsigned long colours[] = { 0xE04040, 0x40C040, 0x4060E0, 0xE0C020, 0xC040C0, 0x40C0C0 };
    int icons = argc > 1 ? atoi(argv[1]) : 3, width = 20 + 24 * icons, height = 30;
    Display *d = XOpenDisplay(NULL);
    if (!d)
        return 1;
    int screen = DefaultScreen(d);
    XSetWindowAttributes attributes = { .background_pixel = BlackPixel(d, screen), .backing_store = Always };
    Window tray = XCreateWindow(d, RootWindow(d, screen), DisplayWidth(d, screen) - width,
                                DisplayHeight(d, screen) - height, width, height, 0, CopyFromParent,
                                InputOutput, CopyFromParent, CWBackPixel | CWBackingStore, &attributes);
    Window notify = XCreateWindow(d, tray, 0, 0, width, height, 0, CopyFromParent, InputOutput,
                                  CopyFromParent, CWBackPixel | CWBackingStore, &attributes);
    XClassHint trayClass = { "tray", "Shell_TrayWnd" }, notifyClass = { "tray", "TrayNotifyWnd" };
    XSetClassHint(d, tray, &trayClass);
    XSetClassHint(d, notify, &notifyClass);
    XStoreName(d, tray, "Tray");
    Atom deleteWindow = XInternAtom(d, "WM_DELETE_WINDOW", False);
    XSetWMProtocols(d, tray, &deleteWindow, 1);
    XSelectInput(d, notify, ExposureMask);
    XMapWindow(d, notify);
    XMapWindow(d, tray);
    GC gc = XCreateGC(d, notify, 0, NULL);
    for (;;)
    {
        XEvent event;
        XNextEvent(d, &event);
        if (event.type == ClientMessage && (Atom)event.xclient.data.l[0] == deleteWindow)
            break;
        for (int i = 0; event.type == Expose && i < icons; i++)
        {
            XSetForeground(d, gc, colours[i % 6]);
            XFillRectangle(d, notify, gc, 12 + 24 * i, 7, 16, 16);
        }
    }
    XCloseDisplay(d);
    return 0;
}
