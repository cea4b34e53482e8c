/* Stand-in for Windows user32.dll, used so unMuteDota's user32 DllImports (talk key,
   foreground window, badge placement) work under Mono on Linux by asking the X server. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <stdint.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int (*old_handler)(Display *, XErrorEvent *);

static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

/* Locks, opens the display once and silences X errors until leave(); NULL when no display. */
static Display *enter(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (dpy) old_handler = XSetErrorHandler(ignore_error);
    return dpy;
}

static void leave(void)
{
    if (dpy) { XSync(dpy, False); XSetErrorHandler(old_handler); }
    pthread_mutex_unlock(&lock);
}

short GetAsyncKeyState(int vk)
{
    KeySym sym = NoSymbol;
    if (vk >= 0x41 && vk <= 0x5A) sym = XK_a + (vk - 0x41);
    else if (vk >= 0x30 && vk <= 0x39) sym = XK_0 + (vk - 0x30);
    else if (vk == 0x20) sym = XK_space;
    short state = 0;
    Display *d = enter();
    if (d && sym != NoSymbol) {
        KeyCode code = XKeysymToKeycode(d, sym);
        char keys[32];
        XQueryKeymap(d, keys);
        if (code && (keys[code / 8] & (1 << (code % 8)))) state = (short)0x8000;
    }
    leave();
    return state;
}

void *GetForegroundWindow(void)
{
    Window focus = 0;
    int revert;
    Display *d = enter();
    if (d) XGetInputFocus(d, &focus, &revert);
    leave();
    if (focus == None || focus == PointerRoot) focus = 0;
    return (void *)(uintptr_t)focus;
}

/* Reads _NET_WM_PID from the window or, failing that, from its ancestors. */
unsigned int GetWindowThreadProcessId(void *hwnd, unsigned int *pid)
{
    unsigned int found = 0;
    Window w = (Window)(uintptr_t)hwnd;
    Display *d = enter();
    if (d && w) {
        Atom pid_atom = XInternAtom(d, "_NET_WM_PID", False);
        while (w && !found) {
            Atom type; int format; unsigned long count, after; unsigned char *data = NULL;
            if (XGetWindowProperty(d, w, pid_atom, 0, 1, False, XA_CARDINAL, &type, &format,
                                   &count, &after, &data) == Success && data && count == 1)
                found = (unsigned int)*(unsigned long *)data;
            if (data) XFree(data);
            Window root, parent, *children = NULL; unsigned int n;
            if (!found) {
                if (!XQueryTree(d, w, &root, &parent, &children, &n)) parent = 0;
                if (children) XFree(children);
                w = parent == root ? 0 : parent;
            }
        }
    }
    leave();
    if (pid) *pid = found;
    return found ? 1 : 0;
}

int IsIconic(void *hwnd) { (void)hwnd; return 0; }

int GetClientRect(void *hwnd, RECT *rect)
{
    Window root; int x, y; unsigned int w = 0, h = 0, border, depth; int ok = 0;
    Display *d = enter();
    if (d && hwnd) ok = XGetGeometry(d, (Window)(uintptr_t)hwnd, &root, &x, &y, &w, &h, &border, &depth) != 0;
    leave();
    if (ok && rect) { rect->left = rect->top = 0; rect->right = (int)w; rect->bottom = (int)h; }
    return ok;
}

int ClientToScreen(void *hwnd, POINT *point)
{
    int ok = 0, x = 0, y = 0; Window child;
    Display *d = enter();
    if (d && hwnd && point)
        ok = XTranslateCoordinates(d, (Window)(uintptr_t)hwnd, DefaultRootWindow(d),
                                   point->x, point->y, &x, &y, &child) != 0;
    leave();
    if (ok) { point->x = x; point->y = y; }
    return ok;
}

int SetWindowPos(void *hwnd, void *after, int x, int y, int w, int h, unsigned int flags)
{
    (void)hwnd; (void)after; (void)x; (void)y; (void)w; (void)h; (void)flags;
    return 1;
}
