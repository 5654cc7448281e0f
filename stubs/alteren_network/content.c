/*
 * Stand-in for the network SDK's native library alteren_network: the content verifier behind
 * NativeContentCore/NativeContentUpdatePlan (Alteren.Protocol). A content manifest is JSON:
 *   {"schema_version":1,"channel":"resources","version":"7",
 *    "files":[{"path":"pack-surfaces.bundle","bytes":1234,"sha256":"<64 hex>"}]}
 * A plan compares it with the files under the channel's local root (size and SHA-256): files that
 * differ are downloads, files of the previous installed state the manifest no longer names are
 * deletes. Installing checks a downloaded file before moving it into the root; committing deletes
 * the obsolete files and writes installed-state.json (the same shape, with the installed version).
 * Also the small JSON reader and SHA-256 that map.c shares.
 */
#define _GNU_SOURCE
#include "alteren_network.h"

#include <ctype.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

_Static_assert(sizeof(NativeContentUpdatePlanInfo) == 40, "NativeContentUpdatePlanInfo");
_Static_assert(sizeof(NativeContentUpdateFileInfo) == 16, "NativeContentUpdateFileInfo");

/* NativeContentManifestReason (Alteren.Protocol/NativeContentEnums.cs). */
enum { R_NONE, R_INVALID_JSON, R_SCHEMA, R_CHANNEL, R_VERSION, R_ENTRY, R_UNSAFE_PATH, R_DUPLICATE, R_SHA256, R_TOO_LARGE };

#define MANIFEST_LIMIT (16u << 20)
#define FILE_LIMIT 65536u
#define STATE_FILE "installed-state.json"

/* ---- SHA-256 ---- */

static const uint32_t K[64] = {
    0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
    0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
    0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
    0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
    0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
    0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
    0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
    0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2};

typedef struct { uint32_t h[8]; uint64_t length; uint8_t block[64]; size_t fill; } sha256_ctx;

#define ROR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void sha256_block(uint32_t *h, const uint8_t *p)
{
    uint32_t w[64], v[8];
    for (int i = 0; i < 16; i++) w[i] = (uint32_t)p[4 * i] << 24 | (uint32_t)p[4 * i + 1] << 16 | (uint32_t)p[4 * i + 2] << 8 | p[4 * i + 3];
    for (int i = 16; i < 64; i++)
        w[i] = w[i - 16] + (ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ (w[i - 15] >> 3)) + w[i - 7]
             + (ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ (w[i - 2] >> 10));
    memcpy(v, h, sizeof v);
    for (int i = 0; i < 64; i++) {
        uint32_t t1 = v[7] + (ROR(v[4], 6) ^ ROR(v[4], 11) ^ ROR(v[4], 25)) + ((v[4] & v[5]) ^ (~v[4] & v[6])) + K[i] + w[i];
        uint32_t t2 = (ROR(v[0], 2) ^ ROR(v[0], 13) ^ ROR(v[0], 22)) + ((v[0] & v[1]) ^ (v[0] & v[2]) ^ (v[1] & v[2]));
        memmove(v + 1, v, 7 * sizeof *v);
        v[4] += t1;
        v[0] = t1 + t2;
    }
    for (int i = 0; i < 8; i++) h[i] += v[i];
}

static void sha256_init(sha256_ctx *c)
{
    static const uint32_t initial[8] = {0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19};
    memcpy(c->h, initial, sizeof initial);
    c->length = 0;
    c->fill = 0;
}

static void sha256_update(sha256_ctx *c, const uint8_t *data, size_t length)
{
    c->length += length;
    while (length) {
        size_t take = 64 - c->fill < length ? 64 - c->fill : length;
        memcpy(c->block + c->fill, data, take);
        c->fill += take, data += take, length -= take;
        if (c->fill == 64) sha256_block(c->h, c->block), c->fill = 0;
    }
}

static void sha256_final(sha256_ctx *c, char hex[65])
{
    uint64_t bits = c->length * 8;
    uint8_t pad[72] = {0x80};
    size_t padding = (c->fill < 56 ? 56 : 120) - c->fill;
    for (int i = 0; i < 8; i++) pad[padding + i] = (uint8_t)(bits >> (56 - 8 * i));
    sha256_update(c, pad, padding + 8);
    for (int i = 0; i < 32; i++) sprintf(hex + 2 * i, "%02x", (c->h[i / 4] >> (24 - 8 * (i % 4))) & 0xff);
}

