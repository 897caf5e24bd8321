/* Stand-in for the DarkEden game client (darkeden.exe): prints the command line it was
   started with, shows a window named DarkEden for a few seconds, then exits as if the
   player had closed the game. It connects to no server. */
#include <stdio.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

int main(int argc, char **argv) {
    Display *d;
    Window w;
    long pid = getpid();
    for (int i = 0; i < argc; i++) printf(i ? " %s" : "%s", argv[i]);
    printf("\n");
    fflush(stdout);
    if (!(d = XOpenDisplay(NULL))) { fprintf(stderr, "darkeden: no display\n"); return 1; }
    w = XCreateSimpleWindow(d, DefaultRootWindow(d), 0, 0, 640, 480, 0, 0, 0);
    XStoreName(d, w, "DarkEden");
    XChangeProperty(d, w, XInternAtom(d, "_NET_WM_PID", False), XA_CARDINAL, 32,
                    PropModeReplace, (unsigned char *)&pid, 1);
    XMapWindow(d, w);
    XSync(d, False);
    printf("window %lu\n", w);
    fflush(stdout);
    sleep(5);
    XCloseDisplay(d);
    return 0;
}
