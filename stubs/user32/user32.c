/*
 * Stand-in for Windows' user32.dll, which Linux and Mono lack. It exports only the functions that
 * src/UI/Native.cs declares, so the fps overlay code runs over it without error. It does nothing
 * real: there is no foreground window, hotkey calls succeed, and no window exists (IsWindow is
 * false), so the overlays stay hidden. Built by the README's start command into libuser32.so.
 */
#include <stdint.h>
#include <string.h>

typedef void *HANDLE;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;

HANDLE SetWinEventHook(uint32_t min, uint32_t max, HANDLE module, void *proc, uint32_t process, uint32_t thread, uint32_t flags)
{
    /* A hook handle that is never called back: no window ever comes to the foreground. */
    return (HANDLE) 1;
}

int UnhookWinEvent(HANDLE hook) { return 1; }

HANDLE GetForegroundWindow(void) { return 0; }

uint32_t GetWindowThreadProcessId(HANDLE window, int32_t *process)
{
    if (process) *process = 0;
    return 0;
}

int RegisterHotKey(HANDLE window, int32_t id, uint32_t modifiers, uint32_t key) { return 1; }

int UnregisterHotKey(HANDLE window, int32_t id) { return 1; }

HANDLE GetKeyboardLayout(uint32_t thread) { return 0; }

/* No keyboard layout: no key types the character. */
int16_t VkKeyScanEx(uint16_t c, HANDLE layout) { return -1; }

int IsWindow(HANDLE window) { return 0; }

int IsWindowVisible(HANDLE window) { return 0; }

int IsIconic(HANDLE window) { return 0; }

int GetClientRect(HANDLE window, RECT *rect)
{
    if (rect) memset(rect, 0, sizeof *rect);
    return 0;
}

int ClientToScreen(HANDLE window, POINT *point) { return 0; }

HANDLE GetWindow(HANDLE window, uint32_t relation) { return 0; }

int32_t GetWindowLong(HANDLE window, int32_t index) { return 0; }

int SetWindowPos(HANDLE window, HANDLE after, int32_t x, int32_t y, int32_t width, int32_t height, uint32_t flags) { return 0; }
