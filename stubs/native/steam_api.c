/* Stand-in for Steam's flat C API (steam_api64), which can't be had here: only the entry points the
   plug-in calls. One Steam user per process, from the environment: STEAM_STUB_DIR is the folder of
   one "Steam" shared by all its users on this machine, STEAM_STUB_ID this user's 64-bit id (unset:
   Steam isn't running) and STEAM_STUB_NAME the persona name. Every other user of the folder is a
   friend. Lobbies are small text files under lobbies/, users under users/ and invites under
   invites/; P2P packets go between the users' processes over loopback UDP. Call results and
   callbacks are read through manual dispatch, as the plug-in does. */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define APP_ID 480u
#define CALL_COMPLETED 703
#define LOBBY_CREATED 513
#define LOBBY_ENTER 504
#define LOBBY_MATCH_LIST 510
#define LOBBY_JOIN_REQUESTED 333
#define MAX_MEMBERS 16
#define MAX_DATA 16
#define MAX_LIST 64
#define MAX_PACKET 65000
#define LEAVE_MS 200   /* how long a leave takes to reach the other members through Steam's servers */

typedef struct { int user, callback; void *param; int size; } CallbackMsg;   /* CallbackMsg_t */
typedef struct { uint64_t call; int callback, size; } CallCompleted;          /* SteamAPICallCompleted_t */

typedef struct
{
    uint64_t owner, members[MAX_MEMBERS];
    int64_t left[MAX_MEMBERS];   /* when a member left (ms), 0 while it is in */
    int type, max, joinable, count, ndata;
    char keys[MAX_DATA][64], values[MAX_DATA][256];
} Lobby;

/* A queued callback (a call completion or an invite) and the finished calls' results. */
typedef struct Queued { int callback, size; unsigned char data[24]; struct Queued *next; } Queued;
typedef struct Result { uint64_t call; int callback, size, failed; unsigned char data[24]; struct Result *next; } Result;
/* A P2P packet waiting to be read. */
typedef struct Packet { uint64_t from; int channel, size; struct Packet *next; unsigned char data[]; } Packet;

static uint64_t me, in_lobby, list[MAX_LIST], next_call = 1;
static int sock = -1, listed;
static char dir[1024], filter_keys[MAX_DATA][64], filter_values[MAX_DATA][256];
static int nfilters;
static Queued *queue, *current;
static Result *results;
static Packet *packets;

