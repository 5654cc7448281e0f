/*
 * Stand-in for the network SDK's native library alteren_network: the installed map package behind
 * NativeMapPackage (Alteren.Protocol), as NativeInstalledMap (Garrovan.Game/Geo) mounts and samples it. A package is a
 * folder with map_package.json and its payload files beside it:
 *   {"contract_version":4,"world_revision":1,"world_checksum":"..","package_checksum":"..",
 *    "generator_build":"..","world_min_y_mm":0,"world_max_y_mm":256000,
 *    "world_edge_mm":4096000,"partition_edge_mm":256000,
 *    "files":[{"path":"height.i32","kind":"height","encoding":"raw","samples":513,"bytes":..,"sha256":".."},
 *             {"path":"terrain.u8","kind":"terrain_class",...},{"path":"water.json","kind":"water",...},
 *             {"path":"objects.json","kind":"world_objects",...}]}
 * height: samples x samples little-endian int32 millimetres, terrain_class: one byte per sample; both
 * row-major (z outer) over the world square [0, edge] on x and z. water.json:
 * {"bodies":[{"id":1,"surface_y_mm":..,"fresh":false,"flow_x_milli":0,"flow_z_milli":0,
 * "bounds_mm":[minX,minZ,maxX,maxZ]}]} (no bounds: everywhere); a body covers the ground below its
 * surface. objects.json: {"objects":[{"id":1,"definition":1001,"x_mm":..,"y_mm":..,"z_mm":..,"flags":0}]}.
 * Opening checks every file's size and SHA-256 and keeps the package in memory; heights are
 * interpolated between samples, classes taken from the nearest sample, positions outside the world
 * clamped to its edge. Partitions are squares of partition_edge, numbered from 1 row by row.
 */
#define _GNU_SOURCE
#include "alteren_network.h"

#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct {
    uint64_t WorldRevision;
    int64_t WorldMinYMillimeters, WorldMaxYMillimeters, WorldEdgeMillimeters, PartitionEdgeMillimeters;
    uint32_t PayloadFiles, PartitionCount, TerrainTiles, HeightTiles;
} NativeMapPackageInfo;
typedef struct { int32_t HeightMillimeters; uint32_t PartitionId; uint8_t TerrainClass, Flags; } NativeMapWorldSample;
typedef struct {
    uint64_t Id, DefinitionId;
    int64_t WorldXMillimeters, WorldYMillimeters, WorldZMillimeters;
    uint32_t PartitionId, Flags;
} NativeMapWorldObject;
typedef struct {
    int64_t SurfaceYMillimeters, DepthMillimeters;
    uint64_t WaterBodyId;
    uint8_t TerrainClass;
    uint32_t Flags;
    int32_t FlowXMilli, FlowZMilli;
} NativeMapWaterSample;
typedef struct { int64_t OriginXMillimeters, OriginZMillimeters, StepXMillimeters, StepZMillimeters; uint32_t Width, Height; } NativeMapHeightGridRequest;
typedef struct { int64_t MinXMillimeters, MinZMillimeters, MaxXMillimeters, MaxZMillimeters; } NativeMapBoundsQuery;

_Static_assert(sizeof(NativeMapPackageInfo) == 56, "NativeMapPackageInfo");
_Static_assert(sizeof(NativeMapWorldSample) == 12, "NativeMapWorldSample");
_Static_assert(sizeof(NativeMapWorldObject) == 48, "NativeMapWorldObject");
_Static_assert(sizeof(NativeMapWaterSample) == 40, "NativeMapWaterSample");
_Static_assert(sizeof(NativeMapHeightGridRequest) == 40, "NativeMapHeightGridRequest");

/* NativeMapOpenReason, NativeWaterFlags (Alteren.Protocol/NativeContentEnums.cs). */
enum { OPEN_NOT_FOUND = 1, OPEN_INVALID, OPEN_VERSION, OPEN_CHECKSUM, OPEN_IO };
enum { WATER_PRESENT = 1, WATER_FRESH = 2 };

