/* A stand-in for the Windows API (user32, gdi32, kernel32, shell32, shcore, dwmapi), for Linux
 * only: the members that src/Win.cs declares and the program calls, done with X11 where X can do
 * the work. Mono maps the Windows DLL names to this library through stubs/TaskbarTails.exe.config.
 * The clipboard is the UTF-8 text file named by the environment variable WIN32_CLIPBOARD.
 * Pending X events are handled on each call; no thread is started. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/scrnsaver.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef struct { int x, y; } Pt;
typedef struct { int width, height; } Dim;
typedef struct { uint8_t operation, flags, opacity, alpha; } Blend;
typedef struct { int size, width, height; uint16_t planes, bit_count; int compression; } DibInfo;
typedef struct { uint32_t size, tick; } LastInput;
typedef struct { int size; void *window; uint32_t id, flags, callback; void *icon; uint16_t tip[128]; } Notify;
typedef struct { uint8_t *bits; int width, height; } Dib;
typedef struct { Dib *selected; } Dc;
typedef struct { size_t size; uint8_t data[]; } Block;
typedef struct { long hwnd; Window window; int width, height; uint8_t *pixels; } Layer;

static Display *display;
static Dib stock;
static Layer layers[64];
static int layer_count;
static long capture;
static char *messages[64];
static int message_count;
static void *tray_window;
static uint32_t tray_id;
static int tray_added;
static uint32_t clip_sequence = 1;
static struct stat clip_seen;
static Block *clip_block;

static Layer *find_layer(long hwnd) {
    for (int i = 0; i < layer_count; i++) if (layers[i].hwnd == hwnd) return &layers[i];
    return NULL;
}

static void show(Layer *l) {
    XImage *image = XCreateImage(display, DefaultVisual(display, DefaultScreen(display)), 24, ZPixmap, 0,
        (char *)l->pixels, l->width, l->height, 32, l->width * 4);
    XPutImage(display, l->window, DefaultGC(display, DefaultScreen(display)), image, 0, 0, 0, 0, l->width, l->height);
    image->data = NULL;
    XDestroyImage(image);
    XFlush(display);
}

/* Presses, releases and motion on a stand-in window go on to the hwnd it stands for, where Mono
 * turns them into the window's mouse messages with client coordinates. */
static void pump(void) {
    if (!display && !(display = XOpenDisplay(NULL))) return;
    while (XPending(display)) {
        XEvent event;
        XNextEvent(display, &event);
        for (int i = 0; i < layer_count; i++) {
            if (layers[i].window != event.xany.window) continue;
            if (event.type == Expose) show(&layers[i]);
            else if (event.type == ButtonPress || event.type == ButtonRelease || event.type == MotionNotify) {
                event.xany.window = (Window)layers[i].hwnd;
                XSendEvent(display, (Window)layers[i].hwnd, False, 0, &event);
                XFlush(display);
            }
        }
    }
}

void *CreateCompatibleDC(void *dc) { Dc *made = calloc(1, sizeof(Dc)); made->selected = &stock; return made; }

void *CreateDIBSection(Dc *dc, DibInfo *header, int usage, void **bits, void *section, int offset) {
    Dib *dib = calloc(1, sizeof(Dib));
    dib->width = header->width; dib->height = abs(header->height);
    dib->bits = calloc((size_t)dib->width * dib->height, 4);
    *bits = dib->bits;
    return dib;
}

void *SelectObject(Dc *dc, Dib *item) { Dib *before = dc->selected; dc->selected = item; return before; }
int DeleteObject(Dib *dib) { if (dib != &stock) { free(dib->bits); free(dib); } return 1; }
int DeleteDC(Dc *dc) { free(dc); return 1; }

