/* Stand-in for the Windows advapi32 calls the product P/Invokes.
   Event log: RegisterEventSource, ReportEvent and DeregisterEventSource append one line per event
   (time, source, type, event id, strings) to <source>.log in the folder named by EVENTLOG_DIR,
   else the temp folder.
   Registry notification: RegOpenKeyEx, RegNotifyChangeKeyValue and RegCloseKey work on Mono's
   registry folder (MONO_REGISTRY_PATH, else /etc/mono/registry). As Windows does with
   fAsynchronous, the given event is signalled once when a file in the key's folder or below
   changes. The event is a Mono wait handle, so it is set through Mono's embedding API. */
#define _GNU_SOURCE
#include "common.h"
#include <ctype.h>
#include <dirent.h>
#include <dlfcn.h>
#include <pthread.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define MAX_SOURCES 256

/* ---- event log ---- */
static pthread_mutex_t s_lock = PTHREAD_MUTEX_INITIALIZER;
static char *s_sources[MAX_SOURCES];

uint32_t RegisterEventSource(const char *server, const char *source)
{
    uint32_t i;
    (void)server;
    if (source == NULL || *source == 0) return 0;
    pthread_mutex_lock(&s_lock);
    for (i = 0; i < MAX_SOURCES && s_sources[i] != NULL; i++) ;
    if (i < MAX_SOURCES) s_sources[i] = strdup(source);
    pthread_mutex_unlock(&s_lock);
    return i < MAX_SOURCES ? i + 1 : 0;
}

int DeregisterEventSource(uint32_t handle)
{
    int ok = 0;
    pthread_mutex_lock(&s_lock);
    if (handle >= 1 && handle <= MAX_SOURCES && s_sources[handle - 1] != NULL) {
        free(s_sources[handle - 1]);
        s_sources[handle - 1] = NULL;
        ok = 1;
    }
    pthread_mutex_unlock(&s_lock);
    return ok;
}

static const char *event_type_name(uint16_t type)
{
    switch (type) {
    case 0x0000: return "Success";
    case 0x0001: return "Error";
    case 0x0002: return "Warning";
    case 0x0004: return "Information";
    case 0x0008: return "AuditSuccess";
    case 0x0010: return "AuditFailure";
    default: return "Unknown";
    }
}

int ReportEvent(uint32_t handle, uint16_t type, uint16_t category, uint32_t eventId, void *sid,
                uint16_t numStrings, uint32_t dataSize, const char **strings, void *rawData)
{
    const char *dir = getenv("EVENTLOG_DIR");
    char path[4096], stamp[32];
    FILE *f;
    int i, ok = 0;
    (void)category; (void)sid; (void)dataSize; (void)rawData;
    if (dir == NULL || *dir == 0) dir = getenv("TMPDIR");
    if (dir == NULL || *dir == 0) dir = "/tmp";
    pthread_mutex_lock(&s_lock);
    if (handle >= 1 && handle <= MAX_SOURCES && s_sources[handle - 1] != NULL) {
        snprintf(path, sizeof path, "%s/%s.log", dir, s_sources[handle - 1]);
        if ((f = fopen(path, "a")) != NULL) {
            time_stamp(stamp, sizeof stamp);
            fprintf(f, "%s\t%s\t%s\t0x%08X", stamp, s_sources[handle - 1], event_type_name(type), eventId);
            for (i = 0; i < numStrings && strings != NULL; i++) fprintf(f, "\t%s", strings[i] ? strings[i] : "");
            fputc('\n', f);
            fclose(f);
            ok = 1;
        }
    }
    pthread_mutex_unlock(&s_lock);
    return ok;
}

/* ---- registry change notification ---- */
typedef struct {
    char *path;
    void *event;
    int subtree;
    volatile int stop;
    int running;
    pthread_t thread;
} reg_key;

static const char *hive_folder(intptr_t hive)
{
    switch ((uint32_t)hive) {
    case 0x80000000u: return "ClassesRoot";
    case 0x80000001u: return "CurrentUser";
    case 0x80000002u: return "LocalMachine";
    case 0x80000003u: return "Users";
    case 0x80000005u: return "CurrentConfig";
    default: return NULL;
    }
}

