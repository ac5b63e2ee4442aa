/*
 * winapi.c - a stand-in for the Windows input and screen calls (user32.dll and
 * kernel32.dll) that PhoneKvm uses, for running it under Mono on Linux.
 * App.config maps both DLLs to libphonekvm-winapi.so, built from this file.
 *
 * It keeps a virtual 1920x1080 screen at 0,0, a cursor, a key state table and
 * the low-level mouse and keyboard hooks. Input arrives as text lines, through
 * phonekvm_input() or through the FIFO named by PHONEKVM_INPUT:
 *
 *   move DX DY | down B | up B | wheel DELTA | keydown VK | keyup VK
 *
 * with B one of left, right, middle and VK hex (0x..) or decimal. As on
 * Windows, each event goes to the newest hook of its kind first and changes
 * the cursor or key state only when the hook passes it on (returns 0).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* The structures as NativeMethods.cs lays them out on a 64-bit system. */
typedef intptr_t (*HookProc)(int code, intptr_t wparam, intptr_t lparam);
typedef struct { int32_t x, y; } Point;
typedef struct { Point pt; uint32_t mouseData, flags, time; uintptr_t extra; } MouseHook;
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extra; } KeyHook;
typedef struct { int32_t dx, dy; uint32_t mouseData, flags, time; uintptr_t extra; } MouseInput;
typedef struct { uint32_t type; MouseInput mi; } Input;   /* mi is the union's largest member */
_Static_assert(sizeof(MouseHook) == 32 && sizeof(KeyHook) == 24 && sizeof(Input) == 40,
               "Win32 x64 layouts");

enum {
    SCREEN_W = 1920, SCREEN_H = 1080, MAX_HOOKS = 8,
    WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, HC_ACTION = 0,
    WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105,
    WM_MOUSEMOVE = 0x200, WM_MOUSEWHEEL = 0x20A,
    LLMHF_INJECTED = 0x01, LLKHF_ALTDOWN = 0x20, LLKHF_UP = 0x80,
    INPUT_MOUSE = 0, MOUSEEVENTF_MOVE = 0x1, MOUSEEVENTF_WHEEL = 0x800,
    VK_SHIFT = 0x10, VK_MENU = 0x12, VK_LSHIFT = 0xA0, VK_LMENU = 0xA4, VK_RMENU = 0xA5,
    HWND_BROADCAST = 0xFFFF, FAKE_MODULE = 0x400000,
    /* Windows error codes; Mono's SetLastError reads them from errno. */
    ERROR_INVALID_HANDLE = 6, ERROR_INVALID_PARAMETER = 87, ERROR_MOD_NOT_FOUND = 126,
    ERROR_INVALID_WINDOW_HANDLE = 1400, ERROR_INVALID_HOOK_HANDLE = 1404,
    ERROR_INVALID_HOOK_FILTER = 1426,
};

static const struct {
    const char *name;
    int down_msg, up_msg;
    uint32_t down_flag, up_flag;
    int vk;
} buttons[] = {
    { "left", 0x201, 0x202, 0x02, 0x04, 0x01 },
    { "right", 0x204, 0x205, 0x08, 0x10, 0x02 },
    { "middle", 0x207, 0x208, 0x20, 0x40, 0x04 },
};
enum { BUTTONS = sizeof buttons / sizeof buttons[0] };
#define SUPPORTED_FLAGS (MOUSEEVENTF_MOVE | 0x7E /* the button flags */ | MOUSEEVENTF_WHEEL)

/* All state is guarded by lock, which is never held while a hook runs. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Point cursor = { SCREEN_W / 2, SCREEN_H / 2 };
static unsigned char keys[256];   /* 1 while down; mouse buttons under their VK too */
static struct { intptr_t handle; int id; HookProc proc; } hooks[MAX_HOOKS];
static intptr_t last_handle = 0x1000;

static void start_fifo(void);

static uint32_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint32_t)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

static int clamp(int64_t v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : (int)v; }

/* A generic Shift, Ctrl or Alt counts as down when either side is. Caller holds lock. */
static int key_down(int vk)
{
    if (vk < 0 || vk > 255) return 0;
    if (keys[vk]) return 1;
    if (vk < VK_SHIFT || vk > VK_MENU) return 0;
    int left = VK_LSHIFT + 2 * (vk - VK_SHIFT);
    return keys[left] || keys[left + 1];
}