#define CONTRACT_VERSION 4
#define FILE_LIMIT (1u << 30)

typedef struct { uint64_t id; int64_t surface, bounds[4]; int bounded, fresh; int32_t flow_x, flow_z; } water_body;

typedef struct map {
    an_node node; /* first: the map's handle in g_maps */
    NativeMapPackageInfo info;
    char *world_checksum, *package_checksum, *generator;
    uint32_t height_samples, class_samples, columns;
    int32_t *heights;
    uint8_t *classes;
    water_body *bodies;
    uint32_t body_count;
    NativeMapWorldObject *objects;
    uint32_t object_count;
} map;

static an_registry g_maps = AN_REGISTRY_INIT;

static void map_free(map *m)
{
    free(m->world_checksum);
    free(m->package_checksum);
    free(m->generator);
    free(m->heights);
    free(m->classes);
    free(m->bodies);
    free(m->objects);
    free(m);
}

static int64_t json_i64(const char *object, const char *key, int64_t fallback)
{
    int64_t value;
    return an_json_i64(an_json_get(object, key), &value) ? fallback : value;
}

static char *json_text(const char *object, const char *key)
{
    char *text = an_json_string(an_json_get(object, key));
    return text ? text : strdup("");
}

/* Reads one payload file of the package and checks its size and SHA-256; 0 or an open reason. */
static uint32_t read_payload(const char *root, const char *entry, char **data, size_t *length)
{
    char *path = an_json_string(an_json_get(entry, "path")), *sha = an_json_string(an_json_get(entry, "sha256")), *full = NULL;
    char *encoding = an_json_string(an_json_get(entry, "encoding"));
    int64_t bytes = json_i64(entry, "bytes", -1);
    uint32_t reason = 0;
    if (!path || !sha || bytes < 0 || !an_safe_relative_path(path)) reason = OPEN_INVALID;
    else if (encoding && strcmp(encoding, "raw")) reason = OPEN_VERSION;
    else if (asprintf(&full, "%s/%s", root, path) < 0 || !(*data = an_read_file(full, FILE_LIMIT, length))) reason = OPEN_NOT_FOUND;
    else {
        char hex[65];
        an_sha256_hex((const uint8_t *)*data, *length, hex);
        if (*length != (uint64_t)bytes || strcasecmp(hex, sha)) reason = OPEN_CHECKSUM;
    }
    free(path);
    free(sha);
    free(encoding);
    free(full);
    return reason;
}

static uint32_t partition_at(const map *m, int64_t x, int64_t z)
{
    int64_t edge = m->info.PartitionEdgeMillimeters, last = m->columns - 1;
    int64_t column = x < 0 ? 0 : x / edge, row = z < 0 ? 0 : z / edge;
    return (uint32_t)(1 + (row > last ? last : row) * m->columns + (column > last ? last : column));
}

/* The grid position of a world coordinate, clamped to the world square. */
static double grid_position(const map *m, int64_t millimeters, uint32_t samples)
{
    double position = (double)millimeters * (samples - 1) / (double)m->info.WorldEdgeMillimeters;
    return position < 0 ? 0 : position > samples - 1 ? samples - 1 : position;
}

static int32_t height_at(map *m, int64_t x, int64_t z)
{
    uint32_t n = m->height_samples;
    double gx = grid_position(m, x, n), gz = grid_position(m, z, n);
    uint32_t x0 = (uint32_t)gx, z0 = (uint32_t)gz, x1 = x0 + 1 < n ? x0 + 1 : x0, z1 = z0 + 1 < n ? z0 + 1 : z0;
    double fx = gx - x0, fz = gz - z0;
    const int32_t *h = m->heights;
    double near = h[z0 * n + x0] * (1 - fx) + h[z0 * n + x1] * fx, far = h[z1 * n + x0] * (1 - fx) + h[z1 * n + x1] * fx;
    return (int32_t)lround(near * (1 - fz) + far * fz);
}