void an_sha256_hex(const uint8_t *data, size_t length, char hex[65])
{
    sha256_ctx c;
    sha256_init(&c);
    sha256_update(&c, data, length);
    sha256_final(&c, hex);
}

int an_sha256_file(const char *path, char hex[65], uint64_t *bytes)
{
    FILE *file = fopen(path, "rb");
    if (!file) return -1;
    sha256_ctx c;
    sha256_init(&c);
    uint8_t buffer[65536];
    size_t read;
    while ((read = fread(buffer, 1, sizeof buffer, file)) > 0) sha256_update(&c, buffer, read);
    int failed = ferror(file);
    fclose(file);
    if (failed) return -1;
    *bytes = c.length;
    sha256_final(&c, hex);
    return 0;
}

/* ---- JSON ---- */

static const char *ws(const char *p)
{
    while (p && (*p == ' ' || *p == '\t' || *p == '\n' || *p == '\r')) p++;
    return p;
}

static const char *skip(const char *v, int depth)
{
    v = ws(v);
    if (!v || depth > 64) return NULL;
    switch (*v) {
    case '"':
        for (v++; *v && *v != '"'; v++)
            if ((unsigned char)*v < 0x20 || (*v == '\\' && !*++v)) return NULL;
        return *v ? v + 1 : NULL;
    case '{':
    case '[': {
        char close = *v == '{' ? '}' : ']';
        int object = *v == '{';
        v = ws(v + 1);
        if (*v == close) return v + 1;
        for (;;) {
            if (object) {
                if (*v != '"' || !(v = skip(v, depth + 1))) return NULL;
                v = ws(v);
                if (*v++ != ':') return NULL;
            }
            if (!(v = skip(v, depth + 1))) return NULL;
            v = ws(v);
            if (*v == close) return v + 1;
            if (*v++ != ',') return NULL;
        }
    }
    case 't': return strncmp(v, "true", 4) ? NULL : v + 4;
    case 'f': return strncmp(v, "false", 5) ? NULL : v + 5;
    case 'n': return strncmp(v, "null", 4) ? NULL : v + 4;
    default:
        if (*v == '-') v++;
        if (!isdigit((unsigned char)*v)) return NULL;
        while (isdigit((unsigned char)*v) || (*v && strchr(".eE+-", *v))) v++;
        return v;
    }
}

const char *an_json_skip(const char *v) { return skip(v, 0); }

const char *an_json_get(const char *object, const char *key)
{
    const char *v = ws(object);
    if (!v || *v != '{') return NULL;
    v = ws(v + 1);
    size_t key_length = strlen(key);
    while (*v == '"') {
        const char *name = v + 1, *after = skip(v, 0);
        if (!after) return NULL;
        v = ws(after);
        if (*v != ':') return NULL;
        const char *value = ws(v + 1);
        if ((size_t)(after - 1 - name) == key_length && !memcmp(name, key, key_length)) return value;
        if (!(v = skip(value, 0))) return NULL;
        v = ws(v);
        if (*v != ',') return NULL;
        v = ws(v + 1);
    }
    return NULL;
}

const char *an_json_first(const char *array)
{
    const char *v = ws(array);
    if (!v || *v != '[') return NULL;
    v = ws(v + 1);
    return *v == ']' ? NULL : v;
}

const char *an_json_next(const char *item)
{
    const char *v = ws(skip(item, 0));
    return v && *v == ',' ? ws(v + 1) : NULL;
}

