/*
 * Stand-in for SignFile.dll, the native wrapper over a CSP key store that
 * src/DocumentManager2/SignFile.cs calls; built as stubs/bin/libSignFile.so. It has only the
 * functions that the program calls. The key store is the folder named by SIGNFILE_KEYS: the
 * container \\.\READER\NAME is its folder READER/NAME/, with the key data in the file `key` and,
 * once imported, the PIN it was given in the file `pin`. An exported container is its key data
 * XORed with a keystream drawn from the password, with a hash of the password and the key data
 * that tells import a wrong password.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_INVALID_PARAMETER 0x57
#define ERROR_INVALID_NAME 0x7B
#define NTE_EXISTS 0x8009000F
#define NTE_BAD_KEYSET 0x80090016
#define NTE_FAIL 0x80090020

#define FNV_BASIS 0xcbf29ce484222325ULL

typedef struct {
    char magic[4];
    uint32_t length;
    uint64_t check;
    unsigned char data[];
} container_data;

static uint32_t last_error;

/* A UTF-16 string from CharSet.Unicode as UTF-8; the caller frees it. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return out;
}

/*
 * The folder of a container, from \\.\READER\NAME or READER\NAME: the parts between
 * backslashes, less empty ones and "." before READER, must be READER and NAME. NULL for any other
 * name.
 */
static char *container_dir(const uint16_t *name)
{
    const char *keys = getenv("SIGNFILE_KEYS");
    char *s = utf8(name), *rest = s, *parts[3], *dir = NULL;
    int n = 0;
    for (char *tok; (tok = strsep(&rest, "\\")) && n < 3;)
        if (n || (*tok && strcmp(tok, ".")))
            parts[n++] = tok;
    if (keys && n == 2 && *parts[1]) {
        dir = malloc(strlen(keys) + strlen(parts[0]) + strlen(parts[1]) + 3);
        sprintf(dir, "%s/%s/%s", keys, parts[0], parts[1]);
    }
    free(s);
    return dir;
}

static unsigned char *read_file(const char *path, long *size)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    *size = ftell(f);
    rewind(f);
    unsigned char *buf = malloc(*size + 1);
    if (fread(buf, 1, *size, f) != (size_t)*size) {
        free(buf);
        buf = NULL;
    }
    fclose(f);
    return buf;
}

static int write_file(const char *path, const void *data, size_t size)
{
    FILE *f = fopen(path, "wb");
    if (!f)
        return 0;
    int ok = fwrite(data, 1, size, f) == size;
    return fclose(f) == 0 && ok;
}

static uint64_t fnv(uint64_t h, const unsigned char *p, size_t n)
{
    while (n--)
        h = (h ^ *p++) * 0x100000001b3ULL;
    return h;
}

/* XORs data with a keystream that a linear congruential generator draws from the password. */
static void transform(unsigned char *data, uint32_t n, const unsigned char *password, int password_len)
{
    uint64_t state = fnv(FNV_BASIS, password, password_len);
    for (uint32_t i = 0; i < n; i++) {
        state = state * 6364136223846793005ULL + 1442695040888963407ULL;
        data[i] ^= state >> 56;
    }
}

static uint64_t check(const unsigned char *password, int password_len, const unsigned char *key, uint32_t n)
{
    return fnv(fnv(FNV_BASIS, password, password_len), key, n);
}

uint32_t sign_get_last_error(void)
{
    return last_error;
}

int list_containers(int (*callback)(const char *container_name))
{
    const char *keys = getenv("SIGNFILE_KEYS");
    DIR *readers = keys ? opendir(keys) : NULL;
    struct dirent *r, *c;
    char path[4096], name[8192];
    int more = 1;
    if (!readers) {
        last_error = NTE_BAD_KEYSET;
        return 0;
    }
    while (more && (r = readdir(readers))) {
        snprintf(path, sizeof path, "%s/%s", keys, r->d_name);
        DIR *containers = r->d_name[0] != '.' ? opendir(path) : NULL;
        while (more && containers && (c = readdir(containers))) {
            snprintf(name, sizeof name, "%s/%s/key", path, c->d_name);
            if (c->d_name[0] == '.' || access(name, F_OK))
                continue;
            snprintf(name, sizeof name, "\\\\.\\%s\\%s", r->d_name, c->d_name);
            more = callback(name);
        }
        if (containers)
            closedir(containers);
    }
    closedir(readers);
    last_error = 0;
    return 1;
}

int export_container(const uint16_t *container_name, const unsigned char *password, int password_len,
                     container_data **data)
{
    char *dir = container_dir(container_name), path[8192];
    unsigned char *key = NULL;
    long size = 0;
    *data = NULL;
    if (dir) {
        snprintf(path, sizeof path, "%s/key", dir);
        key = read_file(path, &size);
        free(dir);
    }
    if (!key) {
        last_error = NTE_BAD_KEYSET;
        return -1;
    }
    container_data *d = malloc(sizeof *d + size);
    memcpy(d->magic, "SFC1", 4);
    d->length = size;
    d->check = check(password, password_len, key, size);
    memcpy(d->data, key, size);
    transform(d->data, size, password, password_len);
    free(key);
    *data = d;
    last_error = 0;
    return 0;
}

int save_container_data(const uint16_t *filename, const container_data *data)
{
    char *path = utf8(filename);
    int ok = write_file(path, data, sizeof *data + data->length);
    free(path);
    last_error = ok ? 0 : NTE_FAIL;
    return ok;
}

int load_container_data(const uint16_t *filename, container_data **pdata)
{
    char *path = utf8(filename);
    long size = 0;
    container_data *d = (container_data *)read_file(path, &size);
    free(path);
    if (d && (size < (long)sizeof *d || memcmp(d->magic, "SFC1", 4) || sizeof *d + d->length != (size_t)size)) {
        free(d);
        d = NULL;
    }
    *pdata = d;
    last_error = d ? 0 : ERROR_INVALID_PARAMETER;
    return d != NULL;
}

void free_container_data(container_data *data)
{
    free(data);
}

int import_container(const uint16_t *container_name, const char *container_pin,
                     const unsigned char *password, int password_len, const container_data *data)
{
    char *dir = container_dir(container_name), path[8192];
    struct stat st;
    if (!dir) {
        last_error = ERROR_INVALID_NAME;
        return -1;
    }
    if (stat(dir, &st) == 0) {
        free(dir);
        last_error = NTE_EXISTS;
        return -1;
    }
    unsigned char *key = malloc(data->length + 1);
    memcpy(key, data->data, data->length);
    transform(key, data->length, password, password_len);
    int ret = -2;
    last_error = ERROR_INVALID_PARAMETER;
    if (check(password, password_len, key, data->length) == data->check) {
        /* The reader's folder may be there already; the container's may not. */
        *strrchr(dir, '/') = 0;
        mkdir(dir, 0755);
        dir[strlen(dir)] = '/';
        int ok = mkdir(dir, 0755) == 0;
        snprintf(path, sizeof path, "%s/key", dir);
        ok = ok && write_file(path, key, data->length);
        snprintf(path, sizeof path, "%s/pin", dir);
        ok = ok && write_file(path, container_pin ? container_pin : "", container_pin ? strlen(container_pin) : 0);
        ret = ok ? 0 : -1;
        last_error = ok ? 0 : NTE_FAIL;
    }
    free(key);
    free(dir);
    return ret;
}