int UpdateLayeredWindow(long hwnd, void *dest, Pt *pos, Dim *size, Dc *source, Pt *origin, int key, Blend *blend, int flags) {
    pump();
    if (!display) return 0;
    Layer *l = find_layer(hwnd);
    if (!l) {
        if (layer_count == 64) return 0;
        l = &layers[layer_count++];
        XSetWindowAttributes attributes;
        attributes.override_redirect = True;
        attributes.background_pixel = 0;
        attributes.event_mask = ExposureMask | ButtonPressMask | ButtonReleaseMask | PointerMotionMask;
        l->hwnd = hwnd;
        l->window = XCreateWindow(display, DefaultRootWindow(display), pos->x, pos->y, size->width, size->height, 0,
            CopyFromParent, InputOutput, CopyFromParent, CWOverrideRedirect | CWBackPixel | CWEventMask, &attributes);
    }
    if (l->width != size->width || l->height != size->height) {
        free(l->pixels);
        l->pixels = malloc((size_t)size->width * size->height * 4);
    }
    l->width = size->width; l->height = size->height;
    XMoveResizeWindow(display, l->window, pos->x, pos->y, size->width, size->height);
    /* Premultiplied pixels over black: each colour times the overall opacity. */
    Dib *dib = source->selected;
    for (int y = 0; y < l->height; y++)
        for (int x = 0; x < l->width * 4; x++)
            l->pixels[y * l->width * 4 + x] = dib->bits[(y + origin->y) * dib->width * 4 + origin->x * 4 + x] * blend->opacity / 255;
    show(l);
    return 1;
}

int SetWindowPos(long hwnd, void *after, int x, int y, int w, int h, unsigned flags) {
    pump();
    Layer *l = find_layer(hwnd);
    if (l && (flags & 0x40)) { XMapRaised(display, l->window); show(l); }
    return 1;
}

int ShowWindow(long hwnd, int how) {
    pump();
    Layer *l = find_layer(hwnd);
    if (l && how == 0) { XUnmapWindow(display, l->window); XFlush(display); }
    return 1;
}

long SetCapture(long hwnd) { long before = capture; capture = hwnd; return before; }
int ReleaseCapture(void) { capture = 0; return 1; }
long GetCapture(void) { return capture; }

static unsigned query_pointer(Pt *pt) {
    Window root, child; int x = 0, y = 0, wx, wy; unsigned mask = 0;
    pump();
    if (display) XQueryPointer(display, DefaultRootWindow(display), &root, &child, &x, &y, &wx, &wy, &mask);
    if (pt) { pt->x = x; pt->y = y; }
    return mask;
}

int GetCursorPos(Pt *pt) { query_pointer(pt); return display != NULL; }
short GetAsyncKeyState(int key) { return key == 1 && (query_pointer(NULL) & Button1Mask) ? (short)0x8000 : 0; }

int GetLastInputInfo(LastInput *input) {
    XScreenSaverInfo *info;
    struct timespec now;
    pump();
    if (!display || input->size != 8 || !(info = XScreenSaverAllocInfo())) return 0;
    XScreenSaverQueryInfo(display, DefaultRootWindow(display), info);
    clock_gettime(CLOCK_MONOTONIC, &now);
    input->tick = (uint32_t)((uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000) - (uint32_t)info->idle;
    XFree(info);
    return 1;
}

static const char *clipboard_path(void) { return getenv("WIN32_CLIPBOARD"); }

uint32_t GetClipboardSequenceNumber(void) {
    struct stat now;
    memset(&now, 0, sizeof now);
    if (clipboard_path()) stat(clipboard_path(), &now);
    if (now.st_size != clip_seen.st_size || now.st_mtim.tv_sec != clip_seen.st_mtim.tv_sec ||
        now.st_mtim.tv_nsec != clip_seen.st_mtim.tv_nsec) { clip_seen = now; clip_sequence++; }
    return clip_sequence;
}

int IsClipboardFormatAvailable(unsigned format) {
    struct stat file;
    return format == 13 && clipboard_path() && stat(clipboard_path(), &file) == 0;
}

int OpenClipboard(void *hwnd) { return 1; }
int CloseClipboard(void) { return 1; }

/* The file's UTF-8 text as UTF-16LE, ending in a null, in a block that lives until the next read. */
void *GetClipboardData(unsigned format) {
    FILE *file;
    if (format != 13 || !clipboard_path() || !(file = fopen(clipboard_path(), "rb"))) return NULL;
    fseek(file, 0, SEEK_END);
    long length = ftell(file);
    fseek(file, 0, SEEK_SET);
    uint8_t *text = malloc(length + 1);
    length = fread(text, 1, length, file);
    fclose(file);
    free(clip_block);
    clip_block = malloc(sizeof(Block) + length * 4 + 2);
    uint16_t *out = (uint16_t *)clip_block->data;
    size_t n = 0;
    for (long i = 0; i < length;) {
        uint32_t c = text[i++];
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more > 0 && i < length; more--) c = (c << 6) | (text[i++] & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; out[n++] = 0xD800 | (c >> 10); out[n++] = 0xDC00 | (c & 0x3FF); }
        else out[n++] = c;
    }
    out[n++] = 0;
    clip_block->size = n * 2;
    free(text);
    return clip_block;
}

