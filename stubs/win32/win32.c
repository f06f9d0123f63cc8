/*
 * Stand-in for the Win32 calls that the two programs import, which Mono has no Windows for.
 * Built twice (see the Makefile): with -DUSER32 into libuser32.so, found by Mono through
 * LD_LIBRARY_PATH, and without it into libkernel32.so, which serves SetThreadExecutionState only
 * through LD_PRELOAD, since Mono maps kernel32.dll to the process itself.
 * The calls that ask the system to act print one line on stderr; the queries print nothing.
 */
#include <stdio.h>
#include <stdint.h>
#include <time.h>

#ifdef USER32
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;
typedef struct { uint32_t cbSize; void *hwnd; uint32_t dwFlags, uCount, dwTimeout; } FLASHWINFO;

/* Milliseconds since boot, the clock of Mono's Environment.TickCount. */
static uint32_t ticks(void)
{
    struct timespec t;
    clock_gettime(CLOCK_BOOTTIME, &t);
    return (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

/* The time of the last input is now less the X server's idle time. */
int GetLastInputInfo(LASTINPUTINFO *p)
{
    static Display *d;
    static XScreenSaverInfo *info;
    int event, error;
    if (!d && !(d = XOpenDisplay(NULL))) return 0;
    if (!info && (!XScreenSaverQueryExtension(d, &event, &error) || !(info = XScreenSaverAllocInfo()))) return 0;
    if (!XScreenSaverQueryInfo(d, DefaultRootWindow(d), info)) return 0;
    p->dwTime = ticks() - (uint32_t)info->idle;
    return 1;
}

/* What ShowWindow last made of each window: 0 restored, 1 maximized, 2 minimized. */
#define WINDOWS 64
static void *shown[WINDOWS];
static int state[WINDOWS];

static int slot(void *h)
{
    for (int i = 0; i < WINDOWS; i++) if (shown[i] == h) return i;
    for (int i = 0; i < WINDOWS; i++) if (!shown[i]) { shown[i] = h; return i; }
    return 0;
}

int ShowWindow(void *h, int cmd)
{
    fprintf(stderr, "ShowWindow(%p, %d)\n", h, cmd);
    int i = slot(h);
    state[i] = cmd == 3 ? 1 : cmd == 6 ? 2 : 0; /* SW_MAXIMIZE, SW_MINIMIZE, anything else restores */
    return 1;
}

int IsZoomed(void *h) { int i = slot(h); return state[i] == 1; }
int IsIconic(void *h) { int i = slot(h); return state[i] == 2; }

void *SendMessage(void *h, int msg, void *w, void *l)
{
    fprintf(stderr, "SendMessage(%p, 0x%x, %p, %p)\n", h, msg, w, l);
    return 0;
}

int FlashWindowEx(FLASHWINFO *f)
{
    fprintf(stderr, "FlashWindowEx(%p, 0x%x, %u, %u)\n", f->hwnd, f->dwFlags, f->uCount, f->dwTimeout);
    return 0;
}

int ReleaseCapture(void) { return 1; }
int SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, uint32_t flags) { return 1; }
uint32_t GetDpiForWindow(void *h) { return 96; }
uint32_t GetDpiForSystem(void) { return 96; }
void *GetForegroundWindow(void) { return 0; }

/* Windows' usual SM_CYFRAME and SM_CXPADDEDBORDER at 96 dpi, scaled to the one asked for. */
int GetSystemMetricsForDpi(int index, uint32_t dpi)
{
    return (index == 33 || index == 92 ? 4 : 0) * (int)dpi / 96;
}
#else
static uint32_t execution = 0x80000000; /* ES_CONTINUOUS */

uint32_t SetThreadExecutionState(uint32_t flags)
{
    fprintf(stderr, "SetThreadExecutionState(0x%x)\n", flags);
    uint32_t previous = execution;
    execution = flags;
    return previous;
}
#endif
