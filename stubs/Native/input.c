/* Stand-in for user32.dll (keys, cursor, focus, cursor display counter) and xinput1_4.dll (one pad),
 * for a 1920x1080 window. The game stand-in feeds it through the stub_* calls. */
#include <stdint.h>
#include <unistd.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t l, t, r, b; } RECT;
typedef struct { uint32_t packet; uint16_t buttons; uint8_t lt, rt; int16_t lx, ly, rx, ry; } XSTATE;

#define WIN_X 100
#define WIN_Y 50
#define WIN_W 1920
#define WIN_H 1080

static unsigned char held[256], pressed[256];
static int cur_x = WIN_X + WIN_W / 2, cur_y = WIN_Y + WIN_H / 2;
static int focused = 1, show_count = 0, pad_slot = -1;
static XSTATE pad;

/* Bit 15: held now; bit 0: pressed since the last query (cleared by the query). */
int16_t GetAsyncKeyState(int vk)
{
    vk &= 255;
    int16_t r = (held[vk] ? (int16_t)0x8000 : 0) | (pressed[vk] ? 1 : 0);
    pressed[vk] = 0;
    return r;
}
int GetCursorPos(POINT *p) { p->x = cur_x; p->y = cur_y; return 1; }
int SetCursorPos(int x, int y) { cur_x = x; cur_y = y; return 1; }
/* Window 1 is the game's; 2 stands for any other program's window. */
void *GetForegroundWindow(void) { return (void *)(intptr_t)(focused ? 1 : 2); }
uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid) { if (pid) *pid = (intptr_t)h == 1 ? (uint32_t)getpid() : 1; return 1; }
int GetClientRect(void *h, RECT *r) { r->l = 0; r->t = 0; r->r = WIN_W; r->b = WIN_H; return 1; }
int ClientToScreen(void *h, POINT *p) { p->x += WIN_X; p->y += WIN_Y; return 1; }
int ShowCursor(int show) { show_count += show ? 1 : -1; return show_count; }

/* 0 is success; 1167 is the "device not connected" code. */
uint32_t XInputGetState(uint32_t i, XSTATE *s)
{
    if ((int)i != pad_slot) return 1167;
    pad.packet++;
    *s = pad;
    return 0;
}

void stub_key(int vk, int down) { vk &= 255; if (down && !held[vk]) pressed[vk] = 1; held[vk] = (unsigned char)(down != 0); }
void stub_mouse_move(int dx, int dy) { cur_x += dx; cur_y += dy; }
void stub_cursor(int *x, int *y) { *x = cur_x; *y = cur_y; }
void stub_focus(int on) { focused = on; }
int stub_show_count(void) { return show_count; }
void stub_pad_plug(int slot) { pad_slot = slot; }
void stub_pad_buttons(int mask) { pad.buttons = (uint16_t)mask; }
void stub_pad_sticks(int lx, int ly, int rx, int ry) { pad.lx = (int16_t)lx; pad.ly = (int16_t)ly; pad.rx = (int16_t)rx; pad.ry = (int16_t)ry; }
/* A negative value leaves that trigger as it is. */
void stub_pad_triggers(int lt, int rt) { if (lt >= 0) pad.lt = (uint8_t)lt; if (rt >= 0) pad.rt = (uint8_t)rt; }
