/*
 * Stand-in for the parts of Windows' user32.dll and gdi32.dll that the library calls, answered by this
 * machine's X server through Debian's libX11, libXtst (RECORD extension) and libXRes (X-Resource):
 *  - GetAsyncKeyState: whether a key is down now, from XQueryKeymap.
 *  - SetWindowsHookExW(WH_KEYBOARD_LL), CallNextHookEx, UnhookWindowsHookEx: a thread records the server's
 *    key presses and releases and calls the hook with (0, WM_KEYDOWN/WM_KEYUP, KBDLLHOOKSTRUCT*).
 *    Unlike Windows, the hook runs on that thread, not on the installing one.
 *  - GetDC, ReleaseDC, CreateCompatibleDC, CreateDIBSection, SelectObject, BitBlt, DeleteObject, DeleteDC:
 *    a window DC is an X window (0 = the root), a memory DC holds a 32-bit BGRA DIB, BitBlt copies the
 *    window's pixels into it with XGetImage (parts outside the window stay black).
 *  - GetForegroundWindow (_NET_ACTIVE_WINDOW, else the top-level window holding the focus, or under the
 *    pointer when the focus follows it), GetWindowThreadProcessId (its _NET_WM_PID, looked for up its
 *    parents, else the process of the client that made the window), GetWindowRect.
 * X keysyms map to Windows virtual-key codes for the keys KeyNames.FromVk names.
 * Misazo.csproj builds it as libuser32.so; Misazo.dll.config maps user32.dll and gdi32.dll to it.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/XF86keysym.h>
#include <X11/extensions/record.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

// 공유 연결 (mu 아래에서만 씀)
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static XErrorHandler oldErr;
static int vkOf[256];                 // X keycode → virtual-key (0 = 없음)

static int noErr(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

static int vkFromSym(KeySym s)
{
    static const struct { KeySym s; int vk; } t[] = {
        {XK_BackSpace, 0x08}, {XK_Tab, 0x09}, {XK_ISO_Left_Tab, 0x09}, {XK_Return, 0x0D}, {XK_KP_Enter, 0x0D},
        {XK_Pause, 0x13}, {XK_Caps_Lock, 0x14}, {XK_Escape, 0x1B}, {XK_space, 0x20}, {XK_Prior, 0x21},
        {XK_Next, 0x22}, {XK_End, 0x23}, {XK_Home, 0x24}, {XK_Left, 0x25}, {XK_Up, 0x26}, {XK_Right, 0x27},
        {XK_Down, 0x28}, {XK_Print, 0x2C}, {XK_Insert, 0x2D}, {XK_Delete, 0x2E}, {XK_Super_L, 0x5B},
        {XK_Super_R, 0x5C}, {XK_Menu, 0x5D}, {XK_Num_Lock, 0x90}, {XK_Scroll_Lock, 0x91},
        {XK_Shift_L, 0xA0}, {XK_Shift_R, 0xA1}, {XK_Control_L, 0xA2}, {XK_Control_R, 0xA3},
        {XK_Alt_L, 0xA4}, {XK_Meta_L, 0xA4}, {XK_Alt_R, 0xA5}, {XK_ISO_Level3_Shift, 0xA5},
        {XF86XK_AudioMute, 0xAD}, {XF86XK_AudioLowerVolume, 0xAE}, {XF86XK_AudioRaiseVolume, 0xAF},
        {XF86XK_AudioNext, 0xB0}, {XF86XK_AudioPrev, 0xB1}, {XF86XK_AudioStop, 0xB2}, {XF86XK_AudioPlay, 0xB3},
        {XK_semicolon, 0xBA}, {XK_equal, 0xBB}, {XK_comma, 0xBC}, {XK_minus, 0xBD}, {XK_period, 0xBE},
        {XK_slash, 0xBF}, {XK_grave, 0xC0}, {XK_bracketleft, 0xDB}, {XK_backslash, 0xDC},
        {XK_bracketright, 0xDD}, {XK_apostrophe, 0xDE},
    };
    if (s >= XK_a && s <= XK_z) return 0x41 + (int)(s - XK_a);
    if (s >= XK_A && s <= XK_Z) return 0x41 + (int)(s - XK_A);
    if (s >= XK_0 && s <= XK_9) return 0x30 + (int)(s - XK_0);
    if (s >= XK_F1 && s <= XK_F24) return 0x70 + (int)(s - XK_F1);
    if (s >= XK_KP_0 && s <= XK_KP_9) return 0x60 + (int)(s - XK_KP_0);
    if (s >= XK_KP_Multiply && s <= XK_KP_Divide) return 0x6A + (int)(s - XK_KP_Multiply);   // * + , - . /
    for (size_t i = 0; i < sizeof t / sizeof *t; i++)
        if (t[i].s == s) return t[i].vk;
    return 0;
}

// 연결을 잡고 X 오류로 프로세스가 끝나지 않게 한다; 0 = X 서버 없음
static int lock(void)
{
    pthread_mutex_lock(&mu);
    if (!dpy && (dpy = XOpenDisplay(NULL)))
        for (int kc = 8; kc < 256; kc++)
        {   // 숫자판은 NumLock 켠 쪽(둘째 단)으로 읽는다
            KeySym s1 = XkbKeycodeToKeysym(dpy, (KeyCode)kc, 0, 1);
            vkOf[kc] = IsKeypadKey(s1) && vkFromSym(s1) ? vkFromSym(s1) : vkFromSym(XkbKeycodeToKeysym(dpy, (KeyCode)kc, 0, 0));
        }
    if (!dpy) { pthread_mutex_unlock(&mu); return 0; }
    oldErr = XSetErrorHandler(noErr);
    return 1;
}

static void unlock(void)
{
    XSync(dpy, False);
    XSetErrorHandler(oldErr);
    pthread_mutex_unlock(&mu);
}

short GetAsyncKeyState(int vk)
{
    char km[32];
    if (!lock()) return 0;
    XQueryKeymap(dpy, km);
    unlock();
    for (int kc = 8; kc < 256; kc++)
    {
        int v = vkOf[kc];
        if (!v || !(km[kc >> 3] & (1 << (kc & 7)))) continue;
        // VK_SHIFT/VK_CONTROL/VK_MENU 는 좌우 어느 쪽이든
        int any = v == 0xA0 || v == 0xA1 ? 0x10 : v == 0xA2 || v == 0xA3 ? 0x11 : v == 0xA4 || v == 0xA5 ? 0x12 : 0;
        if (v == vk || any == vk) return (short)0x8000;
    }
    return 0;
}

// ---- 저수준 키보드 훅 ----
typedef intptr_t (*HOOKPROC)(int nCode, uintptr_t wParam, intptr_t lParam);
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { HOOKPROC proc; Display *ctl, *data; XRecordContext rc; pthread_t th; volatile int started; } Hook;

static void onRecord(XPointer p, XRecordInterceptData *d)
{
    Hook *h = (Hook *)p;
    if (d->category == XRecordStartOfData) h->started = 1;
    if (d->category == XRecordFromServer && d->data)
    {
        int type = d->data[0] & 0x7F, kc = d->data[1];
        if ((type == KeyPress || type == KeyRelease) && vkOf[kc])
        {
            KBDLLHOOKSTRUCT k = { (uint32_t)vkOf[kc], (uint32_t)(kc - 8), type == KeyRelease ? 0x80u : 0u, (uint32_t)d->server_time, 0 };
            h->proc(0, type == KeyPress ? 0x100 : 0x101, (intptr_t)&k);
        }
    }
    XRecordFreeData(d);
}

static void *run(void *p)
{
    Hook *h = p;
    XRecordEnableContext(h->data, h->rc, onRecord, (XPointer)h);   // 끌 때까지 돌아오지 않는다
    h->started = 1;
    return NULL;
}

static void freeHook(Hook *h)
{
    if (h->rc) XRecordFreeContext(h->ctl, h->rc);
    if (h->data) XCloseDisplay(h->data);
    if (h->ctl) XCloseDisplay(h->ctl);
    free(h);
}

intptr_t SetWindowsHookExW(int idHook, HOOKPROC proc, void *hMod, uint32_t threadId)
{
    (void)hMod; (void)threadId;
    if (idHook != 13 || !proc || !lock()) return 0;        // WH_KEYBOARD_LL 만
    unlock();
    Hook *h = calloc(1, sizeof *h);
    int maj, min;
    XRecordRange *r = NULL;
    XRecordClientSpec all = XRecordAllClients;
    h->proc = proc;
    h->ctl = XOpenDisplay(NULL);
    h->data = XOpenDisplay(NULL);
    if (h->ctl && h->data && XRecordQueryVersion(h->ctl, &maj, &min) && (r = XRecordAllocRange()))
    {
        r->device_events.first = KeyPress;
        r->device_events.last = KeyRelease;
        h->rc = XRecordCreateContext(h->ctl, 0, &all, 1, &r, 1);
        XFree(r);
        XSync(h->ctl, False);
    }
    if (!h->rc || pthread_create(&h->th, NULL, run, h)) { freeHook(h); return 0; }
    // 기록이 시작된 뒤에 돌려준다 (그 전의 키를 놓치지 않게)
    for (int i = 0; i < 200 && !h->started; i++) nanosleep(&(struct timespec){0, 5000000}, NULL);
    return (intptr_t)h;
}

intptr_t CallNextHookEx(intptr_t hhk, int nCode, uintptr_t wParam, intptr_t lParam)
{
    (void)hhk; (void)nCode; (void)wParam; (void)lParam;
    return 0;                                              // 뒤에 걸린 훅이 없다
}

int UnhookWindowsHookEx(intptr_t hhk)
{
    Hook *h = (Hook *)hhk;
    if (!h) return 0;
    XRecordDisableContext(h->ctl, h->rc);
    XSync(h->ctl, False);
    pthread_join(h->th, NULL);
    freeHook(h);
    return 1;
}

// ---- DC 와 DIB ----
typedef struct Bmp Bmp;
typedef struct { int kind; Window win; Bmp *bmp; } Dc;                // kind 'W' 창, 'M' 메모리
struct Bmp { int kind; int w, h, down; uint8_t *bits; Dc *in; };       // kind 'B'
static uint8_t stockBits[4];
static Bmp stock = { 'B', 1, 1, 1, stockBits, NULL };                 // 새 메모리 DC 의 1×1 기본 비트맵

typedef struct {
    uint32_t biSize; int32_t biWidth, biHeight; uint16_t biPlanes, biBitCount;
    uint32_t biCompression, biSizeImage; int32_t biXPelsPerMeter, biYPelsPerMeter; uint32_t biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

void *GetDC(intptr_t hWnd)
{
    Dc *d = calloc(1, sizeof *d);
    d->kind = 'W'; d->win = (Window)hWnd;
    return d;
}

int ReleaseDC(intptr_t hWnd, Dc *d)
{
    (void)hWnd;
    if (!d || d->kind != 'W') return 0;
    free(d);
    return 1;
}

void *CreateCompatibleDC(void *hdc)
{
    (void)hdc;
    Dc *d = calloc(1, sizeof *d);
    d->kind = 'M'; d->bmp = &stock;
    return d;
}

int DeleteDC(Dc *d)
{
    if (!d || d->kind != 'M') return 0;
    if (d->bmp) d->bmp->in = NULL;
    free(d);
    return 1;
}

void *CreateDIBSection(void *hdc, const BITMAPINFOHEADER *bi, uint32_t usage, void **bits, void *section, uint32_t offset)
{
    (void)hdc; (void)usage; (void)section; (void)offset;
    *bits = NULL;
    if (bi->biBitCount != 32 || bi->biCompression != 0 || bi->biWidth <= 0 || bi->biHeight == 0) return NULL;
    Bmp *b = calloc(1, sizeof *b);
    b->kind = 'B'; b->w = bi->biWidth; b->h = abs(bi->biHeight); b->down = bi->biHeight < 0;
    b->bits = calloc((size_t)b->w * b->h, 4);
    *bits = b->bits;
    return b;
}

void *SelectObject(Dc *d, Bmp *b)
{
    if (!d || d->kind != 'M' || !b || b->kind != 'B') return NULL;
    Bmp *old = d->bmp;
    old->in = NULL;
    d->bmp = b; b->in = d;
    return old;
}

int DeleteObject(Bmp *b)
{   // Windows 처럼 DC 에 골라 넣은 비트맵은 지우지 않는다
    if (!b || b->kind != 'B' || b == &stock || b->in) return 0;
    free(b->bits);
    free(b);
    return 1;
}

int BitBlt(Dc *dst, int x, int y, int cx, int cy, Dc *src, int x1, int y1, uint32_t rop)
{
    if (!dst || dst->kind != 'M' || !src || src->kind != 'W' || rop != 0x00CC0020 || !lock()) return 0;   // SRCCOPY 만
    Bmp *b = dst->bmp;
    Window w = src->win ? src->win : DefaultRootWindow(dpy);
    XWindowAttributes a = {0};
    int ok = XGetWindowAttributes(dpy, w, &a);
    // 대상 비트맵 안으로 자르고, 창 밖은 검게 둔다
    if (x < 0) { x1 -= x; cx += x; x = 0; }
    if (y < 0) { y1 -= y; cy += y; y = 0; }
    if (cx > b->w - x) cx = b->w - x;
    if (cy > b->h - y) cy = b->h - y;
    for (int j = 0; ok && j < cy; j++)
        for (int i = 0; i < cx; i++)
            *(uint32_t *)(b->bits + 4 * ((size_t)(b->down ? y + j : b->h - 1 - y - j) * b->w + x + i)) = 0;
    int sx = x1 < 0 ? 0 : x1, sy = y1 < 0 ? 0 : y1;
    int ex = x1 + cx < a.width ? x1 + cx : a.width, ey = y1 + cy < a.height ? y1 + cy : a.height;
    XImage *img = ok && ex > sx && ey > sy ? XGetImage(dpy, w, sx, sy, (unsigned)(ex - sx), (unsigned)(ey - sy), AllPlanes, ZPixmap) : NULL;
    if (img)
    {
        int rs = __builtin_ctzl(img->red_mask), gs = __builtin_ctzl(img->green_mask), bs = __builtin_ctzl(img->blue_mask);
        for (int j = 0; j < ey - sy; j++)
        {
            int row = y + sy - y1 + j;
            uint8_t *o = b->bits + 4 * ((size_t)(b->down ? row : b->h - 1 - row) * b->w + x + sx - x1);
            for (int i = 0; i < ex - sx; i++, o += 4)
            {
                unsigned long px = XGetPixel(img, i, j);
                o[0] = (uint8_t)((px & img->blue_mask) >> bs);
                o[1] = (uint8_t)((px & img->green_mask) >> gs);
                o[2] = (uint8_t)((px & img->red_mask) >> rs);
            }
        }
        XDestroyImage(img);
    }
    unlock();
    return ok;
}

// ---- 맨 앞 창 ----
static long prop(Window w, const char *name)
{
    Atom a = XInternAtom(dpy, name, True), type;
    int fmt;
    unsigned long n, after;
    unsigned char *data = NULL;
    long v = 0;
    if (a && XGetWindowProperty(dpy, w, a, 0, 1, False, AnyPropertyType, &type, &fmt, &n, &after, &data) == Success
        && data && n && fmt == 32)
        v = *(long *)data;
    if (data) XFree(data);
    return v;
}

static Window parentOf(Window w)
{
    Window root = 0, parent = 0, *kids = NULL;
    unsigned n;
    if (!XQueryTree(dpy, w, &root, &parent, &kids, &n)) return 0;
    if (kids) XFree(kids);
    return parent == root ? 0 : parent;
}

intptr_t GetForegroundWindow(void)
{
    if (!lock()) return 0;
    Window w = (Window)prop(DefaultRootWindow(dpy), "_NET_ACTIVE_WINDOW");
    int rev;
    if (!w)
    {   // 창 관리자가 없으면 포커스를 가진 창의 맨 위 창
        XGetInputFocus(dpy, &w, &rev);
        Window root, child = None;
        int rx, ry, wx, wy;
        unsigned mask;
        if (w == PointerRoot) w = XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &rx, &ry, &wx, &wy, &mask) ? child : None;
        if (w == DefaultRootWindow(dpy)) w = None;
        for (Window p; w && (p = parentOf(w)); ) w = p;
    }
    unlock();
    return (intptr_t)w;
}

uint32_t GetWindowThreadProcessId(intptr_t hWnd, uint32_t *pid)
{
    long p = 0;
    if (hWnd && lock())
    {
        for (Window w = (Window)hWnd; w && !(p = prop(w, "_NET_WM_PID")); ) w = parentOf(w);
        XResClientIdSpec spec = { (XID)hWnd, XRES_CLIENT_ID_PID_MASK };
        XResClientIdValue *ids = NULL;
        long n = 0;
        // 표시가 없으면 창을 만든 클라이언트의 프로세스
        if (!p && XResQueryClientIds(dpy, 1, &spec, &n, &ids) == Success)
            for (long i = 0; i < n && p <= 0; i++) p = XResGetClientPid(&ids[i]);
        if (ids) XResClientIdsDestroy(n, ids);
        if (p < 0) p = 0;
        unlock();
    }
    if (pid) *pid = (uint32_t)p;
    return (uint32_t)p;                                    // 주 스레드 번호 = 프로세스 번호 (Linux)
}

typedef struct { int32_t left, top, right, bottom; } RECT;

int GetWindowRect(intptr_t hWnd, RECT *r)
{
    if (!hWnd || !lock()) return 0;
    XWindowAttributes a;
    Window child;
    int x = 0, y = 0, ok = XGetWindowAttributes(dpy, (Window)hWnd, &a)
        && XTranslateCoordinates(dpy, (Window)hWnd, DefaultRootWindow(dpy), 0, 0, &x, &y, &child);
    unlock();
    if (ok) { r->left = x; r->top = y; r->right = x + a.width; r->bottom = y + a.height; }
    return ok;
}
