/* Stand-in for Steam's steam_api64.dll (built as an ELF file with that name), used by
   unMuteDota's presence reader; answers come from presence.txt (key=value lines), re-read on
   every call. Every interface pointer is the presence.txt path from the steamclient stand-in. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

static __thread char answer[1024];

/* Copies the value of key from the file at path into answer; returns 1 when found. */
static int lookup(const void *path, const char *key)
{
    char line[1024]; int found = 0;
    FILE *f = path ? fopen((const char *)path, "r") : NULL;
    answer[0] = 0;
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *eq = strchr(line, '=');
        if (line[0] == '#' || !eq) continue;
        *eq = 0;
        if (strcmp(line, key) == 0) { snprintf(answer, sizeof answer, "%s", eq + 1); found = 1; }
    }
    fclose(f);
    return found;
}

static uint64_t steam_id(const void *path) { return lookup(path, "steamid") ? strtoull(answer, NULL, 10) : 0; }

int SteamAPI_ISteamClient_CreateSteamPipe(void *client) { return client ? 1 : 0; }

int SteamAPI_ISteamClient_ConnectToGlobalUser(void *client, int pipe)
{
    (void)pipe;
    return steam_id(client) ? 1 : 0;
}

void *SteamAPI_ISteamClient_GetISteamUser(void *client, int user, int pipe, const char *version)
{
    (void)user; (void)pipe;
    return version && strcmp(version, "SteamUser023") == 0 ? client : NULL;
}

void *SteamAPI_ISteamClient_GetISteamFriends(void *client, int user, int pipe, const char *version)
{
    (void)user; (void)pipe;
    return version && strcmp(version, "SteamFriends018") == 0 ? client : NULL;
}

uint64_t SteamAPI_ISteamUser_GetSteamID(void *user) { return steam_id(user); }

const char *SteamAPI_ISteamFriends_GetPersonaName(void *friends)
{
    lookup(friends, "name");
    return answer;
}

/* Only the signed-in account's presence is known; steamid and name are not presence keys. */
const char *SteamAPI_ISteamFriends_GetFriendRichPresence(void *friends, uint64_t id, const char *key)
{
    if (!key || strcmp(key, "steamid") == 0 || strcmp(key, "name") == 0 || id != steam_id(friends)) answer[0] = 0;
    else lookup(friends, key);
    return answer;
}

unsigned char SteamAPI_ISteamClient_BReleaseSteamPipe(void *client, int pipe) { (void)client; (void)pipe; return 1; }

void SteamAPI_ISteamClient_ReleaseUser(void *client, int pipe, int user) { (void)client; (void)pipe; (void)user; }
