/*
 * Stand-in for Steam's flat C API (steam_api64.dll), for running the launcher's Steam code on a
 * machine without Steam. It is not Steam: it exports only what the launcher resolves and keeps
 * its state in memory, read at init from steam_stub.txt in the current folder (the game folder,
 * which the launcher sets):
 *
 *   signedin 1                       signed in to Steam (0: offline)
 *   dlc 2968040                      a DLC app id that is owned and installed (one a line)
 *   workshop /abs/path/content/221100  the Workshop folder (before the items)
 *   item 1559212036 1048576          a Workshop item and its size in bytes (one a line)
 *   server 127.0.0.1 2302 27016 12 60 35 1 Name|map|tags
 *                                    Steam's server list: ip, game and query ports, players,
 *                                    max players, ping, password, then name, map and tags
 *
 * The app id is the one the launcher set in SteamAppId; where that can't be read from the
 * native environment (.NET on Linux keeps its own copy), steam_appid.txt in the current folder
 * gives it, as it does for Steam's own developer builds.
 *
 * An item whose folder exists is subscribed and installed. Subscribe and unsubscribe calls
 * complete on the next SteamAPI_RunCallbacks; each pump moves a download on by half its size
 * until its folder is made. The server list is handed to the launcher's response object from the
 * pump, through its table of functions.
 *
 * Built by the test project with the machine's cc: cc -shared -fPIC -o steam_api64.dll steam_api.c
 */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_ITEMS 64
#define MAX_CALLS 64
#define MAX_SERVERS 64
#define SUBSCRIBE_CALLBACK 1313
#define UNSUBSCRIBE_CALLBACK 1315

enum { SUBSCRIBED = 1, INSTALLED = 4, DOWNLOADING = 16 };

typedef struct { uint64_t id, size, downloaded; int subscribed, downloading; } Item;
typedef struct { uint64_t item; int callback, done, result; } Call;
typedef struct { int32_t result; uint64_t item; } SubscriptionResult;

#pragma pack(push, 4)
typedef struct {
    uint16_t connection_port, query_port;
    uint32_t ip;
    int32_t ping;
    uint8_t responded, do_not_refresh;
    char folder[32], map[32], description[64];
    uint32_t app_id;
    int32_t players, capacity, bots;
    uint8_t password, secure;
    uint32_t last_played;
    int32_t version;
    char name[64], tags[128];
} ServerItem;
#pragma pack(pop)

typedef void (*ServerCallback)(void *self, void *request, int value);

static int signed_in;
static uint32_t app_id;
static uint32_t dlc[16];
static int dlc_count;
static char workshop[4096];
static Item items[MAX_ITEMS];
static int item_count;
static Call calls[MAX_CALLS];
static int call_count;
static ServerItem servers[MAX_SERVERS];
static int server_count;
static void *list_response;
static int list_pending;
static char utils, user, apps, ugc, matchmaking;

static int installed(uint64_t id, char *path, size_t length)
{
    char folder[4200];
    struct stat info;
    snprintf(path ? path : folder, path ? length : sizeof folder, "%s/%llu", workshop, (unsigned long long)id);
    return stat(path ? path : folder, &info) == 0 && S_ISDIR(info.st_mode);
}

static Item *find(uint64_t id)
{
    for (int i = 0; i < item_count; i++)
        if (items[i].id == id) return &items[i];
    if (item_count == MAX_ITEMS) return NULL;
    items[item_count] = (Item){ .id = id, .subscribed = installed(id, NULL, 0) };
    return &items[item_count++];
}