/* The slot of a live hook, or -1. Caller holds lock. */
static int slot_of(intptr_t handle)
{
    for (int i = 0; i < MAX_HOOKS; i++)
        if (hooks[i].proc && hooks[i].handle == handle) return i;
    return -1;
}

/* The newest hook of this kind older than `below`; the hook chain runs newest first. */
static HookProc find_hook(int id, intptr_t below)
{
    HookProc proc = NULL;
    intptr_t best = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HOOKS; i++)
        if (hooks[i].proc && hooks[i].id == id
            && hooks[i].handle > best && hooks[i].handle < below) {
            best = hooks[i].handle;
            proc = hooks[i].proc;
        }
    pthread_mutex_unlock(&lock);
    return proc;
}

/* Calls the hook chain without holding lock; true when the event is passed on. */
static int passed_on(int id, int msg, void *data)
{
    HookProc proc = find_hook(id, INTPTR_MAX);
    return !proc || proc(HC_ACTION, msg, (intptr_t)data) == 0;
}

/* One mouse event. A move's hook point is the raw proposed one, not clamped to the screen. */
static void mouse_event(int msg, int dx, int dy, int wheel, const MouseInput *injected)
{
    MouseHook data = { .time = now_ms() };
    pthread_mutex_lock(&lock);
    Point pt = cursor;
    pthread_mutex_unlock(&lock);
    if (msg == WM_MOUSEMOVE) {
        pt.x = clamp((int64_t)pt.x + dx, INT32_MIN, INT32_MAX);
        pt.y = clamp((int64_t)pt.y + dy, INT32_MIN, INT32_MAX);
    }
    data.pt = pt;
    if (msg == WM_MOUSEWHEEL) data.mouseData = ((uint32_t)wheel & 0xFFFF) << 16;
    if (injected) {
        data.flags = LLMHF_INJECTED;
        data.extra = injected->extra;
    }
    if (!passed_on(WH_MOUSE_LL, msg, &data)) return;
    pthread_mutex_lock(&lock);
    if (msg == WM_MOUSEMOVE) {
        cursor.x = clamp(pt.x, 0, SCREEN_W - 1);
        cursor.y = clamp(pt.y, 0, SCREEN_H - 1);
    }
    for (int i = 0; i < BUTTONS; i++) {
        if (msg == buttons[i].down_msg) keys[buttons[i].vk] = 1;
        if (msg == buttons[i].up_msg) keys[buttons[i].vk] = 0;
    }
    pthread_mutex_unlock(&lock);
}

/* One key event. Alt held, or Alt itself, makes it a WM_SYSKEY message, as on Windows. */
static void key_event(int vk, int down)
{
    KeyHook data = { .vkCode = (uint32_t)vk, .time = now_ms() };
    pthread_mutex_lock(&lock);
    int alt_held = key_down(VK_MENU);
    pthread_mutex_unlock(&lock);
    int is_alt = vk == VK_MENU || vk == VK_LMENU || vk == VK_RMENU;
    if (is_alt ? down : alt_held) data.flags |= LLKHF_ALTDOWN;
    if (!down) data.flags |= LLKHF_UP;
    int msg = alt_held || is_alt ? (down ? WM_SYSKEYDOWN : WM_SYSKEYUP)
                                 : (down ? WM_KEYDOWN : WM_KEYUP);
    if (!passed_on(WH_KEYBOARD_LL, msg, &data)) return;
    pthread_mutex_lock(&lock);
    keys[vk] = (unsigned char)down;
    pthread_mutex_unlock(&lock);
}

/* ------------------------------------------------------------------ user32 */

intptr_t SetWindowsHookEx(int id, HookProc proc, intptr_t module, uint32_t thread_id)
{
    (void)module;
    if (id != WH_MOUSE_LL && id != WH_KEYBOARD_LL) { errno = ERROR_INVALID_HOOK_FILTER; return 0; }
    if (!proc || thread_id != 0) { errno = ERROR_INVALID_PARAMETER; return 0; }   /* global only */
    static pthread_once_t fifo_once = PTHREAD_ONCE_INIT;
    pthread_once(&fifo_once, start_fifo);
    intptr_t handle = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HOOKS && !handle; i++)
        if (!hooks[i].proc) {
            handle = ++last_handle;
            hooks[i].handle = handle;
            hooks[i].id = id;
            hooks[i].proc = proc;
        }
    pthread_mutex_unlock(&lock);
    if (!handle) errno = ERROR_INVALID_PARAMETER;
    return handle;
}

