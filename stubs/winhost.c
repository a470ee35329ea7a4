/* Stand-in for the Windows host: the few gdi32, user32, kernel32 and shell32 entry points that
   the operator manager, the customer client, the service and its secure-desktop worker reach,
   for running them under Mono on Linux, where Mono's X11 driver manages the windows and
   fontconfig the fonts. There is no Windows input queue, lock screen or power manager here:
   those calls are printed to stderr, so a run shows what the program asked Windows to do. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <pwd.h>
#include <string.h>
#include <unistd.h>
#include <sys/socket.h>

/* libgdiplus draws text through pango over fontconfig. Its installed collection begins
   {FcFontSet *fontset; FcConfig *config; PangoFontMap *pango_font_map;} in libgdiplus 6.1. */
int FcConfigAppFontAddFile(void *config, const unsigned char *file);
int GdipNewInstalledFontCollection(void ***collection);
void *pango_cairo_font_map_new_for_font_type(int type);

static char files[16][32];
static int count_files;

static void remove_files(void)
{
    for (int i = 0; i < count_files; i++) unlink(files[i]);
}

/* As GDI does on Windows, makes the font in memory usable by name for this process only: the
   bytes go to a private temporary file that fontconfig loads, removed when the process exits,
   and libgdiplus gets a new font map (for FreeType fonts, as it makes its own), which reads the
   configuration with the font. The old map is left as it is, never cleared or freed: pango's
   match and sort threads may still hold its patterns, and dropping the last of them removes it
   from that map's own tables. */
void *AddFontMemResourceEx(void *bytes, uint32_t size, void *reserved, uint32_t *count)
{
    if (bytes == 0 || size == 0 || count_files == 16) return 0;
    char *path = files[count_files];
    snprintf(path, sizeof files[0], "/tmp/winhost-font-XXXXXX");
    int file = mkstemp(path);
    if (file < 0) return 0;
    int written = write(file, bytes, size) == (ssize_t)size;
    close(file);
    if (!written || !FcConfigAppFontAddFile(0, (const unsigned char *)path)) { unlink(path); return 0; }
    if (count_files++ == 0) atexit(remove_files);
    void **installed;
    if (GdipNewInstalledFontCollection(&installed) == 0) installed[2] = pango_cairo_font_map_new_for_font_type(1 /* CAIRO_FONT_TYPE_FT */);
    if (count) *count = 1;
    return (void *)(uintptr_t)count_files;
}

int SetForegroundWindow(void *window) { return window != 0; }

/* No Windows clipboard here: its sequence number never changes. */
uint32_t GetClipboardSequenceNumber(void) { return 0; }

/* Window dragging is done by the X11 window manager, not by these messages. */
int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(void *window, uint32_t message, intptr_t wparam, intptr_t lparam) { return 0; }

/* The WebView2 control paints its empty area through these while no browser is attached. */
void *BeginPaint(void *window, void *paint) { return 0; }

int EndPaint(void *window, const void *paint) { return 1; }

/* INPUT as Windows lays it out on 64-bit: the union follows the type at offset 8, so the struct
   is 40 bytes, which the same C declaration gives on LP64 Linux. */
typedef struct {
    uint32_t type;
    union {
        struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } mouse;
        struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } key;
    };
} INPUT;

/* Nothing receives the input here: each event is printed, and all count as injected. A size
   that does not match is refused as Windows refuses it, returning 0. */
uint32_t SendInput(uint32_t count, const INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) {
        fprintf(stderr, "winhost SendInput size=%d, expected %zu\n", size, sizeof(INPUT));
        return 0;
    }
    for (uint32_t i = 0; i < count; i++) {
        const INPUT *in = &inputs[i];
        if (in->type == 0)
            fprintf(stderr, "winhost SendInput mouse dx=%d dy=%d flags=0x%x data=%d\n", in->mouse.dx, in->mouse.dy, in->mouse.flags, (int32_t)in->mouse.data);
        else if (in->type == 1)
            fprintf(stderr, "winhost SendInput key vk=0x%02x flags=0x%x\n", in->key.vk, in->key.flags);
        else
            fprintf(stderr, "winhost SendInput type=%u\n", in->type);
    }
    return count;
}

