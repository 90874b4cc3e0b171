/*
 * Stand-in for the Win32 functions that Dorlefen calls through DllImport (user32.dll,
 * kernel32.dll, dwmapi.dll), for Mono on X11. Built by gcc into libuser32.so, libkernel32.so and
 * libdwmapi.so, which Mono loads for those DLL names. Only the functions the program calls:
 * cursor and wheel go through XTest, the low-level keyboard hook through the RECORD extension
 * (its procedure runs on the hook's own thread), CreateFile opens a plain file (so
 * "<exe>:Zone.Identifier" is a file beside the exe); the window functions have no work to do here
 * and report success.
 */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/record.h>
#include <dlfcn.h>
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

/*
 * Under Mono a file handle is an entry in Mono's own table, which a plain open() does not make,
 * so the file is opened through Mono's own System.IO.MonoIO.Open (the embedding API). The
 * CreateFile dispositions have the values of FileMode, and the share flags those of FileShare.
 */
intptr_t CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *sec,
                    uint32_t disposition, uint32_t flags, void *tmpl)
{
    (void)sec; (void)flags; (void)tmpl;
    void *(*corlib)(void) = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    void *(*find_class)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*describe)(const char *, int) = dlsym(RTLD_DEFAULT, "mono_method_desc_new");
    void *(*find_method)(void *, void *) = dlsym(RTLD_DEFAULT, "mono_method_desc_search_in_class");
    void *(*invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    void *(*unbox)(void *) = dlsym(RTLD_DEFAULT, "mono_object_unbox");
    if (!corlib || !find_class || !describe || !find_method || !invoke || !unbox) return -1;
    void *open = find_method(describe(":Open(char*,FileMode,FileAccess,FileShare,FileOptions,MonoIOError&)", 0),
                             find_class(corlib(), "System.IO", "MonoIO"));
    int mode = disposition, file_access = (access & 0x80000000 ? 1 : 0) | (access & 0x40000000 ? 2 : 0);
    int file_share = share, options = 0, error = 0;
    /* A pointer argument goes in as itself, the others by their address. */
    void *args[] = { (void *)name, &mode, &file_access, &file_share, &options, &error };
    void *exception = NULL;
    void *handle = open ? invoke(open, NULL, args, &exception) : NULL;
    return handle && !exception ? *(intptr_t *)unbox(handle) : -1;
}

/* ---- dwmapi ---- */

int DwmSetWindowAttribute(void *hwnd, uint32_t attr, const void *value, uint32_t size)
{
    (void)hwnd; (void)attr; (void)value; (void)size;
    return 0;
}
