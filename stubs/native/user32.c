/*
 * Stand-in for the two user32.dll calls the plug-in's screen capture makes (GetForegroundWindow, GetWindowRect),
 * for Mono on Linux, which has no user32: built with gcc against Xlib as libuser32.so, where mono finds it for a
 * DllImport of "user32.dll". The foreground window is the one holding the X input focus (the root window where
 * none does); its rectangle is given on the root window.
 */
#include <stdint.h>
#include <X11/Xlib.h>

typedef struct { int32_t left, top, right, bottom; } RECT;

static int ignore_errors(Display *display, XErrorEvent *error) { (void)display; (void)error; return 0; }

static Display *open_display(void)
{
    static Display *display;
    if (!display && (display = XOpenDisplay(NULL)))
        XSetErrorHandler(ignore_errors);
    return display;
}

void *GetForegroundWindow(void)
{
    Display *display = open_display();
    Window window;
    int revert;
    if (!display)
        return 0;
    XGetInputFocus(display, &window, &revert);
    if (window == None || window == PointerRoot)
        window = DefaultRootWindow(display);
    return (void *)(uintptr_t)window;
}

int GetWindowRect(void *handle, RECT *rect)
{
    Display *display = open_display();
    Window window = (Window)(uintptr_t)handle, child;
    XWindowAttributes attributes;
    int x, y;
    if (!display || !XGetWindowAttributes(display, window, &attributes)
        || !XTranslateCoordinates(display, window, DefaultRootWindow(display), 0, 0, &x, &y, &child))
        return 0;
    rect->left = x;
    rect->top = y;
    rect->right = x + attributes.width;
    rect->bottom = y + attributes.height;
    return 1;
}