int UnhookWindowsHookEx(intptr_t handle)
{
    pthread_mutex_lock(&lock);
    int i = slot_of(handle);
    if (i >= 0) hooks[i].proc = NULL;
    pthread_mutex_unlock(&lock);
    if (i < 0) errno = ERROR_INVALID_HOOK_HANDLE;
    return i >= 0;
}

/* Passes the event to the next older hook of the same kind; with none left, 0 (pass it on). */
intptr_t CallNextHookEx(intptr_t handle, int code, intptr_t wparam, intptr_t lparam)
{
    pthread_mutex_lock(&lock);
    int i = slot_of(handle), id = i >= 0 ? hooks[i].id : 0;
    pthread_mutex_unlock(&lock);
    HookProc next = id ? find_hook(id, handle) : NULL;
    return next ? next(code, wparam, lparam) : 0;
}

int GetCursorPos(Point *point)
{
    if (!point) return 0;
    pthread_mutex_lock(&lock);
    *point = cursor;
    pthread_mutex_unlock(&lock);
    return 1;
}

int SetCursorPos(int x, int y)
{
    pthread_mutex_lock(&lock);
    cursor.x = clamp(x, 0, SCREEN_W - 1);
    cursor.y = clamp(y, 0, SCREEN_H - 1);
    pthread_mutex_unlock(&lock);
    return 1;
}

int GetSystemMetrics(int index)
{
    switch (index) {
    case 0: case 78: return SCREEN_W;   /* SM_CXSCREEN, SM_CXVIRTUALSCREEN */
    case 1: case 79: return SCREEN_H;   /* SM_CYSCREEN, SM_CYVIRTUALSCREEN */
    default: return 0;                  /* SM_XVIRTUALSCREEN, SM_YVIRTUALSCREEN, unknown */
    }
}

int16_t GetAsyncKeyState(int vk)
{
    pthread_mutex_lock(&lock);
    int down = key_down(vk);
    pthread_mutex_unlock(&lock);
    return down ? INT16_MIN : 0;   /* 0x8000: the high bit */
}

/* Mouse input only. Like Windows it returns how many entries were inserted, whether or
 * not a hook then swallowed them; it stops at the first entry it cannot insert. */
uint32_t SendInput(uint32_t count, const Input *inputs, int size)
{
    uint32_t sent = 0;
    if (size != (int)sizeof(Input) || !inputs) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    for (; sent < count; sent++) {
        const MouseInput *mi = &inputs[sent].mi;
        if (inputs[sent].type != INPUT_MOUSE || (mi->flags & ~SUPPORTED_FLAGS)) {
            errno = ERROR_INVALID_PARAMETER;
            break;
        }
        if (mi->flags & MOUSEEVENTF_MOVE) mouse_event(WM_MOUSEMOVE, mi->dx, mi->dy, 0, mi);
        for (int i = 0; i < BUTTONS; i++) {
            if (mi->flags & buttons[i].down_flag) mouse_event(buttons[i].down_msg, 0, 0, 0, mi);
            if (mi->flags & buttons[i].up_flag) mouse_event(buttons[i].up_msg, 0, 0, 0, mi);
        }
        if (mi->flags & MOUSEEVENTF_WHEEL)
            mouse_event(WM_MOUSEWHEEL, 0, 0, (int32_t)mi->mouseData, mi);
    }
    return sent;
}

/* Found by Mono as SendMessageTimeoutW (CharSet.Unicode); lparam is a UTF-16 string.
 * No other window exists, so a broadcast reaches nobody and succeeds at once. */
intptr_t SendMessageTimeoutW(intptr_t hwnd, uint32_t msg, intptr_t wparam, const uint16_t *lparam,
                             uint32_t flags, uint32_t timeout, intptr_t *result)
{
    (void)msg, (void)wparam, (void)lparam, (void)flags, (void)timeout;
    if (result) *result = 0;
    if (hwnd == HWND_BROADCAST) return 1;
    errno = ERROR_INVALID_WINDOW_HANDLE;
    return 0;
}

/* ---------------------------------------------------------------- kernel32 */

/* Found by Mono as GetModuleHandleW. Only the program itself (NULL) is known. */
intptr_t GetModuleHandleW(const uint16_t *name)
{
    if (!name) return FAKE_MODULE;
    errno = ERROR_MOD_NOT_FOUND;
    return 0;
}

/* The launching shell's "console" is wherever stdout goes: a terminal, pipe, file or
 * socket. Closed, /dev/null or another device means there is none. */
