/* Stand-in for the Windows desktop (user32.dll): it keeps the state of one window, the lobby's,
 * and prints each change on stderr. Only the functions ScreenHelper imports.
 * Build: cc -shared -fPIC -o libuser32.dll.so stubs/user32/user32.c
 * (libuser32.dll.so is the file .NET loads for "user32.dll" on Linux.) */
#include <stdint.h>
#include <stdio.h>

#define LOBBY ((void *)1)
#define GWL_EXSTYLE (-20)
#define WS_EX_LAYERED 0x80000
#define LOG(...) fprintf(stderr, "user32: " __VA_ARGS__)

typedef struct { int32_t x, y; } POINT;

static int visible = 1, topmost, focused = 1, foreground = 1, active = 1;
static int32_t exstyle;
static uint32_t colorkey, layered_flags;
static POINT cursor;

static void set(int *state, int value, const char *what, void *hwnd)
{
    if (*state != value)
        LOG("%s %s hwnd=%p\n", what, value ? "on" : "off", hwnd);
    *state = value;
}

void *GetActiveWindow(void) { return active ? LOBBY : NULL; }

void *SetActiveWindow(void *hwnd)
{
    void *old = GetActiveWindow();
    set(&active, hwnd == LOBBY, "SetActiveWindow active", hwnd);
    return old;
}

void *SetFocus(void *hwnd)
{
    void *old = focused ? LOBBY : NULL;
    set(&focused, hwnd == LOBBY, "SetFocus focused", hwnd);
    return old;
}

int SetForegroundWindow(void *hwnd)
{
    set(&foreground, hwnd == LOBBY, "SetForegroundWindow foreground", hwnd);
    return 1;
}

int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, uint32_t flags)
{
    if (after == (void *)-1 || after == (void *)-2)
        set(&topmost, after == (void *)-1, "SetWindowPos topmost", hwnd);
    return 1;
}

int ShowWindow(void *hwnd, int cmd)
{
    int was = visible;
    set(&visible, cmd != 0, "ShowWindow visible", hwnd);
    return was;
}

int32_t GetWindowLongW(void *hwnd, int index) { return index == GWL_EXSTYLE ? exstyle : 0; }

int32_t SetWindowLongW(void *hwnd, int index, int32_t value)
{
    int32_t old = GetWindowLongW(hwnd, index);
    if (index == GWL_EXSTYLE && value != exstyle) {
        exstyle = value;
        LOG("SetWindowLong exstyle=0x%x hwnd=%p\n", (unsigned)value, hwnd);
    }
    return old;
}

int SetLayeredWindowAttributes(void *hwnd, uint32_t key, uint8_t alpha, uint32_t flags)
{
    if (!(exstyle & WS_EX_LAYERED))
        return 0;
    if (key != colorkey || flags != layered_flags)
        LOG("SetLayeredWindowAttributes colorkey=0x%06x flags=0x%x hwnd=%p\n", key, flags, hwnd);
    colorkey = key;
    layered_flags = flags;
    return 1;
}

int GetCursorPos(POINT *p)
{
    *p = cursor;
    return 1;
}

int SetCursorPos(int x, int y)
{
    if (x != cursor.x || y != cursor.y)
        LOG("SetCursorPos %d,%d\n", x, y);
    cursor.x = x;
    cursor.y = y;
    return 1;
}

void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    LOG("keybd_event vk=0x%02X %s\n", vk, flags & 2 ? "up" : "down");
}

/* The lobby's window has no title here, so no window is ever found by its title. */
void *FindWindowW(const uint16_t *cls, const uint16_t *title)
{
    char name[256];
    int n = 0;
    for (; title && *title && n < 252; title++) { /* UTF-16 to UTF-8 */
        unsigned c = *title;
        if (c < 0x80) {
            name[n++] = c;
        } else if (c < 0x800) {
            name[n++] = 0xC0 | c >> 6;
            name[n++] = 0x80 | (c & 63);
        } else {
            name[n++] = 0xE0 | c >> 12;
            name[n++] = 0x80 | (c >> 6 & 63);
            name[n++] = 0x80 | (c & 63);
        }
    }
    name[n] = 0;
    LOG("FindWindow \"%s\" none\n", name);
    return NULL;
}
