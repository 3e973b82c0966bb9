/*
 * Stand-in for the phone: no iPhone and no usbmuxd are here. Built as stubs/bin/libimobiledevice.so,
 * it has only the libimobiledevice functions that the wrapper in stubs/iMobileDevice calls, with
 * their real signatures, and serves them from folders. Each phone is a subfolder, named by its
 * UDID, of the folder named by IDEVICE_DEVICES: its lockdown.plist answers lockdownd_get_value,
 * its apps.plist instproxy_browse, and apps/<bundle id>/ is that app's container for house_arrest
 * and AFC. While a file `locked` is there the phone refuses lockdown (the pair event follows its
 * removal), and while a file `unpaired` is there lockdownd_validate_pair fails. Every handle is
 * the path of the folder it serves.
 */
#include <dirent.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <plist/plist.h>

#define IDEVICE_E_NO_DEVICE -3
#define LOCKDOWN_E_INVALID_ARG -1
#define LOCKDOWN_E_MUX_ERROR -8
#define LOCKDOWN_E_PASSWORD_PROTECTED -17
#define LOCKDOWN_E_INVALID_HOST_ID -21
#define LOCKDOWN_E_INVALID_SERVICE -27
#define LOCKDOWN_E_UNKNOWN_ERROR -256
#define HOUSE_ARREST_E_PLIST_ERROR -2
#define AFC_E_INVALID_ARG 7
#define AFC_E_OBJECT_NOT_FOUND 8
#define AFC_E_IO_ERROR 20
#define AFC_E_DIR_NOT_EMPTY 33

typedef char *idevice_t;
typedef struct {
    int event;
    const char *udid;
    int conn_type;
} idevice_event_t;
typedef void (*idevice_event_cb_t)(const idevice_event_t *event, void *user_data);
struct lockdownd_service_descriptor {
    uint16_t port;
    uint8_t ssl_enabled;
    char *identifier;
};
typedef struct {
    char *dir;
    char *app;
    plist_t result;
} *house_arrest_client_t;

static char *join(const char *dir, const char *name)
{
    char *path = malloc(strlen(dir) + strlen(name) + 2);
    sprintf(path, "%s/%s", dir, name);
    return path;
}

static int exists(const char *dir, const char *name)
{
    char *path = join(dir, name);
    int ret = access(path, F_OK) == 0;
    free(path);
    return ret;
}

static plist_t read_plist(const char *dir, const char *name)
{
    char *path = join(dir, name);
    FILE *f = fopen(path, "rb");
    plist_t plist = NULL;
    free(path);
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    char *xml = malloc(size + 1);
    if (fread(xml, 1, size, f) == (size_t)size)
        plist_from_xml(xml, size, &plist);
    free(xml);
    fclose(f);
    return plist;
}

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static idevice_event_cb_t event_cb;
static void *event_user_data;
static int watching;
static struct phone {
    char *udid;
    int locked;
    int seen;
} *phones;
static int nphones;

static void emit(int event, const char *udid)
{
    idevice_event_t e = { event, udid, 1 };
    event_cb(&e, event_user_data);
}

/* Looks at IDEVICE_DEVICES twice a second and reports each phone added, removed or unlocked. */
static void *watch(void *unused)
{
    for (;;) {
        pthread_mutex_lock(&lock);
        const char *root = getenv("IDEVICE_DEVICES");
        DIR *d = root ? opendir(root) : NULL;
        struct dirent *e;
        for (int i = 0; i < nphones; i++)
            phones[i].seen = 0;
        while (d && (e = readdir(d))) {
            if (e->d_type != DT_DIR || e->d_name[0] == '.')
                continue;
            char *dir = join(root, e->d_name);
            int i = 0, locked = exists(dir, "locked");
            free(dir);
            while (i < nphones && strcmp(phones[i].udid, e->d_name))
                i++;
            if (i == nphones) {
                phones = realloc(phones, ++nphones * sizeof *phones);
                phones[i] = (struct phone){ strdup(e->d_name), locked, 1 };
                emit(1, phones[i].udid);
            } else {
                if (phones[i].locked && !locked)
                    emit(3, phones[i].udid);
                phones[i].locked = locked;
                phones[i].seen = 1;
            }
        }
        if (d)
            closedir(d);
        for (int i = nphones - 1; i >= 0; i--) {
            if (phones[i].seen)
                continue;
            emit(2, phones[i].udid);
            free(phones[i].udid);
            phones[i] = phones[--nphones];
        }
        pthread_mutex_unlock(&lock);
        usleep(500000);
    }
    return NULL;
}