char *an_json_string(const char *v)
{
    v = ws(v);
    const char *end = v && *v == '"' ? skip(v, 0) : NULL;
    if (!end) return NULL;
    char *out = malloc((size_t)(end - v)), *o = out;
    if (!out) return NULL;
    for (v++; v < end - 1; v++) {
        if (*v != '\\') { *o++ = *v; continue; }
        switch (*++v) {
        case 'b': *o++ = '\b'; break;
        case 'f': *o++ = '\f'; break;
        case 'n': *o++ = '\n'; break;
        case 'r': *o++ = '\r'; break;
        case 't': *o++ = '\t'; break;
        case 'u': {
            unsigned code = 0;
            if (sscanf(v + 1, "%4x", &code) != 1 || end - v < 6) { free(out); return NULL; }
            v += 4;
            if (code < 0x80) *o++ = (char)code;
            else if (code < 0x800) *o++ = (char)(0xc0 | code >> 6), *o++ = (char)(0x80 | (code & 0x3f));
            else *o++ = (char)(0xe0 | code >> 12), *o++ = (char)(0x80 | ((code >> 6) & 0x3f)), *o++ = (char)(0x80 | (code & 0x3f));
            break;
        }
        default: *o++ = *v;
        }
    }
    *o = 0;
    return out;
}

int an_json_i64(const char *v, int64_t *out)
{
    v = ws(v);
    if (!v) return -1;
    char *end;
    errno = 0;
    long long value = strtoll(v, &end, 10);
    if (end == v || errno || *end == '.' || *end == 'e' || *end == 'E') return -1;
    *out = value;
    return 0;
}

char *an_read_file(const char *path, size_t limit, size_t *length)
{
    FILE *file = fopen(path, "rb");
    if (!file) return NULL;
    char *text = NULL;
    long size = fseek(file, 0, SEEK_END) ? -1 : ftell(file);
    if (size >= 0 && (size_t)size <= limit && !fseek(file, 0, SEEK_SET) && (text = malloc((size_t)size + 1))) {
        if (fread(text, 1, (size_t)size, file) == (size_t)size) {
            text[size] = 0;
            if (length) *length = (size_t)size;
        } else {
            free(text);
            text = NULL;
        }
    }
    fclose(file);
    return text;
}

int an_safe_relative_path(const char *path)
{
    if (!path || !*path || *path == '/') return 0;
    for (const char *p = path; *p; p++)
        if (*p == '\\' || *p == ':' || (unsigned char)*p < 0x20) return 0;
    for (const char *segment = path;;) {
        const char *end = strchr(segment, '/');
        size_t length = end ? (size_t)(end - segment) : strlen(segment);
        if (!length || (length == 1 && segment[0] == '.') || (length == 2 && !strncmp(segment, "..", 2))) return 0;
        if (!end) return 1;
        segment = end + 1;
    }
}

/* ---- manifests ---- */

typedef struct { char *path; uint64_t bytes; char sha256[65]; } content_file;
typedef struct { char *channel, *version; content_file *files; uint32_t count; } manifest;

static void manifest_free(manifest *m)
{
    for (uint32_t i = 0; i < m->count; i++) free(m->files[i].path);
    free(m->files);
    free(m->channel);
    free(m->version);
    memset(m, 0, sizeof *m);
}

static int valid_sha256(const char *text)
{
    if (!text || strlen(text) != 64) return 0;
    for (int i = 0; i < 64; i++)
        if (!isxdigit((unsigned char)text[i])) return 0;
    return 1;
}

static int blank(const char *text)
{
    while (text && isspace((unsigned char)*text)) text++;
    return !text || !*text;
}

/* Reads a manifest (or an installed state) from text; 0 or the reason it is refused. */
static uint32_t manifest_parse(const char *text, manifest *m)
{
    memset(m, 0, sizeof *m);
    const char *end = an_json_skip(text);
    if (!end || *ws(end) || *ws(text) != '{') return R_INVALID_JSON;
    int64_t schema;
    if (an_json_i64(an_json_get(text, "schema_version"), &schema) || schema != 1) return R_SCHEMA;
    m->channel = an_json_string(an_json_get(text, "channel"));
    m->version = an_json_string(an_json_get(text, "version"));
    const char *files = an_json_get(text, "files");
    if (!files || *files != '[') return R_ENTRY;
    uint32_t count = 0;
    for (const char *item = an_json_first(files); item; item = an_json_next(item))
        if (++count > FILE_LIMIT) return R_TOO_LARGE;
    if (count && !(m->files = calloc(count, sizeof *m->files))) return R_TOO_LARGE;
    uint64_t total = 0;
    for (const char *item = an_json_first(files); item; item = an_json_next(item)) {
        content_file *f = &m->files[m->count++];
        int64_t bytes;
        char *sha = an_json_string(an_json_get(item, "sha256"));
        f->path = an_json_string(an_json_get(item, "path"));
        int valid = valid_sha256(sha);
        if (valid) for (int i = 0; i < 65; i++) f->sha256[i] = (char)tolower((unsigned char)sha[i]);
        free(sha);
        if (*item != '{' || !f->path || an_json_i64(an_json_get(item, "bytes"), &bytes) || bytes < 0) return R_ENTRY;
        if (!an_safe_relative_path(f->path) || !strcasecmp(f->path, STATE_FILE)) return R_UNSAFE_PATH;
        for (uint32_t j = 0; j + 1 < m->count; j++)
            if (!strcasecmp(m->files[j].path, f->path)) return R_DUPLICATE;
        if (!valid) return R_SHA256;
        f->bytes = (uint64_t)bytes;
        if ((total += f->bytes) < f->bytes) return R_TOO_LARGE;
    }
    return R_NONE;
}