static void read_server(const char *line)
{
    char ip[16], text[512];
    int players, capacity, ping, password;
    unsigned short game_port, query_port;
    struct in_addr address;
    if (server_count == MAX_SERVERS ||
        sscanf(line, "server %15s %hu %hu %d %d %d %d %511[^\n]", ip, &game_port, &query_port, &players, &capacity,
               &ping, &password, text) != 8 || inet_pton(AF_INET, ip, &address) != 1)
        return;
    ServerItem *server = &servers[server_count++];
    *server = (ServerItem){ .connection_port = game_port, .query_port = query_port, .ip = ntohl(address.s_addr),
                            .ping = ping, .responded = 1, .app_id = app_id, .players = players,
                            .capacity = capacity, .password = (uint8_t)password };
    char *map = strchr(text, '|'), *tags = map ? strchr(map + 1, '|') : NULL;
    if (map) *map++ = 0;
    if (tags) *tags++ = 0;
    snprintf(server->name, sizeof server->name, "%s", text);
    snprintf(server->map, sizeof server->map, "%s", map ? map : "");
    snprintf(server->tags, sizeof server->tags, "%s", tags ? tags : "");
}

EXPORT int SteamAPI_InitFlat(char *message)
{
    signed_in = dlc_count = item_count = call_count = server_count = list_pending = 0;
    workshop[0] = 0;
    const char *variable = getenv("SteamAppId");
    FILE *file = variable ? NULL : fopen("steam_appid.txt", "r");
    app_id = variable ? (uint32_t)strtoul(variable, NULL, 10) : 0;
    if (file) {
        if (fscanf(file, "%u", &app_id) != 1) app_id = 0;
        fclose(file);
    }
    file = fopen("steam_stub.txt", "r");
    if (!file) {
        snprintf(message, 1024, "No steam_stub.txt in the current folder.");
        return 1;
    }
    char line[1024];
    unsigned long long id, size;
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (sscanf(line, "signedin %d", &signed_in) == 1) continue;
        if (dlc_count < 16 && sscanf(line, "dlc %u", &dlc[dlc_count]) == 1) dlc_count++;
        else if (strncmp(line, "workshop ", 9) == 0) snprintf(workshop, sizeof workshop, "%s", line + 9);
        else if (sscanf(line, "item %llu %llu", &id, &size) == 2) {
            Item *item = find(id);
            if (item) item->size = size;
        }
        else read_server(line);
    }
    fclose(file);
    return 0;
}

EXPORT void SteamAPI_Shutdown(void) {}

EXPORT void *SteamAPI_SteamUtils_v010(void) { return &utils; }
EXPORT void *SteamAPI_SteamUser_v023(void) { return &user; }
EXPORT void *SteamAPI_SteamApps_v008(void) { return &apps; }
EXPORT void *SteamAPI_SteamUGC_v020(void) { return &ugc; }
EXPORT void *SteamAPI_SteamMatchmakingServers_v002(void) { return &matchmaking; }

EXPORT uint32_t SteamAPI_ISteamUtils_GetAppID(void *self) { return app_id; }
EXPORT uint8_t SteamAPI_ISteamUser_BLoggedOn(void *self) { return signed_in != 0; }

EXPORT uint8_t SteamAPI_ISteamApps_BIsDlcInstalled(void *self, uint32_t app)
{
    for (int i = 0; i < dlc_count; i++)
        if (dlc[i] == app) return 1;
    return 0;
}

EXPORT uint32_t SteamAPI_ISteamUGC_GetItemState(void *self, uint64_t id)
{
    Item *item = find(id);
    if (!item) return 0;
    return (item->subscribed ? SUBSCRIBED : 0) | (installed(id, NULL, 0) ? INSTALLED : 0) |
           (item->downloading ? DOWNLOADING : 0);
}

EXPORT uint8_t SteamAPI_ISteamUGC_GetItemInstallInfo(void *self, uint64_t id, uint64_t *size, char *folder,
                                                     uint32_t length, uint32_t *timestamp)
{
    Item *item = find(id);
    *size = item ? item->size : 0;
    *timestamp = 0;
    return installed(id, folder, length);
}

