/*
 * Stand-in for the Win32 functions that Dorlefen calls through DllImport (user32.dll,
 * kernel32.dll, dwmapi.dll), for Mono on X11. Built by gcc into libuser32.so, libkernel32.so and
 * libdwmapi.so, which Mono loads for those DLL names. Only the functions the program calls:
 * cursor and wheel go through XTest, the low-level keyboard hook through the RECORD extension
 * (its procedure runs on the hook's own thread), CreateFile opens a plain file and returns its
 * descriptor, which is what a file handle is under Mono; the window functions have no work to do
 * here and report success.
 */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/record.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *input_dpy;

static Display *input_display(void)
{
    if (!input_dpy) input_dpy = XOpenDisplay(NULL);
    return input_dpy;
}

/* ---- user32: cursor and wheel ---- */

int SetCursorPos(int x, int y)
{
    pthread_mutex_lock(&lock);
    Display *d = input_display();
    if (d) { XTestFakeMotionEvent(d, -1, x, y, 0); XFlush(d); }
    pthread_mutex_unlock(&lock);
    return d != NULL;
}

#define MOUSEEVENTF_WHEEL 0x0800

void mouse_event(uint32_t flags, int dx, int dy, uint32_t data, uintptr_t extra)
{
    (void)dx; (void)dy; (void)extra;
    if (!(flags & MOUSEEVENTF_WHEEL)) return;
    int delta = (int32_t)data, button = delta > 0 ? 4 : 5; /* X buttons 4 and 5: wheel up, down */
    pthread_mutex_lock(&lock);
    Display *d = input_display();
    if (d)
    {
        for (int n = abs(delta) / 120; n > 0; n--)
        {
            XTestFakeButtonEvent(d, button, True, 0);
            XTestFakeButtonEvent(d, button, False, 0);
        }
        XFlush(d);
    }
    pthread_mutex_unlock(&lock);
}

/* ---- user32: windows and threads ---- */

void *GetForegroundWindow(void) { return NULL; }
uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid) { (void)h; if (pid) *pid = getpid(); return 0; }
int AttachThreadInput(uint32_t a, uint32_t b, int attach) { (void)a; (void)b; (void)attach; return 1; }
int SetForegroundWindow(void *h) { (void)h; return 1; }
int BringWindowToTop(void *h) { (void)h; return 1; }

/* ---- user32: low-level keyboard hook ---- */

typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);

#define WH_KEYBOARD_LL 13
#define WM_KEYDOWN 0x0100
#define WM_KEYUP 0x0101

static HOOKPROC hook_proc;
static Display *ctrl_dpy, *data_dpy;
static XRecordContext record_ctx;
static pthread_t record_thread;
static unsigned char vk_of[256];   /* X keycode -> virtual-key code */
static volatile unsigned char down[256]; /* virtual-key code -> pressed, as the hook sees it */

static unsigned char vk_of_keysym(KeySym k)
{
    if (k >= XK_a && k <= XK_z) return 'A' + (k - XK_a);
    if (k >= XK_A && k <= XK_Z) return 'A' + (k - XK_A);
    if (k >= XK_0 && k <= XK_9) return '0' + (k - XK_0);
    switch (k)
    {
    case XK_Print: return 0x2C;
    case XK_Escape: return 0x1B;
    case XK_Return: return 0x0D;
    case XK_space: return 0x20;
    case XK_Shift_L: return 0xA0;
    case XK_Shift_R: return 0xA1;
    case XK_Control_L: return 0xA2;
    case XK_Control_R: return 0xA3;
    case XK_Alt_L: return 0xA4;
    case XK_Alt_R: return 0xA5;
    }
    return 0;
}

static void on_record(XPointer closure, XRecordInterceptData *d)
{
    (void)closure;
    if (d->category == XRecordFromServer && d->data)
    {
        int type = d->data[0] & 0x7f;
        unsigned char vk = vk_of[d->data[1]];
        if ((type == KeyPress || type == KeyRelease) && vk)
        {
            down[vk] = type == KeyPress;
            KBDLLHOOKSTRUCT k = { vk, d->data[1], type == KeyRelease ? 0x80 : 0, (uint32_t)d->server_time, 0 };
            if (hook_proc) hook_proc(0, type == KeyPress ? WM_KEYDOWN : WM_KEYUP, (intptr_t)&k);
        }
    }
    XRecordFreeData(d);
}

