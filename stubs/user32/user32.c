/*
 * Stand-in for Windows' user32.dll, built as libuser32.so beside the launcher so that Mono's
 * DllImport("user32.dll") finds it. GetLastInputInfo reports the X server's input idle time
 * (XScreenSaverQueryInfo) as the tick of the last input, on the clock of Mono's
 * Environment.TickCount (CLOCK_MONOTONIC in milliseconds). It fails when no display can be opened.
 * The display connection is kept open, because Xvfb counts a new connection as input.
 */
#include <stdint.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

int GetLastInputInfo(LASTINPUTINFO *info)
{
    struct timespec now;
    XScreenSaverInfo *saver;
    static Display *display;
    int ok = 0;
    if (!display) display = XOpenDisplay(NULL);
    if (!display) return 0;
    saver = XScreenSaverAllocInfo();
    if (saver && XScreenSaverQueryInfo(display, DefaultRootWindow(display), saver) && clock_gettime(CLOCK_MONOTONIC, &now) == 0)
    {
        info->dwTime = (uint32_t)((uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000 - saver->idle);
        ok = 1;
    }
    if (saver) XFree(saver);
    return ok;
}
