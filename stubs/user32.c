/* A plain stand-in for Windows' user32.dll, so that the alignment grid helper runs under Mono
 * where there is no Windows desktop. Built into libuser32.so, which Mono loads for
 * DllImport("user32.dll"). It is not a desktop: no window exists and none is ever in the
 * foreground, event hooks are accepted and never fire, and each window function answers as
 * user32 does for a window that does not exist. Nothing on Windows uses it. */
#include <stdint.h>
#include <stddef.h>

typedef int BOOL;
typedef void *HWND;
typedef void *HWINEVENTHOOK;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef void (*WINEVENTPROC)(HWINEVENTHOOK, uint32_t, HWND, int32_t, int32_t, uint32_t, uint32_t);

/* Hook handles are counted so each one is distinct and non-zero. */
static uintptr_t last_hook;

BOOL SetProcessDpiAwarenessContext(void *value) { (void)value; return 1; }

BOOL SetProcessDPIAware(void) { return 1; }

HWND GetForegroundWindow(void) { return NULL; }

HWND GetAncestor(HWND window, uint32_t flags) { (void)window; (void)flags; return NULL; }

uint32_t GetWindowThreadProcessId(HWND window, uint32_t *pid)
{
    (void)window;
    if (pid != NULL) *pid = 0;
    return 0;
}

BOOL GetClientRect(HWND window, RECT *rect) { (void)window; (void)rect; return 0; }

BOOL ClientToScreen(HWND window, POINT *point) { (void)window; (void)point; return 0; }

BOOL IsWindowVisible(HWND window) { (void)window; return 0; }

BOOL IsIconic(HWND window) { (void)window; return 0; }

BOOL SetWindowPos(HWND window, HWND after, int x, int y, int width, int height, uint32_t flags)
{
    (void)window; (void)after; (void)x; (void)y; (void)width; (void)height; (void)flags;
    return 0;
}

HWINEVENTHOOK SetWinEventHook(uint32_t first, uint32_t last, void *module, WINEVENTPROC callback,
                              uint32_t pid, uint32_t thread, uint32_t flags)
{
    (void)first; (void)last; (void)module; (void)callback; (void)pid; (void)thread; (void)flags;
    return (HWINEVENTHOOK)++last_hook;
}

BOOL UnhookWinEvent(HWINEVENTHOOK hook) { return hook != NULL; }