/* A new subscriber hears of every phone attached as added. */
int idevice_event_subscribe(idevice_event_cb_t callback, void *user_data)
{
    pthread_t thread;
    pthread_mutex_lock(&lock);
    event_cb = callback;
    event_user_data = user_data;
    while (nphones)
        free(phones[--nphones].udid);
    if (!watching)
        watching = pthread_create(&thread, NULL, watch, NULL) == 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

/* With no UDID, the first phone found. */
int idevice_new(idevice_t *device, const char *udid)
{
    const char *root = getenv("IDEVICE_DEVICES");
    char *first = NULL;
    struct stat st;
    if (root && !udid) {
        DIR *d = opendir(root);
        struct dirent *e;
        while (d && !first && (e = readdir(d)))
            if (e->d_type == DT_DIR && e->d_name[0] != '.')
                first = strdup(e->d_name);
        if (d)
            closedir(d);
        udid = first;
    }
    *device = root && udid ? join(root, udid) : NULL;
    free(first);
    if (*device && stat(*device, &st) == 0 && S_ISDIR(st.st_mode))
        return 0;
    free(*device);
    *device = NULL;
    return IDEVICE_E_NO_DEVICE;
}

int lockdownd_client_new_with_handshake(idevice_t device, char **client, const char *label)
{
    *client = NULL;
    if (access(device, F_OK))
        return LOCKDOWN_E_MUX_ERROR;
    if (exists(device, "locked"))
        return LOCKDOWN_E_PASSWORD_PROTECTED;
    *client = strdup(device);
    return 0;
}

int lockdownd_client_free(char *client)
{
    free(client);
    return 0;
}

/* The phone has no jailbreak, so com.apple.afc2 is not among its services. */
int lockdownd_start_service(char *client, const char *identifier, struct lockdownd_service_descriptor **service)
{
    static const char *services[] = { "com.apple.afc", "com.apple.mobile.installation_proxy",
                                      "com.apple.mobile.house_arrest" };
    *service = NULL;
    for (int i = 0; i < 3; i++) {
        if (strcmp(identifier, services[i]))
            continue;
        *service = calloc(1, sizeof **service);
        (*service)->identifier = strdup(identifier);
        return 0;
    }
    return LOCKDOWN_E_INVALID_SERVICE;
}

int lockdownd_service_descriptor_free(struct lockdownd_service_descriptor *service)
{
    if (service)
        free(service->identifier);
    free(service);
    return 0;
}

/* Only the whole dictionary, asked for with no domain and no key, is served. */
int lockdownd_get_value(char *client, const char *domain, const char *key, plist_t *value)
{
    *value = NULL;
    if (domain || key)
        return LOCKDOWN_E_INVALID_ARG;
    *value = read_plist(client, "lockdown.plist");
    return *value ? 0 : LOCKDOWN_E_UNKNOWN_ERROR;
}

int lockdownd_validate_pair(char *client, void *pair_record)
{
    return exists(client, "unpaired") ? LOCKDOWN_E_INVALID_HOST_ID : 0;
}

int instproxy_client_new(idevice_t device, struct lockdownd_service_descriptor *service, char **client)
{
    *client = strdup(device);
    return 0;
}

int instproxy_client_free(char *client)
{
    free(client);
    return 0;
}

int instproxy_browse(char *client, plist_t client_options, plist_t *result)
{
    *result = read_plist(client, "apps.plist");
    if (!*result)
        *result = plist_new_array();
    return 0;
}

int house_arrest_client_start_service(idevice_t device, house_arrest_client_t *client, const char *label)
{
    *client = calloc(1, sizeof **client);
    (*client)->dir = strdup(device);
    return 0;
}

int house_arrest_client_free(house_arrest_client_t client)
{
    if (client) {
        free(client->dir);
        free(client->app);
        plist_free(client->result);
    }
    free(client);
    return 0;
}

/* VendDocuments opens apps/<appid>/; for an app without one the result holds an Error. */
int house_arrest_send_command(house_arrest_client_t client, const char *command, const char *appid)
{
    char *apps = join(client->dir, "apps"), *app = join(apps, appid);
    struct stat st;
    free(apps);
    free(client->app);
    client->app = NULL;
    plist_free(client->result);
    client->result = plist_new_dict();
    if (strcmp(command, "VendDocuments") == 0 && stat(app, &st) == 0 && S_ISDIR(st.st_mode)) {
        client->app = app;
        plist_dict_set_item(client->result, "Status", plist_new_string("Complete"));
    } else {
        free(app);
        plist_dict_set_item(client->result, "Error", plist_new_string("ApplicationLookupFailed"));
    }
    return 0;
}

int house_arrest_get_result(house_arrest_client_t client, plist_t *dict)
{
    *dict = client->result;
    client->result = NULL;
    return *dict ? 0 : HOUSE_ARREST_E_PLIST_ERROR;
}

int afc_client_new_from_house_arrest_client(house_arrest_client_t client, char **afc_client)
{
    *afc_client = client->app ? strdup(client->app) : NULL;
    return client->app ? 0 : AFC_E_INVALID_ARG;
}

/* com.apple.afc serves the phone's media folder. */
int afc_client_new(idevice_t device, struct lockdownd_service_descriptor *service, char **client)
{
    *client = service ? join(device, "media") : NULL;
    return service ? 0 : AFC_E_INVALID_ARG;
}

int afc_client_free(char *client)
{
    free(client);
    return 0;
}

int afc_get_file_info(char *client, const char *path, char ***file_information)
{
    char *full = join(client, path), size[32];
    struct stat st;
    int ret = stat(full, &st);
    free(full);
    *file_information = NULL;
    if (ret)
        return AFC_E_OBJECT_NOT_FOUND;
    snprintf(size, sizeof size, "%lld", (long long)st.st_size);
    char **info = calloc(5, sizeof *info);
    info[0] = strdup("st_size");
    info[1] = strdup(size);
    info[2] = strdup("st_ifmt");
    info[3] = strdup(S_ISDIR(st.st_mode) ? "S_IFDIR" : "S_IFREG");
    *file_information = info;
    return 0;
}

int afc_dictionary_free(char **dictionary)
{
    for (char **p = dictionary; p && *p; p++)
        free(*p);
    free(dictionary);
    return 0;
}

int afc_remove_path(char *client, const char *path)
{
    char *full = join(client, path);
    int ret = remove(full) ? errno : 0;
    free(full);
    return !ret ? 0 : ret == ENOTEMPTY ? AFC_E_DIR_NOT_EMPTY : AFC_E_OBJECT_NOT_FOUND;
}

int afc_file_open(char *client, const char *filename, int file_mode, uint64_t *handle)
{
    static const char *modes[] = { "rb", "r+b", "wb", "w+b", "ab", "a+b" };
    if (file_mode < 1 || file_mode > 6)
        return AFC_E_INVALID_ARG;
    char *full = join(client, filename);
    FILE *f = fopen(full, modes[file_mode - 1]);
    free(full);
    *handle = (uintptr_t)f;
    return f ? 0 : AFC_E_OBJECT_NOT_FOUND;
}

int afc_file_write(char *client, uint64_t handle, const char *data, uint32_t length, uint32_t *bytes_written)
{
    *bytes_written = fwrite(data, 1, length, (FILE *)(uintptr_t)handle);
    return *bytes_written == length ? 0 : AFC_E_IO_ERROR;
}

int afc_file_close(char *client, uint64_t handle)
{
    return fclose((FILE *)(uintptr_t)handle) ? AFC_E_IO_ERROR : 0;
}