static uint8_t class_at(map *m, int64_t x, int64_t z)
{
    if (!m->classes) return 0;
    uint32_t n = m->class_samples;
    return m->classes[(uint32_t)lround(grid_position(m, z, n)) * n + (uint32_t)lround(grid_position(m, x, n))];
}

static NativeMapWaterSample water_at(map *m, int64_t x, int64_t z)
{
    NativeMapWaterSample sample = {0};
    int32_t ground = height_at(m, x, z);
    sample.TerrainClass = class_at(m, x, z);
    for (uint32_t i = 0; i < m->body_count; i++) {
        const water_body *b = &m->bodies[i];
        if (b->surface <= ground || (b->bounded && (x < b->bounds[0] || z < b->bounds[1] || x > b->bounds[2] || z > b->bounds[3]))) continue;
        sample.SurfaceYMillimeters = b->surface;
        sample.DepthMillimeters = b->surface - ground;
        sample.WaterBodyId = b->id;
        sample.Flags = WATER_PRESENT | (b->fresh ? WATER_FRESH : 0);
        sample.FlowXMilli = b->flow_x;
        sample.FlowZMilli = b->flow_z;
        break;
    }
    return sample;
}

static uint32_t load_water(map *m, const char *text)
{
    const char *bodies = an_json_get(text, "bodies");
    for (const char *b = an_json_first(bodies); b; b = an_json_next(b)) m->body_count++;
    if (m->body_count && !(m->bodies = calloc(m->body_count, sizeof *m->bodies))) return OPEN_IO;
    water_body *w = m->bodies;
    for (const char *b = an_json_first(bodies); b; b = an_json_next(b), w++) {
        const char *fresh = an_json_get(b, "fresh");
        *w = (water_body){(uint64_t)json_i64(b, "id", 0), json_i64(b, "surface_y_mm", 0), {0}, 0, fresh && !strncmp(fresh, "true", 4),
            (int32_t)json_i64(b, "flow_x_milli", 0), (int32_t)json_i64(b, "flow_z_milli", 0)};
        for (const char *v = an_json_first(an_json_get(b, "bounds_mm")); v && w->bounded < 4; v = an_json_next(v))
            w->bounded += !an_json_i64(v, &w->bounds[w->bounded]);
        w->bounded = w->bounded == 4;
    }
    return 0;
}

static uint32_t load_objects(map *m, const char *text)
{
    const char *objects = an_json_get(text, "objects");
    for (const char *o = an_json_first(objects); o; o = an_json_next(o)) m->object_count++;
    if (m->object_count && !(m->objects = calloc(m->object_count, sizeof *m->objects))) return OPEN_IO;
    NativeMapWorldObject *w = m->objects;
    for (const char *o = an_json_first(objects); o; o = an_json_next(o), w++) {
        *w = (NativeMapWorldObject){(uint64_t)json_i64(o, "id", 0), (uint64_t)json_i64(o, "definition", 0),
            json_i64(o, "x_mm", 0), json_i64(o, "y_mm", 0), json_i64(o, "z_mm", 0), 0, (uint32_t)json_i64(o, "flags", 0)};
        w->PartitionId = partition_at(m, w->WorldXMillimeters, w->WorldZMillimeters);
    }
    return 0;
}

/* Grids need samples x samples entries of their width. */
static uint32_t load_grid(const char *entry, char **data, size_t length, size_t width, uint32_t *samples, void **grid)
{
    int64_t n = json_i64(entry, "samples", 0);
    if (n < 2 || n > 65536 || (size_t)(n * n) * width != length) return OPEN_INVALID;
    *samples = (uint32_t)n;
    *grid = *data; /* little-endian on the machines this stand-in runs on */
    *data = NULL;
    return 0;
}