static void *record_loop(void *arg)
{
    (void)arg;
    XRecordEnableContext(data_dpy, record_ctx, on_record, NULL);
    return NULL;
}

void *SetWindowsHookEx(int id, HOOKPROC proc, void *module, uint32_t thread)
{
    (void)module; (void)thread;
    int major, minor;
    if (id != WH_KEYBOARD_LL || hook_proc) return NULL;
    ctrl_dpy = XOpenDisplay(NULL);
    data_dpy = XOpenDisplay(NULL);
    if (!ctrl_dpy || !data_dpy || !XRecordQueryVersion(ctrl_dpy, &major, &minor)) goto fail;
    for (int kc = 8; kc < 256; kc++) vk_of[kc] = vk_of_keysym(XkbKeycodeToKeysym(ctrl_dpy, kc, 0, 0));
    XRecordClientSpec all = XRecordAllClients;
    XRecordRange *range = XRecordAllocRange();
    range->device_events.first = KeyPress;
    range->device_events.last = KeyRelease;
    record_ctx = XRecordCreateContext(ctrl_dpy, 0, &all, 1, &range, 1);
    XFree(range);
    if (!record_ctx) goto fail;
    XSync(ctrl_dpy, False);
    hook_proc = proc;
    if (pthread_create(&record_thread, NULL, record_loop, NULL) == 0) return (void *)(intptr_t)record_ctx;
    hook_proc = NULL;
fail:
    if (ctrl_dpy) XCloseDisplay(ctrl_dpy);
    if (data_dpy) XCloseDisplay(data_dpy);
    ctrl_dpy = data_dpy = NULL;
    return NULL;
}

intptr_t CallNextHookEx(void *hook, int code, uintptr_t wParam, intptr_t lParam)
{
    (void)hook; (void)code; (void)wParam; (void)lParam;
    return 0;
}

int UnhookWindowsHookEx(void *hook)
{
    if (!hook_proc || hook != (void *)(intptr_t)record_ctx) return 0;
    XRecordDisableContext(ctrl_dpy, record_ctx);
    XFlush(ctrl_dpy);
    pthread_join(record_thread, NULL);
    hook_proc = NULL;
    XRecordFreeContext(ctrl_dpy, record_ctx);
    XCloseDisplay(ctrl_dpy);
    XCloseDisplay(data_dpy);
    ctrl_dpy = data_dpy = NULL;
    return 1;
}

/* Pressed as the keyboard hook last saw it; the generic Shift, Ctrl and Alt codes take either side. */
short GetAsyncKeyState(int vk)
{
    int on = vk >= 0 && vk < 256 && down[vk];
    if (vk >= 0x10 && vk <= 0x12) on = down[0xA0 + 2 * (vk - 0x10)] || down[0xA1 + 2 * (vk - 0x10)];
    return on ? (short)0x8000 : 0;
}

/* ---- kernel32 ---- */

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

void *GetModuleHandle(const void *name) { (void)name; return (void *)1; }

/* UTF-16 name, as Mono passes CharSet.Unicode strings; returns the descriptor, or -1. */
intptr_t CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *sec,
                    uint32_t disposition, uint32_t flags, void *tmpl)
{
    (void)access; (void)share; (void)sec; (void)disposition; (void)flags; (void)tmpl;
    char path[4096];
    size_t n = 0;
    for (; *name && n + 4 < sizeof path; name++)
    {
        uint32_t c = *name;
        if (c >= 0xD800 && c < 0xDC00 && name[1] >= 0xDC00 && name[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++name - 0xDC00);
        if (c < 0x80) path[n++] = (char)c;
        else if (c < 0x800) { path[n++] = 0xC0 | (c >> 6); path[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { path[n++] = 0xE0 | (c >> 12); path[n++] = 0x80 | ((c >> 6) & 0x3F); path[n++] = 0x80 | (c & 0x3F); }
        else { path[n++] = 0xF0 | (c >> 18); path[n++] = 0x80 | ((c >> 12) & 0x3F); path[n++] = 0x80 | ((c >> 6) & 0x3F); path[n++] = 0x80 | (c & 0x3F); }
    }
    path[n] = 0;
    return open(path, O_RDONLY);
}

/* ---- dwmapi ---- */

int DwmSetWindowAttribute(void *hwnd, uint32_t attr, const void *value, uint32_t size)
{
    (void)hwnd; (void)attr; (void)value; (void)size;
    return 0;
}
