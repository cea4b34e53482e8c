/* Stand-in for Steam's steamclient64.dll (built as an ELF file with that name), used by
   unMuteDota's presence reader: CreateInterface hands out the path of presence.txt beside it. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

static char presence_path[4096];

void *CreateInterface(const char *version, int *error)
{
    Dl_info self;
    if (!version || strcmp(version, "SteamClient023") != 0 || !dladdr((void *)CreateInterface, &self)) {
        if (error) *error = 1;
        return NULL;
    }
    const char *slash = strrchr(self.dli_fname, '/');
    int dir = slash ? (int)(slash - self.dli_fname) : 1;
    snprintf(presence_path, sizeof presence_path, "%.*s/presence.txt", dir, slash ? self.dli_fname : ".");
    if (error) *error = 0;
    return presence_path;
}