static int64_t now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (int64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

static void path(char *out, const char *kind, uint64_t id)
{
    snprintf(out, 1200, "%s/%s/%llu", dir, kind, (unsigned long long)id);
}

/* This process's user in users/: "port lobby name", rewritten when the lobby changes. */
static void write_user(void)
{
    struct sockaddr_in a;
    socklen_t n = sizeof a;
    getsockname(sock, (struct sockaddr *)&a, &n);
    char p[1200];
    path(p, "users", me);
    FILE *f = fopen(p, "w");
    if (!f) return;
    const char *name = getenv("STEAM_STUB_NAME");
    fprintf(f, "%d %llu %s\n", ntohs(a.sin_port), (unsigned long long)in_lobby, name && *name ? name : "player");
    fclose(f);
}

static void leave_user(void)
{
    char p[1200];
    if (!me) return;
    path(p, "users", me);
    unlink(p);
}

/* Steam runs while STEAM_STUB_ID is set; the first time, this user joins the folder. */
static int running(void)
{
    const char *id = getenv("STEAM_STUB_ID"), *d = getenv("STEAM_STUB_DIR");
    if (!id || !*id) return 0;
    if (me) return 1;
    snprintf(dir, sizeof dir, "%s", d && *d ? d : "/tmp/steam-stub");
    const char *kinds[] = { "", "/users", "/lobbies", "/invites" };
    for (int i = 0; i < 4; i++)
    {
        char p[1200];
        snprintf(p, sizeof p, "%s%s", dir, kinds[i]);
        mkdir(p, 0777);
    }
    sock = socket(AF_INET, SOCK_DGRAM, 0);
    int big = 4 << 20;
    setsockopt(sock, SOL_SOCKET, SO_RCVBUF, &big, sizeof big);
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    bind(sock, (struct sockaddr *)&a, sizeof a);
    fcntl(sock, F_SETFL, O_NONBLOCK);
    me = strtoull(id, NULL, 10);
    write_user();
    atexit(leave_user);
    return 1;
}

/* A user's file: its P2P port, its lobby and its name; 0 when there is no such user. */
static int read_user(uint64_t id, int *port, uint64_t *lobby, char *name, size_t cap)
{
    char p[1200], line[512];
    path(p, "users", id);
    FILE *f = fopen(p, "r");
    if (!f) return 0;
    int ok = fgets(line, sizeof line, f) != NULL;
    fclose(f);
    unsigned long long l = 0;
    int pt = 0, used = 0;
    if (!ok || sscanf(line, "%d %llu %n", &pt, &l, &used) < 2) return 0;
    if (port) *port = pt;
    if (lobby) *lobby = l;
    if (name) { snprintf(name, cap, "%s", line + used); name[strcspn(name, "\n")] = 0; }
    return 1;
}

/* The whole Steam folder is locked while a lobby is read and written back. */
static int lock_all(void)
{
    char p[1200];
    snprintf(p, sizeof p, "%s/lock", dir);
    int fd = open(p, O_CREAT | O_RDWR, 0666);
    if (fd >= 0) flock(fd, LOCK_EX);
    return fd;
}

static void unlock_all(int fd)
{
    if (fd >= 0) close(fd);
}

static int load_lobby(uint64_t id, Lobby *l)
{
    char p[1200], line[512];
    memset(l, 0, sizeof *l);
    path(p, "lobbies", id);
    FILE *f = fopen(p, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
    {
        unsigned long long v;
        long long left = 0;
        line[strcspn(line, "\n")] = 0;
        if (sscanf(line, "owner %llu", &v) == 1) l->owner = v;
        else if (sscanf(line, "type %d", &l->type) == 1 || sscanf(line, "max %d", &l->max) == 1
                 || sscanf(line, "joinable %d", &l->joinable) == 1) continue;
        else if (sscanf(line, "member %llu %lld", &v, &left) >= 1 && l->count < MAX_MEMBERS)
        {
            l->left[l->count] = left;
            l->members[l->count++] = v;
        }
        else if (!strncmp(line, "data ", 5) && l->ndata < MAX_DATA)
        {
            char *eq = strchr(line + 5, '=');
            if (!eq) continue;
            *eq = 0;
            snprintf(l->keys[l->ndata], 64, "%.63s", line + 5);
            snprintf(l->values[l->ndata++], 256, "%s", eq + 1);
        }
    }
    fclose(f);
    /* a member who left is gone for itself at once, for the others once the leave reached them */
    int n = 0;
    for (int i = 0; i < l->count; i++)
        if (!l->left[i] || (l->members[i] != me && now_ms() - l->left[i] < LEAVE_MS))
        {
            l->left[n] = l->left[i];
            l->members[n++] = l->members[i];
        }
    l->count = n;
    int owner_in = 0;
    for (int i = 0; i < n; i++) owner_in |= l->members[i] == l->owner;
    if (!owner_in) l->owner = n ? l->members[0] : 0;
    return 1;
}

/* Writes the lobby back, or removes it once nobody is left; 0 when it can't be written. */
static int save_lobby(uint64_t id, const Lobby *l)
{
    char p[1200];
    path(p, "lobbies", id);
    if (l->count == 0) return unlink(p) == 0;
    FILE *f = fopen(p, "w");
    if (!f) return 0;
    fprintf(f, "owner %llu\ntype %d\nmax %d\njoinable %d\n", (unsigned long long)l->owner, l->type, l->max, l->joinable);
    for (int i = 0; i < l->count; i++) fprintf(f, "member %llu %lld\n", (unsigned long long)l->members[i], (long long)l->left[i]);
    for (int i = 0; i < l->ndata; i++) fprintf(f, "data %s=%s\n", l->keys[i], l->values[i]);
    return fclose(f) == 0;
}

static const char *lobby_data(const Lobby *l, const char *key)
{
    for (int i = 0; i < l->ndata; i++)
        if (!strcmp(l->keys[i], key)) return l->values[i];
    return "";
}

static void set_in_lobby(uint64_t lobby)
{
    in_lobby = lobby;
    write_user();
}

static void enqueue(int callback, const void *data, int size)
{
    Queued *q = calloc(1, sizeof *q), **end = &queue;
    q->callback = callback;
    q->size = size;
    memcpy(q->data, data, size);
    while (*end) end = &(*end)->next;
    *end = q;
}

/* Every call finishes at once: its result is kept and its completion waits for the next frame. */
static uint64_t finish(int callback, const void *data, int size, int failed)
{
    Result *r = calloc(1, sizeof *r);
    r->call = next_call++;
    r->callback = callback;
    r->size = failed ? 0 : size;
    r->failed = failed;
    if (!failed) memcpy(r->data, data, size);
    r->next = results;
    results = r;
    CallCompleted done = { r->call, callback, size };
    enqueue(CALL_COMPLETED, &done, sizeof done);
    return r->call;
}

/* ---- interfaces: any non-zero pointer will do while Steam runs ---- */

static int iface;
void *SteamAPI_SteamNetworking_v006(void) { return running() ? &iface : NULL; }
void *SteamAPI_SteamMatchmaking_v009(void) { return running() ? &iface : NULL; }
void *SteamAPI_SteamUser_v021(void) { return running() ? &iface : NULL; }
void *SteamAPI_SteamUtils_v010(void) { return running() ? &iface : NULL; }
void *SteamAPI_SteamFriends_v017(void) { return running() ? &iface : NULL; }

uint64_t SteamAPI_ISteamUser_GetSteamID(void *self) { (void)self; return running() ? me : 0; }
uint32_t SteamAPI_ISteamUtils_GetAppID(void *self) { (void)self; return APP_ID; }

/* ---- friends ---- */

static char name_buf[4][256];
static int name_next;

const char *SteamAPI_ISteamFriends_GetPersonaName(void *self)
{
    (void)self;
    const char *name = getenv("STEAM_STUB_NAME");
    return name && *name ? name : "player";
}

/* "[unknown]" for somebody who isn't a user of this Steam. */
const char *SteamAPI_ISteamFriends_GetFriendPersonaName(void *self, uint64_t id)
{
    (void)self;
    char *out = name_buf[name_next++ % 4];
    if (!running() || !read_user(id, NULL, NULL, out, 256)) snprintf(out, 256, "[unknown]");
    return out;
}

/* The other users of the folder, in id order. */
static int friends(uint64_t *out, int cap)
{
    int n = 0;
    char p[1200];
    snprintf(p, sizeof p, "%s/users", dir);
    DIR *d = running() ? opendir(p) : NULL;
    if (!d) return 0;
    for (struct dirent *e; (e = readdir(d)) && n < cap;)
    {
        uint64_t id = strtoull(e->d_name, NULL, 10);
        if (id == 0 || id == me) continue;
        int at = n++;
        while (at > 0 && out[at - 1] > id) { out[at] = out[at - 1]; at--; }
        out[at] = id;
    }
    closedir(d);
    return n;
}

int SteamAPI_ISteamFriends_GetFriendCount(void *self, int flags)
{
    (void)self; (void)flags;
    uint64_t all[MAX_LIST];
    return friends(all, MAX_LIST);
}

uint64_t SteamAPI_ISteamFriends_GetFriendByIndex(void *self, int i, int flags)
{
    (void)self; (void)flags;
    uint64_t all[MAX_LIST];
    return i >= 0 && i < friends(all, MAX_LIST) ? all[i] : 0;
}

/* FriendGameInfo_t: game id at 0 (the app id in its low 24 bits), the friend's lobby at 16. */
int SteamAPI_ISteamFriends_GetFriendGamePlayed(void *self, uint64_t id, unsigned char *info)
{
    (void)self;
    uint64_t lobby, game = APP_ID;
    if (!running() || !read_user(id, NULL, &lobby, NULL, 0)) return 0;
    memset(info, 0, 24);
    memcpy(info, &game, 8);
    memcpy(info + 16, &lobby, 8);
    return 1;
}

/* Stands in for the overlay's invite dialog: the invite reaches every friend. */
void SteamAPI_ISteamFriends_ActivateGameOverlayInviteDialog(void *self, uint64_t lobby)
{
    (void)self;
    uint64_t all[MAX_LIST];
    int n = friends(all, MAX_LIST);
    for (int i = 0; i < n; i++)
    {
        char p[1200];
        path(p, "invites", all[i]);
        FILE *f = fopen(p, "a");
        if (!f) continue;
        fprintf(f, "%llu %llu\n", (unsigned long long)lobby, (unsigned long long)me);
        fclose(f);
    }
}

/* ---- matchmaking ---- */

uint64_t SteamAPI_ISteamMatchmaking_CreateLobby(void *self, int type, int max)
{
    (void)self;
    struct { int32_t result; uint32_t pad; uint64_t lobby; } created = { 1, 0, 0 };
    if (!running()) return 0;
    int fd = lock_all();
    Lobby l = { .owner = me, .type = type, .max = max < MAX_MEMBERS ? max : MAX_MEMBERS, .joinable = 1, .count = 1 };
    l.members[0] = me;
    created.lobby = 0x0186000000000000ull | ((uint64_t)getpid() << 16) | (next_call & 0xffff);
    int ok = save_lobby(created.lobby, &l);
    unlock_all(fd);
    if (ok) set_in_lobby(created.lobby);
    return finish(LOBBY_CREATED, &created, 16, !ok);
}

/* LobbyEnter_t: the lobby at 0, the response at 16 (1 success, 2 gone, 3 not allowed, 4 full). */
uint64_t SteamAPI_ISteamMatchmaking_JoinLobby(void *self, uint64_t lobby)
{
    (void)self;
    struct { uint64_t lobby; uint32_t permissions; uint8_t locked, pad[3]; uint32_t response, pad2; } enter = { lobby, 0, 0, {0}, 2, 0 };
    if (!running()) return 0;
    int fd = lock_all();
    Lobby l;
    if (load_lobby(lobby, &l))
    {
        int member = 0;
        for (int i = 0; i < l.count; i++) member |= l.members[i] == me;
        enter.response = member ? 1 : !l.joinable ? 3 : l.count >= l.max ? 4 : 1;
        if (enter.response == 1 && !member) { l.members[l.count++] = me; save_lobby(lobby, &l); }
    }
    unlock_all(fd);
    if (enter.response == 1) set_in_lobby(lobby);
    return finish(LOBBY_ENTER, &enter, 24, 0);
}

/* Leaving hands the lobby to the next member once the leave reached them; the last one out
   removes it. */
void SteamAPI_ISteamMatchmaking_LeaveLobby(void *self, uint64_t lobby)
{
    (void)self;
    uint64_t self_id = me;
    if (!running()) return;
    int fd = lock_all();
    me = 0;   /* read the lobby as the others see it */
    Lobby l;
    if (load_lobby(lobby, &l))
    {
        int others = 0;
        for (int i = 0; i < l.count; i++)
        {
            if (l.members[i] == self_id) l.left[i] = now_ms();
            others += !l.left[i];
        }
        if (!others) l.count = 0;
        save_lobby(lobby, &l);
    }
    me = self_id;
    unlock_all(fd);
    if (in_lobby == lobby) set_in_lobby(0);
}

void SteamAPI_ISteamMatchmaking_AddRequestLobbyListStringFilter(void *self, const char *key, const char *value, int cmp)
{
    (void)self; (void)cmp;   /* only "equal" is asked for */
    if (nfilters >= MAX_DATA) return;
    snprintf(filter_keys[nfilters], 64, "%s", key);
    snprintf(filter_values[nfilters++], 256, "%s", value);
}

void SteamAPI_ISteamMatchmaking_AddRequestLobbyListDistanceFilter(void *self, int filter)
{
    (void)self; (void)filter;   /* every user is on this machine */
}

/* The public, joinable lobbies with room whose data matches the filters added before it. */
uint64_t SteamAPI_ISteamMatchmaking_RequestLobbyList(void *self)
{
    (void)self;
    if (!running()) return 0;
    char p[1200];
    snprintf(p, sizeof p, "%s/lobbies", dir);
    int fd = lock_all();
    DIR *d = opendir(p);
    listed = 0;
    for (struct dirent *e; d && (e = readdir(d)) && listed < MAX_LIST;)
    {
        uint64_t id = strtoull(e->d_name, NULL, 10);
        Lobby l;
        if (!id || !load_lobby(id, &l) || l.type != 2 || !l.joinable || l.count >= l.max) continue;
        int match = 1;
        for (int i = 0; i < nfilters; i++) match &= !strcmp(lobby_data(&l, filter_keys[i]), filter_values[i]);
        if (match) list[listed++] = id;
    }
    if (d) closedir(d);
    unlock_all(fd);
    nfilters = 0;
    uint32_t count = listed;
    return finish(LOBBY_MATCH_LIST, &count, 4, d == NULL);
}

uint64_t SteamAPI_ISteamMatchmaking_GetLobbyByIndex(void *self, int i)
{
    (void)self;
    return i >= 0 && i < listed ? list[i] : 0;
}

static Lobby *peek(uint64_t lobby)
{
    static Lobby l;
    if (!running()) return NULL;
    int fd = lock_all();
    int ok = load_lobby(lobby, &l);
    unlock_all(fd);
    return ok ? &l : NULL;
}

int SteamAPI_ISteamMatchmaking_GetNumLobbyMembers(void *self, uint64_t lobby)
{
    (void)self;
    Lobby *l = peek(lobby);
    return l ? l->count : 0;
}

uint64_t SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex(void *self, uint64_t lobby, int i)
{
    (void)self;
    Lobby *l = peek(lobby);
    return l && i >= 0 && i < l->count ? l->members[i] : 0;
}

uint64_t SteamAPI_ISteamMatchmaking_GetLobbyOwner(void *self, uint64_t lobby)
{
    (void)self;
    Lobby *l = peek(lobby);
    return l ? l->owner : 0;
}

const char *SteamAPI_ISteamMatchmaking_GetLobbyData(void *self, uint64_t lobby, const char *key)
{
    (void)self;
    Lobby *l = peek(lobby);
    char *out = name_buf[name_next++ % 4];
    snprintf(out, 256, "%s", l ? lobby_data(l, key) : "");
    return out;
}

/* Only the owner changes a lobby. */
static int change(uint64_t lobby, const char *key, const char *value, int joinable)
{
    Lobby l;
    if (!running()) return 0;
    int fd = lock_all(), ok = load_lobby(lobby, &l) && l.owner == me;
    if (ok && key)
    {
        int i = 0;
        while (i < l.ndata && strcmp(l.keys[i], key)) i++;
        if (i == MAX_DATA) ok = 0;
        else
        {
            snprintf(l.keys[i], 64, "%s", key);
            snprintf(l.values[i], 256, "%s", value);
            if (i == l.ndata) l.ndata++;
        }
    }
    else if (ok) l.joinable = joinable;
    ok = ok && save_lobby(lobby, &l);
    unlock_all(fd);
    return ok;
}

int SteamAPI_ISteamMatchmaking_SetLobbyData(void *self, uint64_t lobby, const char *key, const char *value)
{
    (void)self;
    return change(lobby, key, value, 0);
}

int SteamAPI_ISteamMatchmaking_SetLobbyJoinable(void *self, uint64_t lobby, int joinable)
{
    (void)self;
    return change(lobby, NULL, NULL, joinable != 0);
}

/* ---- manual dispatch ---- */

int SteamAPI_GetHSteamPipe(void) { return running() ? 1 : 0; }

/* Takes this frame's invites: each becomes a GameLobbyJoinRequested (lobby at 0, friend at 8). */
void SteamAPI_ManualDispatch_RunFrame(int pipe)
{
    char p[1200], line[128];
    if (!pipe || !running()) return;
    path(p, "invites", me);
    FILE *f = fopen(p, "r");
    if (!f) return;
    unlink(p);
    unsigned long long lobby, from;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "%llu %llu", &lobby, &from) == 2)
        {
            uint64_t req[2] = { lobby, from };
            enqueue(LOBBY_JOIN_REQUESTED, req, sizeof req);
        }
    fclose(f);
}