int AttachConsole(int process_id)
{
    struct stat st;
    if (process_id == -1 && (isatty(1) || (fstat(1, &st) == 0 && !S_ISCHR(st.st_mode))))
        return 1;
    errno = ERROR_INVALID_HANDLE;
    return 0;
}

/* There are no console windows on Linux. */
intptr_t GetConsoleWindow(void) { return 0; }

/* ------------------------------------------------------------------- input */

static int parse_int(const char *s, long lo, long hi, int *out)
{
    char *end;
    int base = s[0] == '0' && (s[1] == 'x' || s[1] == 'X') ? 16 : 10;
    errno = 0;
    long v = strtol(s, &end, base);
    if (end == s || *end || errno || v < lo || v > hi) return -1;
    *out = (int)v;
    return 0;
}

/* Runs one input line; 0 when it was understood, -1 otherwise. */
int phonekvm_input(const char *line)
{
    const char *space = " \t\r\n";
    char buf[128], *save, *word[4];
    int n = 0, a, b;
    if (!line || strlen(line) >= sizeof buf) return -1;
    strcpy(buf, line);
    for (char *w = strtok_r(buf, space, &save); w && n < 4; w = strtok_r(NULL, space, &save))
        word[n++] = w;
    if (n == 3 && !strcmp(word[0], "move")
        && !parse_int(word[1], -100000, 100000, &a) && !parse_int(word[2], -100000, 100000, &b)) {
        mouse_event(WM_MOUSEMOVE, a, b, 0, NULL);
        return 0;
    }
    if (n != 2) return -1;
    int down = !strcmp(word[0], "down"), keydown = !strcmp(word[0], "keydown");
    if (down || !strcmp(word[0], "up")) {
        for (int i = 0; i < BUTTONS; i++)
            if (!strcmp(word[1], buttons[i].name)) {
                mouse_event(down ? buttons[i].down_msg : buttons[i].up_msg, 0, 0, 0, NULL);
                return 0;
            }
        return -1;
    }
    if (!strcmp(word[0], "wheel") && !parse_int(word[1], INT16_MIN, INT16_MAX, &a)) {
        mouse_event(WM_MOUSEWHEEL, 0, 0, a, NULL);
        return 0;
    }
    if ((keydown || !strcmp(word[0], "keyup")) && !parse_int(word[1], 1, 254, &a)) {
        key_event(a, keydown);
        return 0;
    }
    return -1;
}

/*
 * A thread that ran a managed hook is attached to Mono, and Mono waits for it
 * when the program ends; the FIFO reader leaves Mono after each line so it
 * never keeps the program alive.
 */
static void leave_mono(void)
{
    void *(*root)(void) = (void *(*)(void))dlsym(RTLD_DEFAULT, "mono_get_root_domain");
    void *(*attach)(void *) = (void *(*)(void *))dlsym(RTLD_DEFAULT, "mono_thread_attach");
    void (*detach)(void *) = (void (*)(void *))dlsym(RTLD_DEFAULT, "mono_thread_detach");
    if (root && attach && detach) detach(attach(root()));
}

/* Feeds every line of the FIFO to phonekvm_input, reopening it after each writer. */
static void *fifo_thread(void *arg)
{
    const char *path = arg;
    char *line = NULL;
    size_t cap = 0;
    struct stat st;
    for (;;) {
        int made = stat(path, &st) == 0;
        if (made && !S_ISFIFO(st.st_mode)) {
            fprintf(stderr, "phonekvm-winapi: %s is not a FIFO; no input read\n", path);
            return NULL;
        }
        FILE *f = made ? fopen(path, "r") : NULL;   /* blocks until a writer opens it */
        if (!f) { usleep(200 * 1000); continue; }   /* not made yet, or no access */
        for (;;) {
            if (getline(&line, &cap, f) < 0) {
                if (ferror(f) && errno == EINTR) { clearerr(f); continue; }
                break;
            }
            line[strcspn(line, "\r\n")] = '\0';
            if (line[strspn(line, " \t")] && phonekvm_input(line) != 0)
                fprintf(stderr, "phonekvm-winapi: not understood: %s\n", line);
            leave_mono();
        }
        fclose(f);
    }
}

/* Started by the first SetWindowsHookEx, so a writer waits until the hooks exist. */
static void start_fifo(void)
{
    const char *path = getenv("PHONEKVM_INPUT");
    pthread_t thread;
    if (path && *path && pthread_create(&thread, NULL, fifo_thread, strdup(path)) == 0)
        pthread_detach(thread);
}