int RegOpenKeyEx(intptr_t hive, const char *subKey, uint32_t options, int sam, void **result)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    const char *folder = hive_folder(hive);
    char path[4096];
    size_t n, i;
    struct stat st;
    reg_key *key;
    (void)options; (void)sam;
    *result = NULL;
    if (folder == NULL) return ERROR_INVALID_HANDLE;
    if (root == NULL || *root == 0) root = "/etc/mono/registry";
    n = (size_t)snprintf(path, sizeof path, "%s/%s/", root, folder);
    for (i = 0; subKey != NULL && subKey[i] && n + 1 < sizeof path; i++)
        path[n++] = subKey[i] == '\\' ? '/' : (char)tolower((unsigned char)subKey[i]);
    path[n] = 0;
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode)) return ERROR_FILE_NOT_FOUND;
    key = calloc(1, sizeof *key);
    key->path = strdup(path);
    *result = key;
    return ERROR_SUCCESS;
}

/* A signature of every file under the folder: names, sizes and modification times. */
static uint64_t folder_signature(const char *path, int subtree, uint64_t h)
{
    DIR *d = opendir(path);
    struct dirent *e;
    char child[4096];
    struct stat st;
    if (d == NULL) return h * 31 + 7;
    while ((e = readdir(d)) != NULL) {
        const char *c;
        if (strcmp(e->d_name, ".") == 0 || strcmp(e->d_name, "..") == 0) continue;
        snprintf(child, sizeof child, "%s/%s", path, e->d_name);
        if (stat(child, &st) != 0) continue;
        for (c = e->d_name; *c; c++) h = h * 1099511628211ull ^ (unsigned char)*c;
        if (S_ISDIR(st.st_mode)) {
            if (subtree) h = folder_signature(child, subtree, h);
        } else {
            h = h * 1099511628211ull ^ (uint64_t)st.st_size;
            h = h * 1099511628211ull ^ (uint64_t)st.st_mtim.tv_sec;
            h = h * 1099511628211ull ^ (uint64_t)st.st_mtim.tv_nsec;
        }
    }
    closedir(d);
    return h;
}

/* Sets a Mono event handle through System.Threading.NativeEventCalls.SetEvent_internal. */
static void set_mono_event(void *handle)
{
    void *(*get_root_domain)(void) = dlsym(RTLD_DEFAULT, "mono_get_root_domain");
    void *(*thread_attach)(void *) = dlsym(RTLD_DEFAULT, "mono_thread_attach");
    void (*thread_detach)(void *) = dlsym(RTLD_DEFAULT, "mono_thread_detach");
    void *(*get_corlib)(void) = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    void *(*class_from_name)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*method_from_name)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    void *(*runtime_invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    void *thread, *klass, *method, *args[1], *exc = NULL;
    if (!get_root_domain || !thread_attach || !get_corlib || !class_from_name || !method_from_name || !runtime_invoke)
        return;
    thread = thread_attach(get_root_domain());
    klass = class_from_name(get_corlib(), "System.Threading", "NativeEventCalls");
    method = klass ? method_from_name(klass, "SetEvent_internal", 1) : NULL;
    if (method) {
        args[0] = &handle;
        runtime_invoke(method, NULL, args, &exc);
    }
    if (thread_detach && thread) thread_detach(thread);
}

static void *watch_thread(void *arg)
{
    reg_key *key = arg;
    uint64_t first = folder_signature(key->path, key->subtree, 14695981039346656037ull);
    while (!key->stop) {
        usleep(100000);
        if (key->stop) break;
        if (folder_signature(key->path, key->subtree, 14695981039346656037ull) != first) {
            set_mono_event(key->event);
            break;
        }
    }
    return NULL;
}

static void stop_watch(reg_key *key)
{
    if (key->running) {
        key->stop = 1;
        pthread_join(key->thread, NULL);
        key->running = 0;
    }
}

int RegNotifyChangeKeyValue(reg_key *key, int watchSubtree, int filter, void *event, int async)
{
    (void)filter; (void)async;
    if (key == NULL) return ERROR_INVALID_HANDLE;
    stop_watch(key);
    key->stop = 0;
    key->event = event;
    key->subtree = watchSubtree;
    if (pthread_create(&key->thread, NULL, watch_thread, key) != 0) return 8; /* not enough memory */
    key->running = 1;
    return ERROR_SUCCESS;
}

int RegCloseKey(reg_key *key)
{
    if (key == NULL) return ERROR_INVALID_HANDLE;
    stop_watch(key);
    free(key->path);
    free(key);
    return ERROR_SUCCESS;
}