int SteamAPI_ManualDispatch_GetNextCallback(int pipe, CallbackMsg *msg)
{
    if (!pipe || !queue) return 0;
    current = queue;
    msg->user = 1;
    msg->callback = current->callback;
    msg->param = current->data;
    msg->size = current->size;
    return 1;
}

void SteamAPI_ManualDispatch_FreeLastCallback(int pipe)
{
    (void)pipe;
    if (!current || current != queue) return;
    queue = current->next;
    free(current);
    current = NULL;
}

/* Hands over a finished call's result once; false for a call it doesn't know (or knows no more). */
int SteamAPI_ManualDispatch_GetAPICallResult(int pipe, uint64_t call, void *out, int size, int callback, uint8_t *failed)
{
    (void)pipe;
    for (Result **r = &results; *r; r = &(*r)->next)
    {
        if ((*r)->call != call) continue;
        Result *found = *r;
        *r = found->next;
        *failed = found->failed || found->callback != callback;
        if (!*failed) memcpy(out, found->data, found->size < size ? found->size : size);
        free(found);
        return 1;
    }
    return 0;
}

/* ---- P2P over loopback UDP: each datagram is the sender's id, the channel, then the data ---- */

static void receive(void)
{
    static unsigned char buf[MAX_PACKET + 12];
    ssize_t n;
    while (sock >= 0 && (n = recv(sock, buf, sizeof buf, 0)) >= 12)
    {
        Packet *p = malloc(sizeof *p + n - 12), **end = &packets;
        memcpy(&p->from, buf, 8);
        memcpy(&p->channel, buf + 8, 4);
        p->size = (int)n - 12;
        memcpy(p->data, buf + 12, p->size);
        p->next = NULL;
        while (*end) end = &(*end)->next;
        *end = p;
    }
}