int LockWorkStation(void)
{
    fprintf(stderr, "winhost LockWorkStation\n");
    return 1;
}

/* WM_HOTKEY never arrives here; registering only has to succeed. */
int RegisterHotKey(void *window, int id, uint32_t modifiers, uint32_t key) { return 1; }

int UnregisterHotKey(void *window, int id) { return 1; }

/* Xvfb screenshots show everything; the affinity only has to be accepted. */
int SetWindowDisplayAffinity(void *window, uint32_t affinity) { return 1; }

/* Like Windows, the state is per thread and only ES_CONTINUOUS (0x80000000) calls keep it. */
uint32_t SetThreadExecutionState(uint32_t flags)
{
    static __thread uint32_t state = 0x80000000;
    uint32_t previous = state;
    fprintf(stderr, "winhost SetThreadExecutionState flags=0x%x\n", flags);
    if (flags & 0x80000000) state = flags;
    return previous;
}

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

static const GUID downloads = { 0x374DE290, 0x123F, 0x4565, { 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B } };

/* FOLDERID_Downloads is $HOME/Downloads; other folders fail with E_FAIL. The UTF-16LE copy is
   malloc'ed: Mono's Marshal.FreeCoTaskMem frees it with g_free, which is free on Linux. */
int32_t SHGetKnownFolderPath(const GUID *id, uint32_t flags, void *token, uint16_t **path)
{
    *path = 0;
    const char *home = getenv("HOME");
    if (!home || !*home) { struct passwd *user = getpwuid(getuid()); home = user ? user->pw_dir : 0; }
    if (memcmp(id, &downloads, sizeof downloads) != 0 || !home) return (int32_t)0x80004005;
    char text[4096];
    int length = snprintf(text, sizeof text, "%s/Downloads", home);
    if (length < 0 || length >= (int)sizeof text) return (int32_t)0x80004005;
    /* UTF-8 to UTF-16: at most one 2-byte unit per input byte, plus the terminator. */
    uint16_t *wide = malloc((length + 1) * sizeof *wide), *out = wide;
    if (!wide) return (int32_t)0x8007000E;
    for (const unsigned char *c = (const unsigned char *)text; *c;) {
        uint32_t code = *c++;
        int more = code >= 0xF0 ? 3 : code >= 0xE0 ? 2 : code >= 0xC0 ? 1 : 0;
        if (more) code &= 0x3F >> more;
        while (more-- > 0 && (*c & 0xC0) == 0x80) code = code << 6 | (*c++ & 0x3F);
        if (code >= 0x10000) { code -= 0x10000; *out++ = 0xD800 | code >> 10; *out++ = 0xDC00 | (code & 0x3FF); }
        else *out++ = code;
    }
    *out = 0;
    *path = wide;
    fprintf(stderr, "winhost SHGetKnownFolderPath Downloads %s\n", text);
    return 0;
}

/* One X display is one console session: session 1, as Windows numbers the first one. */
uint32_t WTSGetActiveConsoleSessionId(void) { return 1; }

/* Mono's named pipes are Unix sockets and the pipe handle is the connected socket: the client's
   pid is the socket peer's, as the kernel records it. */
int GetNamedPipeClientProcessId(intptr_t pipe, uint32_t *pid)
{
    struct ucred peer;
    socklen_t size = sizeof peer;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &peer, &size) != 0) return 0;
    *pid = (uint32_t)peer.pid;
    return 1;
}

/* X11 has one desktop, with no separate sign-in or UAC desktop: it is always the input desktop,
   named "Default" as the user's desktop is on Windows. */
void *OpenInputDesktop(uint32_t flags, int inherit, uint32_t access) { return (void *)1; }

int SetThreadDesktop(void *desktop) { return desktop != 0; }

int CloseDesktop(void *desktop) { return desktop != 0; }

/* UOI_NAME (2) in UTF-16, as the W entry point returns it. */
int GetUserObjectInformation(void *object, int index, uint16_t *info, uint32_t length, uint32_t *needed)
{
    static const char name[] = "Default";
    if (needed) *needed = sizeof name * 2;
    if (index != 2 || length < sizeof name * 2) return 0;
    for (size_t i = 0; i < sizeof name; i++) info[i] = (uint16_t)name[i];
    return 1;
}