static uint32_t map_load(map *m, const char *root)
{
    char *path = NULL, *text = NULL;
    if (asprintf(&path, "%s/map_package.json", root) < 0) return OPEN_IO;
    text = an_read_file(path, FILE_LIMIT, NULL);
    free(path);
    if (!text) return OPEN_NOT_FOUND;
    const char *end = an_json_skip(text);
    uint32_t reason = !end || *text != '{' ? OPEN_INVALID : json_i64(text, "contract_version", 0) != CONTRACT_VERSION ? OPEN_VERSION : 0;
    NativeMapPackageInfo *info = &m->info;
    if (!reason) {
        *info = (NativeMapPackageInfo){(uint64_t)json_i64(text, "world_revision", 0), json_i64(text, "world_min_y_mm", 0),
            json_i64(text, "world_max_y_mm", 0), json_i64(text, "world_edge_mm", 0), json_i64(text, "partition_edge_mm", 0), 0, 0, 0, 0};
        m->world_checksum = json_text(text, "world_checksum");
        m->package_checksum = json_text(text, "package_checksum");
        m->generator = json_text(text, "generator_build");
        if (info->WorldEdgeMillimeters <= 0 || info->PartitionEdgeMillimeters <= 0 || info->WorldMaxYMillimeters < info->WorldMinYMillimeters) reason = OPEN_INVALID;
    }
    if (!reason) {
        m->columns = (uint32_t)((info->WorldEdgeMillimeters + info->PartitionEdgeMillimeters - 1) / info->PartitionEdgeMillimeters);
        info->PartitionCount = m->columns * m->columns;
    }
    for (const char *f = reason ? NULL : an_json_first(an_json_get(text, "files")); f && !reason; f = an_json_next(f)) {
        char *kind = an_json_string(an_json_get(f, "kind")), *data = NULL;
        size_t length = 0;
        if (!(reason = read_payload(root, f, &data, &length))) {
            info->PayloadFiles++;
            if (kind && !strcmp(kind, "height") && !m->heights) {
                reason = load_grid(f, &data, length, 4, &m->height_samples, (void **)&m->heights);
                info->HeightTiles++;
            } else if (kind && !strcmp(kind, "terrain_class") && !m->classes) {
                reason = load_grid(f, &data, length, 1, &m->class_samples, (void **)&m->classes);
                info->TerrainTiles++;
            } else if (kind && !strcmp(kind, "water")) {
                reason = an_json_skip(data) ? load_water(m, data) : OPEN_INVALID;
            } else if (kind && !strcmp(kind, "world_objects")) {
                reason = an_json_skip(data) ? load_objects(m, data) : OPEN_INVALID;
            }
        }
        free(kind);
        free(data);
    }
    if (!reason && !m->heights) reason = OPEN_INVALID;
    free(text);
    return reason;
}

static map *map_lock(uint64_t handle) { return (map *)an_registry_lock(&g_maps, handle); }

static int map_unlock(int status) { return an_registry_unlock(&g_maps, status); }

AN_EXPORT int alteren_net_map_open(const uint8_t *root, size_t length, uint64_t *out_handle, uint32_t *reason)
{
    if (!root || !length || !out_handle || !reason) return AN_INVALID_ARGUMENT;
    *out_handle = 0;
    char *folder = strndup((const char *)root, length);
    map *m = calloc(1, sizeof *m);
    *reason = folder && m ? map_load(m, folder) : OPEN_IO;
    free(folder);
    if (*reason) {
        if (m) map_free(m);
        return AN_PROTOCOL;
    }
    *out_handle = an_registry_add(&g_maps, &m->node);
    return AN_OK;
}

AN_EXPORT int alteren_net_map_close(uint64_t handle)
{
    map *m = (map *)an_registry_remove(&g_maps, handle);
    if (!m) return AN_INVALID_ARGUMENT;
    map_free(m);
    return AN_OK;
}

AN_EXPORT int alteren_net_map_get_info(uint64_t handle, NativeMapPackageInfo *info)
{
    map *m = info ? map_lock(handle) : NULL;
    if (!m) return AN_INVALID_ARGUMENT;
    *info = m->info;
    return map_unlock(AN_OK);
}

static int copy_map_text(uint64_t handle, int which, uint8_t *buffer, size_t capacity, size_t *length)
{
    map *m = map_lock(handle);
    if (!m) return AN_INVALID_ARGUMENT;
    const char *text = which == 0 ? m->world_checksum : which == 1 ? m->package_checksum : m->generator;
    return map_unlock(an_copy_text(text, strlen(text), buffer, capacity, length));
}