static uint32_t manifest_read(const uint8_t *json, size_t length, const uint8_t *channel, size_t channel_length, manifest *m)
{
    memset(m, 0, sizeof *m);
    if (length > MANIFEST_LIMIT) return R_TOO_LARGE;
    if (memchr(json, 0, length)) return R_INVALID_JSON;
    char *text = malloc(length + 1);
    if (!text) return R_TOO_LARGE;
    memcpy(text, json, length);
    text[length] = 0;
    uint32_t reason = manifest_parse(text, m);
    free(text);
    if (!reason && (!m->channel || strlen(m->channel) != channel_length || memcmp(m->channel, channel, channel_length))) reason = R_CHANNEL;
    if (!reason && blank(m->version)) reason = R_VERSION;
    if (reason) manifest_free(m);
    return reason;
}

static char *join(const char *root, const char *relative)
{
    size_t root_length = strlen(root);
    while (root_length > 1 && root[root_length - 1] == '/') root_length--;
    char *path = malloc(root_length + strlen(relative) + 2);
    if (path) sprintf(path, "%.*s/%s", (int)root_length, root, relative);
    return path;
}

/* 1 when the file has the size and SHA-256, 0 when not, -1 when it is missing. */
static int file_matches(const char *path, uint64_t bytes, const char *sha256)
{
    struct stat info;
    if (stat(path, &info) || !S_ISREG(info.st_mode)) return -1;
    if ((uint64_t)info.st_size != bytes) return 0;
    char hex[65];
    uint64_t length;
    if (an_sha256_file(path, hex, &length)) return -1;
    return length == bytes && !strcasecmp(hex, sha256);
}

static void make_parents(const char *path)
{
    char *copy = strdup(path);
    for (char *p = copy ? copy + 1 : NULL; p && *p; p++)
        if (*p == '/') *p = 0, mkdir(copy, 0755), *p = '/';
    free(copy);
}

static int move_file(const char *from, const char *to)
{
    make_parents(to);
    if (!rename(from, to)) return 0;
    if (errno != EXDEV) return -1;
    FILE *in = fopen(from, "rb"), *out = in ? fopen(to, "wb") : NULL;
    char buffer[65536];
    size_t read;
    int failed = !out;
    while (!failed && (read = fread(buffer, 1, sizeof buffer, in)) > 0) failed = fwrite(buffer, 1, read, out) != read;
    if (out && fclose(out)) failed = 1;
    if (in) fclose(in);
    return failed ? -1 : unlink(from);
}

static void put_string(FILE *f, const char *s)
{
    fputc('"', f);
    for (; *s; s++) {
        if (*s == '"' || *s == '\\') fprintf(f, "\\%c", *s);
        else if ((unsigned char)*s < 0x20) fprintf(f, "\\u%04x", *s);
        else fputc(*s, f);
    }
    fputc('"', f);
}

/* ---- plans ---- */

typedef struct plan {
    an_node node; /* first: the plan's handle in g_plans */
    char *root;
    manifest m;
    uint32_t *downloads, download_count;
    uint8_t *installed;
    char **deletes;
    uint32_t delete_count;
    uint64_t total, download_bytes, reclaim;
} plan;

static an_registry g_plans = AN_REGISTRY_INIT;

static plan *plan_lock(uint64_t handle) { return (plan *)an_registry_lock(&g_plans, handle); }

static int plan_unlock(int status) { return an_registry_unlock(&g_plans, status); }

