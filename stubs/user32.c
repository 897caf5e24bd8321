/* Stand-in for Windows' user32.dll: the four functions that CalveTo calls, over the
   X display that DISPLAY names. A top-level X window is a window; its handle is the
   X window id. Mono loads this as libuser32.so from beside CalveTo.exe. */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

typedef int (*EnumProc)(void *h, void *l);

/* A window that is gone by the time it is asked about is an invalid handle, not a fatal error. */
static int ignore(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

static Display *display(void) {
    static Display *d;
    if (!d && (d = XOpenDisplay(NULL))) XSetErrorHandler(ignore);
    return d;
}

int EnumWindows(EnumProc cb, void *l) {
    Display *d = display();
    Window root, parent, *kids = NULL;
    unsigned int n = 0, i;
    if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &kids, &n)) return 0;
    for (i = 0; i < n && cb((void *)(uintptr_t)kids[i], l); i++) {}
    if (kids) XFree(kids);
    return i == n;
}

uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid) {
    Display *d = display();
    Atom type; int format; unsigned long count, after; unsigned char *data = NULL;
    *pid = 0;
    if (d && XGetWindowProperty(d, (Window)(uintptr_t)h, XInternAtom(d, "_NET_WM_PID", False), 0, 1,
            False, XA_CARDINAL, &type, &format, &count, &after, &data) == Success && data) {
        if (count == 1) *pid = (uint32_t)*(unsigned long *)data;
        XFree(data);
    }
    return *pid;
}

int IsWindowVisible(void *h) {
    Display *d = display();
    XWindowAttributes a;
    return d && XGetWindowAttributes(d, (Window)(uintptr_t)h, &a) && a.map_state == IsViewable;
}

/* WM_NAME as the STRING type holds Latin-1, whose characters are the first 256 of UTF-16. */
int GetWindowTextW(void *h, uint16_t *s, int n) {
    Display *d = display();
    char *name = NULL;
    int len = 0;
    if (n <= 0) return 0;
    if (d && XFetchName(d, (Window)(uintptr_t)h, &name) && name) {
        while (name[len] && len < n - 1) { s[len] = (unsigned char)name[len]; len++; }
        XFree(name);
    }
    s[len] = 0;
    return len;
}