AN_EXPORT int alteren_net_map_copy_world_checksum(uint64_t h, uint8_t *buffer, size_t capacity, size_t *length) { return copy_map_text(h, 0, buffer, capacity, length); }
AN_EXPORT int alteren_net_map_copy_package_checksum(uint64_t h, uint8_t *buffer, size_t capacity, size_t *length) { return copy_map_text(h, 1, buffer, capacity, length); }
AN_EXPORT int alteren_net_map_copy_generator_build(uint64_t h, uint8_t *buffer, size_t capacity, size_t *length) { return copy_map_text(h, 2, buffer, capacity, length); }

/* The four grid samplers: row-major, z outer, one entry per (origin + column * stepX, origin + row * stepZ). */
static int sample_grid(uint64_t handle, const NativeMapHeightGridRequest *request, void *out, size_t count, int what)
{
    if (!request || !out || (uint64_t)request->Width * request->Height > count || request->StepXMillimeters < 0 || request->StepZMillimeters < 0)
        return AN_INVALID_ARGUMENT;
    map *m = map_lock(handle);
    if (!m) return AN_INVALID_ARGUMENT;
    for (uint32_t row = 0, i = 0; row < request->Height; row++) {
        for (uint32_t column = 0; column < request->Width; column++, i++) {
            int64_t x = request->OriginXMillimeters + column * request->StepXMillimeters, z = request->OriginZMillimeters + row * request->StepZMillimeters;
            if (what == 0) ((int32_t *)out)[i] = height_at(m, x, z);
            else if (what == 1) ((uint8_t *)out)[i] = class_at(m, x, z);
            else if (what == 3) ((NativeMapWaterSample *)out)[i] = water_at(m, x, z);
            else {
                NativeMapWaterSample water = water_at(m, x, z);
                ((NativeMapWorldSample *)out)[i] = (NativeMapWorldSample){height_at(m, x, z), partition_at(m, x, z), water.TerrainClass, (uint8_t)water.Flags};
            }
        }
    }
    return map_unlock(AN_OK);
}

AN_EXPORT int alteren_net_map_sample_height_grid(uint64_t h, const NativeMapHeightGridRequest *r, int32_t *out, size_t count) { return sample_grid(h, r, out, count, 0); }
AN_EXPORT int alteren_net_map_sample_terrain_grid(uint64_t h, const NativeMapHeightGridRequest *r, uint8_t *out, size_t count) { return sample_grid(h, r, out, count, 1); }
AN_EXPORT int alteren_net_map_sample_world_grid(uint64_t h, const NativeMapHeightGridRequest *r, NativeMapWorldSample *out, size_t count) { return sample_grid(h, r, out, count, 2); }
AN_EXPORT int alteren_net_map_sample_water_grid(uint64_t h, const NativeMapHeightGridRequest *r, NativeMapWaterSample *out, size_t count) { return sample_grid(h, r, out, count, 3); }

/* Two passes: without a buffer the count of objects inside the bounds, else up to capacity of them. */
AN_EXPORT int alteren_net_map_query_world_objects(uint64_t handle, const NativeMapBoundsQuery *query, NativeMapWorldObject *buffer, size_t capacity, size_t *count)
{
    map *m = query && count ? map_lock(handle) : NULL;
    if (!m) return AN_INVALID_ARGUMENT;
    *count = 0;
    for (uint32_t i = 0; i < m->object_count; i++) {
        const NativeMapWorldObject *o = &m->objects[i];
        if (o->WorldXMillimeters < query->MinXMillimeters || o->WorldXMillimeters > query->MaxXMillimeters
            || o->WorldZMillimeters < query->MinZMillimeters || o->WorldZMillimeters > query->MaxZMillimeters) continue;
        if (!buffer) ++*count;
        else if (*count < capacity) buffer[(*count)++] = *o;
    }
    return map_unlock(AN_OK);
}