static Packet **first_on(int channel)
{
    Packet **p = &packets;
    while (*p && (*p)->channel != channel) p = &(*p)->next;
    return p;
}

int SteamAPI_ISteamNetworking_SendP2PPacket(void *self, uint64_t to, const void *data, uint32_t size, int type, int channel)
{
    (void)self; (void)type;   /* loopback loses nothing while the receiver's buffer has room */
    int port;
    if (!running() || size > MAX_PACKET || !read_user(to, &port, NULL, NULL, 0)) return 0;
    static unsigned char buf[MAX_PACKET + 12];
    memcpy(buf, &me, 8);
    memcpy(buf + 8, &channel, 4);
    memcpy(buf + 12, data, size);
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(port), .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    return sendto(sock, buf, size + 12, 0, (struct sockaddr *)&a, sizeof a) == (ssize_t)size + 12;
}

int SteamAPI_ISteamNetworking_IsP2PPacketAvailable(void *self, uint32_t *size, int channel)
{
    (void)self;
    if (!running()) return 0;
    receive();
    Packet *p = *first_on(channel);
    if (p) *size = p->size;
    return p != NULL;
}

int SteamAPI_ISteamNetworking_ReadP2PPacket(void *self, void *dest, uint32_t cap, uint32_t *size, uint64_t *from, int channel)
{
    (void)self;
    Packet **at = first_on(channel), *p = *at;
    if (!p) return 0;
    *at = p->next;
    *size = p->size;
    *from = p->from;
    memcpy(dest, p->data, (uint32_t)p->size < cap ? (uint32_t)p->size : cap);
    free(p);
    return 1;
}

int SteamAPI_ISteamNetworking_AcceptP2PSessionWithUser(void *self, uint64_t id)
{
    (void)self; (void)id;   /* packets are taken from anybody; the plug-in chooses whom to hear */
    return running();
}

/* Closing a session drops what that user sent and nobody read yet. */
int SteamAPI_ISteamNetworking_CloseP2PSessionWithUser(void *self, uint64_t id)
{
    (void)self;
    for (Packet **p = &packets; *p;)
    {
        if ((*p)->from != id) { p = &(*p)->next; continue; }
        Packet *gone = *p;
        *p = gone->next;
        free(gone);
    }
    return running();
}