static void plan_free(plan *p)
{
    manifest_free(&p->m);
    for (uint32_t i = 0; i < p->delete_count; i++) free(p->deletes[i]);
    free(p->deletes);
    free(p->downloads);
    free(p->installed);
    free(p->root);
    free(p);
}

/* Files the previous installed state names that the new manifest does not. */
static int plan_deletes(plan *p)
{
    char *state_path = join(p->root, STATE_FILE), *text = state_path ? an_read_file(state_path, MANIFEST_LIMIT, NULL) : NULL;
    manifest old;
    int ok = 1;
    if (text && !manifest_parse(text, &old)) {
        p->deletes = calloc(old.count ? old.count : 1, sizeof *p->deletes);
        ok = p->deletes != NULL;
        for (uint32_t i = 0; ok && i < old.count; i++) {
            int kept = 0;
            for (uint32_t j = 0; j < p->m.count && !kept; j++) kept = !strcasecmp(old.files[i].path, p->m.files[j].path);
            if (kept) continue;
            char *path = join(p->root, old.files[i].path);
            struct stat info;
            if (path && !stat(path, &info)) p->reclaim += (uint64_t)info.st_size;
            free(path);
            ok = (p->deletes[p->delete_count++] = strdup(old.files[i].path)) != NULL;
        }
    }
    if (text) manifest_free(&old);
    free(text);
    free(state_path);
    return ok;
}

AN_EXPORT int alteren_net_content_plan_open(const uint8_t *json, size_t length, const uint8_t *channel, size_t channel_length,
    const uint8_t *root, size_t root_length, uint64_t *out_handle, uint32_t *reason)
{
    if (!json || !channel || !root || !root_length || !out_handle || !reason) return AN_INVALID_ARGUMENT;
    *out_handle = 0;
    plan *p = calloc(1, sizeof *p);
    if (!p) return AN_SYSTEM;
    if ((*reason = manifest_read(json, length, channel, channel_length, &p->m))) {
        free(p);
        return AN_PROTOCOL;
    }
    int ok = (p->root = strndup((const char *)root, root_length)) && (p->downloads = calloc(p->m.count + 1, sizeof *p->downloads))
        && (p->installed = calloc(p->m.count + 1, 1)) && plan_deletes(p);
    for (uint32_t i = 0; ok && i < p->m.count; i++) {
        content_file *f = &p->m.files[i];
        char *path = join(p->root, f->path);
        p->total += f->bytes;
        if (path && file_matches(path, f->bytes, f->sha256) != 1) p->downloads[p->download_count++] = i, p->download_bytes += f->bytes;
        ok = path != NULL;
        free(path);
    }
    if (!ok) {
        plan_free(p);
        return AN_SYSTEM;
    }
    *out_handle = an_registry_add(&g_plans, &p->node);
    return AN_OK;
}

AN_EXPORT int alteren_net_content_plan_close(uint64_t handle)
{
    plan *p = (plan *)an_registry_remove(&g_plans, handle);
    if (!p) return AN_INVALID_ARGUMENT;
    plan_free(p);
    return AN_OK;
}

AN_EXPORT int alteren_net_content_plan_get_info(uint64_t handle, NativeContentUpdatePlanInfo *info)
{
    plan *p = info ? plan_lock(handle) : NULL;
    if (!p) return AN_INVALID_ARGUMENT;
    *info = (NativeContentUpdatePlanInfo){p->m.count, p->download_count, p->delete_count, (uint32_t)strlen(p->m.version),
        p->total, p->download_bytes, p->reclaim};
    return plan_unlock(AN_OK);
}

AN_EXPORT int alteren_net_content_plan_get_file_info(uint64_t handle, uint32_t index, NativeContentUpdateFileInfo *info)
{
    plan *p = info ? plan_lock(handle) : NULL;
    if (!p) return AN_INVALID_ARGUMENT;
    if (index >= p->m.count) return plan_unlock(AN_NOT_FOUND);
    *info = (NativeContentUpdateFileInfo){p->m.files[index].bytes, (uint32_t)strlen(p->m.files[index].path), 64};
    return plan_unlock(AN_OK);
}

