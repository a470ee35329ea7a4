/* Stand-in for the Windows host: the few gdi32 and user32 entry points that the operator
   manager reaches, for running it under Mono on Linux, where Mono's X11 driver manages the
   windows and fontconfig the fonts. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

/* libgdiplus draws text through pango over fontconfig. Its installed collection begins
   {FcFontSet *fontset; FcConfig *config; PangoFontMap *pango_font_map;} in libgdiplus 6.1. */
int FcConfigAppFontAddFile(void *config, const unsigned char *file);
int GdipNewInstalledFontCollection(void ***collection);
void pango_fc_font_map_config_changed(void *map);

static char files[16][32];
static int count_files;

static void remove_files(void)
{
    for (int i = 0; i < count_files; i++) unlink(files[i]);
}

/* As GDI does on Windows, makes the font in memory usable by name for this process only: the
   bytes go to a private temporary file that fontconfig loads, removed when the process exits,
   and the font map that libgdiplus already built is told to read the configuration again. */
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
    if (GdipNewInstalledFontCollection(&installed) == 0 && installed[2]) pango_fc_font_map_config_changed(installed[2]);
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