size_t GlobalSize(Block *block) { return block ? block->size : 0; }
void *GlobalLock(Block *block) { return block ? block->data : NULL; }
int GlobalUnlock(Block *block) { return 1; }

static char *narrow(const uint16_t *wide, size_t limit) {
    char *text = malloc(limit + 1);
    size_t i = 0;
    for (; i < limit && wide[i]; i++) text[i] = wide[i] < 0x80 ? (char)wide[i] : '?';
    text[i] = 0;
    return text;
}

unsigned RegisterWindowMessage(const uint16_t *name) {
    char *text = narrow(name, 255);
    for (int i = 0; i < message_count; i++)
        if (!strcmp(messages[i], text)) { free(text); return 0xC000 + i; }
    if (message_count == 64) { free(text); return 0; }
    messages[message_count] = text;
    return 0xC000 + message_count++;
}

/* NIM_ADD, NIM_MODIFY and NIM_DELETE: the icon's tip is kept and told on standard error. */
int Shell_NotifyIcon(unsigned message, Notify *info) {
    static const char *names[] = { "add", "modify", "delete" };
    if (message > 2) return 0;
    if (message > 0 && (!tray_added || info->window != tray_window || info->id != tray_id)) return 0;
    tray_added = message != 2; tray_window = info->window; tray_id = info->id;
    char *tip = narrow(info->tip, 128);
    fprintf(stderr, "tray %s: ", names[message]);
    for (char *c = tip; *c; c++) if (*c == '\n') fputs(" / ", stderr); else fputc(*c, stderr);
    fputc('\n', stderr);
    free(tip);
    return 1;
}

long FindWindow(const uint16_t *cls, const uint16_t *title) {
    Window root, parent, *children = NULL, found = 0;
    unsigned count = 0;
    pump();
    if (!display || !title) return 0;
    char *wanted = narrow(title, 255);
    XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count);
    for (unsigned i = 0; i < count && !found; i++) {
        char *name = NULL;
        if (XFetchName(display, children[i], &name) && name) { if (!strcmp(name, wanted)) found = children[i]; XFree(name); }
    }
    if (children) XFree(children);
    free(wanted);
    return (long)found;
}

void *MonitorFromPoint(Pt point, int flags) { pump(); return display ? (void *)(intptr_t)(DefaultScreen(display) + 1) : NULL; }

int GetDpiForMonitor(void *monitor, int type, unsigned *x, unsigned *y) {
    if (!display || !monitor) return 1;
    int screen = (int)(intptr_t)monitor - 1;
    *x = *y = (unsigned)(DisplayWidth(display, screen) * 25.4 / DisplayWidthMM(display, screen) + 0.5);
    return 0;
}

int DwmSetWindowAttribute(void *hwnd, int attribute, int *value, int size) { return 0; }