AN_EXPORT int alteren_net_content_plan_copy_version(uint64_t handle, uint8_t *buffer, size_t capacity, size_t *length)
{
    plan *p = plan_lock(handle);
    if (!p) return AN_INVALID_ARGUMENT;
    return plan_unlock(an_copy_text(p->m.version, strlen(p->m.version), buffer, capacity, length));
}

static int copy_indexed(uint64_t handle, uint32_t index, int which, uint8_t *buffer, size_t capacity, size_t *length)
{
    plan *p = plan_lock(handle);
    if (!p) return AN_INVALID_ARGUMENT;
    if (index >= p->m.count) return plan_unlock(AN_NOT_FOUND);
    const char *text = which == 0 ? p->m.files[index].path : p->m.files[index].sha256;
    return plan_unlock(an_copy_text(text, strlen(text), buffer, capacity, length));
}

AN_EXPORT int alteren_net_content_plan_copy_file_path(uint64_t handle, uint32_t index, uint8_t *buffer, size_t capacity, size_t *length)
{
    return copy_indexed(handle, index, 0, buffer, capacity, length);
}

AN_EXPORT int alteren_net_content_plan_copy_file_sha256(uint64_t handle, uint32_t index, uint8_t *buffer, size_t capacity, size_t *length)
{
    return copy_indexed(handle, index, 1, buffer, capacity, length);
}

AN_EXPORT int alteren_net_content_plan_get_download_index(uint64_t handle, uint32_t download, uint32_t *file)
{
    plan *p = file ? plan_lock(handle) : NULL;
    if (!p) return AN_INVALID_ARGUMENT;
    if (download >= p->download_count) return plan_unlock(AN_NOT_FOUND);
    *file = p->downloads[download];
    return plan_unlock(AN_OK);
}

/* A downloaded file must have the manifest's size and SHA-256 (else -4 and it stays where it is). */
AN_EXPORT int alteren_net_content_plan_install_download(uint64_t handle, uint32_t download, const uint8_t *temp, size_t temp_length)
{
    plan *p = temp ? plan_lock(handle) : NULL;
    if (!p) return AN_INVALID_ARGUMENT;
    if (download >= p->download_count) return plan_unlock(AN_NOT_FOUND);
    content_file *f = &p->m.files[p->downloads[download]];
    char *from = strndup((const char *)temp, temp_length), *to = join(p->root, f->path);
    int matches = from && to ? file_matches(from, f->bytes, f->sha256) : -1;
    int status = matches < 0 ? AN_NOT_FOUND : !matches ? AN_PROTOCOL : move_file(from, to) ? AN_SYSTEM : AN_OK;
    if (status == AN_OK) p->installed[download] = 1;
    free(from);
    free(to);
    return plan_unlock(status);
}

/* Needs every download installed; deletes the obsolete files and records the installed state. */
AN_EXPORT int alteren_net_content_plan_commit(uint64_t handle)
{
    plan *p = plan_lock(handle);
    if (!p) return AN_INVALID_ARGUMENT;
    for (uint32_t d = 0; d < p->download_count; d++)
        if (!p->installed[d]) return plan_unlock(AN_INVALID_STATE);
    for (uint32_t i = 0; i < p->delete_count; i++) {
        char *path = join(p->root, p->deletes[i]);
        if (path) unlink(path);
        free(path);
    }
    char *state = join(p->root, STATE_FILE), *temp = state ? join(p->root, STATE_FILE ".tmp") : NULL;
    FILE *f = NULL;
    if (temp) make_parents(temp), f = fopen(temp, "wb");
    if (f) {
        fputs("{\"schema_version\":1,\"channel\":", f);
        put_string(f, p->m.channel);
        fputs(",\"version\":", f);
        put_string(f, p->m.version);
        fputs(",\"files\":[", f);
        for (uint32_t i = 0; i < p->m.count; i++) {
            fputs(i ? ",{\"path\":" : "{\"path\":", f);
            put_string(f, p->m.files[i].path);
            fprintf(f, ",\"bytes\":%llu,\"sha256\":\"%s\"}", (unsigned long long)p->m.files[i].bytes, p->m.files[i].sha256);
        }
        fputs("]}\n", f);
    }
    int status = f && !fclose(f) && !rename(temp, state) ? AN_OK : AN_SYSTEM;
    free(state);
    free(temp);
    return plan_unlock(status);
}
