/* Stand-in for Windows kernel32.dll, used so unMuteDota's SteamLibrary (LoadLibraryEx,
   GetProcAddress, FreeLibrary) loads the Steam stand-ins with dlopen under Mono on Linux. */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <unistd.h>

/* Mono passes CharSet.Unicode strings as UTF-16; this converts to UTF-8 for dlopen. */
void *LoadLibraryExW(const uint16_t *path, void *file, unsigned int flags)
{
    char utf8[4096]; size_t n = 0;
    (void)file; (void)flags;
    if (!path) { errno = EINVAL; return NULL; }
    for (; *path && n + 4 < sizeof utf8; path++) {
        uint32_t c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++path - 0xDC00);
        if (c < 0x80) utf8[n++] = (char)c;
        else if (c < 0x800) { utf8[n++] = 0xC0 | c >> 6; utf8[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { utf8[n++] = 0xE0 | c >> 12; utf8[n++] = 0x80 | (c >> 6 & 0x3F); utf8[n++] = 0x80 | (c & 0x3F); }
        else { utf8[n++] = 0xF0 | c >> 18; utf8[n++] = 0x80 | (c >> 12 & 0x3F); utf8[n++] = 0x80 | (c >> 6 & 0x3F); utf8[n++] = 0x80 | (c & 0x3F); }
    }
    utf8[n] = 0;
    void *module = dlopen(utf8, RTLD_NOW | RTLD_LOCAL);
    if (!module) errno = access(utf8, F_OK) == 0 ? ENOEXEC : ENOENT;
    return module;
}

void *LoadLibraryEx(const uint16_t *path, void *file, unsigned int flags)
{
    return LoadLibraryExW(path, file, flags);
}

void *GetProcAddress(void *module, const char *name) { return module && name ? dlsym(module, name) : NULL; }

int FreeLibrary(void *module) { if (module) dlclose(module); return 1; }