EXPORT uint8_t SteamAPI_ISteamUGC_GetItemDownloadInfo(void *self, uint64_t id, uint64_t *downloaded, uint64_t *total)
{
    Item *item = find(id);
    if (!item || !item->downloading) return 0;
    *downloaded = item->downloaded;
    *total = item->size;
    return 1;
}

static uint64_t start_call(uint64_t id, int callback)
{
    if (call_count == MAX_CALLS) return 0;
    calls[call_count] = (Call){ .item = id, .callback = callback };
    return (uint64_t)++call_count;
}

EXPORT uint64_t SteamAPI_ISteamUGC_SubscribeItem(void *self, uint64_t id) { return start_call(id, SUBSCRIBE_CALLBACK); }
EXPORT uint64_t SteamAPI_ISteamUGC_UnsubscribeItem(void *self, uint64_t id) { return start_call(id, UNSUBSCRIBE_CALLBACK); }

EXPORT uint8_t SteamAPI_ISteamUGC_DownloadItem(void *self, uint64_t id, uint8_t high_priority)
{
    Item *item = find(id);
    if (!item || !item->subscribed) return 0;
    item->downloading = !installed(id, NULL, 0);
    return 1;
}

EXPORT uint8_t SteamAPI_ISteamUtils_IsAPICallCompleted(void *self, uint64_t call, uint8_t *failed)
{
    *failed = 0;
    return call >= 1 && call <= (uint64_t)call_count && calls[call - 1].done;
}

EXPORT uint8_t SteamAPI_ISteamUtils_GetAPICallResult(void *self, uint64_t call, void *result, int size, int callback,
                                                     uint8_t *failed)
{
    *failed = 0;
    if (!SteamAPI_ISteamUtils_IsAPICallCompleted(self, call, failed) || calls[call - 1].callback != callback ||
        size < (int)sizeof(SubscriptionResult))
        return 0;
    *(SubscriptionResult *)result = (SubscriptionResult){ calls[call - 1].result, calls[call - 1].item };
    return 1;
}

EXPORT void *SteamAPI_ISteamMatchmakingServers_RequestInternetServerList(void *self, uint32_t app, void **filters,
                                                                         uint32_t count, void *response)
{
    list_response = response;
    list_pending = app == app_id;
    return list_pending ? (void *)1 : NULL;
}

EXPORT ServerItem *SteamAPI_ISteamMatchmakingServers_GetServerDetails(void *self, void *request, int index)
{
    return index >= 0 && index < server_count ? &servers[index] : NULL;
}

EXPORT void SteamAPI_ISteamMatchmakingServers_CancelQuery(void *self, void *request) { list_pending = 0; }
EXPORT void SteamAPI_ISteamMatchmakingServers_ReleaseRequest(void *self, void *request) { list_pending = 0; }

EXPORT void SteamAPI_RunCallbacks(void)
{
    char folder[4200];
    for (int i = 0; i < item_count; i++) {
        Item *item = &items[i];
        if (!item->downloading) continue;
        item->downloaded += item->size / 2 + 1;
        if (item->downloaded < item->size) continue;
        item->downloaded = item->size;
        item->downloading = 0;
        installed(item->id, folder, sizeof folder);
        mkdir(folder, 0755);
    }
    for (int i = 0; i < call_count; i++) {
        Call *call = &calls[i];
        Item *item = find(call->item);
        if (call->done || !item) continue;
        call->done = 1;
        if (call->callback == SUBSCRIBE_CALLBACK) {
            item->subscribed = 1;
            item->downloading = !installed(item->id, NULL, 0);
            call->result = 1;
        } else {
            call->result = item->subscribed ? 1 : 2;
            item->subscribed = item->downloading = 0;
        }
    }
    if (list_pending) {
        list_pending = 0;
        ServerCallback *table = *(ServerCallback **)list_response;
        for (int i = 0; i < server_count; i++) table[0](list_response, (void *)1, i);
        table[2](list_response, (void *)1, server_count ? 0 : 2);
    }
}
