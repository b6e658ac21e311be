/*
 * Stand-in for Windows' own calls (gdi32, user32) on Mono, where they do not exist.
 *
 * 1. Reached through the <dllmap> lines in src/App.config: the three entries QuaneRa calls.
 *    They change nothing and return 0, as a failed call would: the launcher checks none of them.
 * 2. Loaded with LD_PRELOAD: mends Debian's libgdiplus, whose pango font map is never told that
 *    a PrivateFontCollection added a font to its FcConfig, so the embedded face cannot be
 *    measured (FontFamilyNotFound). The two wrappers below remember which map uses which
 *    config and tell the map after every font added to it.
 * Built with gcc by src/QuaneRa.csproj; nothing but libc and libdl is linked.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>

/* gdi32: the GDI copy of the face; GDI+ draws from the private collection. */
void *AddFontMemResourceEx(void *font, uint32_t length, void *reserved, uint32_t *fonts)
{
    (void)font; (void)length; (void)reserved; (void)fonts;
    return 0;
}

/* user32: on Windows these move the window on a title-bar drag; here they do nothing, so
 * dragging the window does not move it. */
int ReleaseCapture(void) { return 0; }

intptr_t SendMessage(void *window, uint32_t message, intptr_t wparam, intptr_t lparam)
{
    (void)window; (void)message; (void)wparam; (void)lparam;
    return 0;
}

/* One map per font collection; a handful is plenty for one launcher. */
#define MAPS 32
static struct { void *map, *config; } maps[MAPS];

void pango_fc_font_map_set_config(void *map, void *config)
{
    void (*real)(void *, void *) = (void (*)(void *, void *))dlsym(RTLD_NEXT, "pango_fc_font_map_set_config");
    if (real) real(map, config);
    int free_slot = -1;
    for (int i = 0; i < MAPS; i++)
    {
        if (maps[i].map == map) { maps[i].config = config; return; }
        if (!maps[i].map && free_slot < 0) free_slot = i;
    }
    if (free_slot >= 0) { maps[free_slot].map = map; maps[free_slot].config = config; }
}

int FcConfigAppFontAddFile(void *config, const unsigned char *file)
{
    int (*real)(void *, const unsigned char *) =
        (int (*)(void *, const unsigned char *))dlsym(RTLD_NEXT, "FcConfigAppFontAddFile");
    int added = real ? real(config, file) : 0;
    /* Looked up now, not at load time: pango is loaded after this library. */
    void (*changed)(void *) = (void (*)(void *))dlsym(RTLD_DEFAULT, "pango_fc_font_map_config_changed");
    if (added && changed)
        for (int i = 0; i < MAPS; i++)
            if (maps[i].map && maps[i].config == config) changed(maps[i].map);
    return added;
}
