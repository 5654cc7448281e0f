/*
 * Stand-in for the network SDK's native library alteren_network: the replication registry
 * (entities from applied batches, their recent transforms and interpolated render samples).
 *
 * Units shared with the server and the runtime: world mm = cell * 65536 + local (a cell is
 * 65.536 m, the local offset counts millimetres); yaw millidegrees = yaw * 360000 / 65536.
 */
#include "alteren_network.h"

#include <stdlib.h>
#include <string.h>

#define AN_CELL_MM 65536
#define AN_MAX_EXTRAPOLATION_MS 250u
#define AN_DEFAULT_INTERVAL_MS 50u

static an_entity *find(an_replication *r, uint64_t id)
{
    for (uint32_t i = 0; i < r->count; i++)
        if (r->entities[i].id == id) return &r->entities[i];
    return NULL;
}

static an_entity *add(an_replication *r, uint64_t id)
{
    if (r->count == r->capacity) {
        uint32_t capacity = r->capacity ? r->capacity * 2 : 64;
        an_entity *grown = realloc(r->entities, capacity * sizeof *grown);
        if (!grown) return NULL;
        r->entities = grown;
        r->capacity = capacity;
    }
    an_entity *entity = &r->entities[r->count++];
    memset(entity, 0, sizeof *entity);
    entity->id = id;
    return entity;
}

static void remove_entity(an_replication *r, an_entity *entity)
{
    *entity = r->entities[--r->count];
}

static an_sample *sample_at(an_entity *entity, uint32_t index)
{
    return &entity->history[(entity->history_head + index) % AN_ENTITY_HISTORY];
}

/* The operation's transform, when it carries one (payload flag 0x01), as the entity's sample of the tick. */
static void apply_transform(an_entity *entity, const NativeReplicationOperation *op, uint64_t tick, uint64_t now)
{
    if (!(op->PayloadFlags & 0x01u)) return;
    an_sample *last = entity->history_count ? sample_at(entity, entity->history_count - 1) : NULL;
    if (!last || last->tick != tick) {
        if (entity->history_count == AN_ENTITY_HISTORY) {
            entity->history_head = (entity->history_head + 1) % AN_ENTITY_HISTORY;
            entity->history_count--;
        }
        last = sample_at(entity, entity->history_count++);
    }
    last->tick = tick;
    last->at_ms = now;
    last->x = (int64_t)op->Transform.CellX * AN_CELL_MM + op->Transform.LocalX;
    last->y = (int64_t)op->Transform.CellY * AN_CELL_MM + op->Transform.LocalY;
    last->z = (int64_t)op->Transform.CellZ * AN_CELL_MM + op->Transform.LocalZ;
    last->yaw = (uint32_t)(((uint64_t)op->Transform.Yaw * 360000u + 32768u) / 65536u) % 360000u;
}

AN_EXPORT int alteren_net_replication_apply_batch(uint64_t handle, uint64_t tick, const NativeReplicationOperation *ops, size_t count)
{
    if (count && !ops) return AN_INVALID_ARGUMENT;
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    an_replication *r = &inst->replication;
    int status = AN_OK;
    for (size_t i = 0; i < count; i++) {
        if (ops[i].OpKind > 2 || ops[i].StatusCount > 8) {
            status = an_fail(inst, AN_INVALID_ARGUMENT, "replication_apply_batch: operation %zu has kind %u, %u statuses",
                             i, ops[i].OpKind, ops[i].StatusCount);
            goto done;
        }
    }
    uint64_t now = an_now_ms();
    if (tick != r->last_tick) {
        if (r->last_batch_ms) {
            uint32_t interval = (uint32_t)(now - r->last_batch_ms);
            if (!r->has_interval) {
                r->interval_ms = interval;
                r->jitter_ms = 0;
                r->has_interval = 1;
            } else {
                uint32_t deviation = interval > r->interval_ms ? interval - r->interval_ms : r->interval_ms - interval;
                r->interval_ms = (r->interval_ms * 7 + interval) / 8;
                r->jitter_ms = (r->jitter_ms * 3 + deviation) / 4;
            }
        }
        r->last_batch_ms = now;
        r->last_tick = tick;
    }
    for (size_t i = 0; i < count; i++) {
        const NativeReplicationOperation *op = &ops[i];
        an_entity *entity = find(r, op->EntityId);
        if (op->OpKind == 0) {
            if (!entity) continue;
            remove_entity(r, entity);
        } else if (op->OpKind == 1) {
            if (!entity) entity = add(r, op->EntityId);
            if (!entity) {
                status = an_fail(inst, AN_SYSTEM, "replication_apply_batch: out of memory");
                goto done;
            }
            entity->history_count = 0;
            apply_transform(entity, op, tick, now);
        } else {
            if (!entity) continue;
            apply_transform(entity, op, tick, now);
        }
    }
done:
    an_unlock();
    return status;
}

AN_EXPORT int alteren_net_replication_clear(uint64_t handle)
{
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    an_replication *r = &inst->replication;
    r->count = 0;
    r->last_tick = 0;
    r->last_batch_ms = 0;
    r->has_interval = 0;
    an_unlock();
    return AN_OK;
}

static int64_t lerp(int64_t a, int64_t b, uint64_t numerator, uint64_t denominator)
{
    return a + an_div_round((b - a) * (int64_t)numerator, (int64_t)denominator);
}

static uint32_t lerp_yaw(uint32_t a, uint32_t b, int64_t numerator, int64_t denominator)
{
    int64_t difference = ((int64_t)b - (int64_t)a + 540000) % 360000 - 180000;
    int64_t yaw = ((int64_t)a + an_div_round(difference * numerator, denominator)) % 360000;
    return (uint32_t)(yaw < 0 ? yaw + 360000 : yaw);
}

/* The pose at render time `at` (ms): interpolated between the two samples around it, or
 * extrapolated past the newest by at most 250 ms. Returns the extrapolated milliseconds. */
static uint32_t sample_entity(an_entity *entity, uint64_t at, NativeReplicationRenderTransform *out)
{
    memset(out, 0, sizeof *out);
    out->EntityId = entity->id;
    uint32_t n = entity->history_count;
    an_sample *first = sample_at(entity, 0), *newest = sample_at(entity, n - 1);
    const an_sample *pose = newest;
    if (n == 1 || at <= first->at_ms) {
        pose = n == 1 ? newest : first;
    } else if (at < newest->at_ms) {
        for (uint32_t i = 0; i + 1 < n; i++) {
            an_sample *a = sample_at(entity, i), *b = sample_at(entity, i + 1);
            if (at < a->at_ms || at >= b->at_ms) continue;
            uint64_t span = b->at_ms - a->at_ms, into = at - a->at_ms;
            out->SampleTick = a->tick + (uint64_t)an_div_round((int64_t)(b->tick - a->tick) * (int64_t)into, (int64_t)span);
            out->WorldXMillimeters = lerp(a->x, b->x, into, span);
            out->WorldYMillimeters = lerp(a->y, b->y, into, span);
            out->WorldZMillimeters = lerp(a->z, b->z, into, span);
            out->YawMillidegrees = lerp_yaw(a->yaw, b->yaw, (int64_t)into, (int64_t)span);
            out->Flags = 1u;
            return 0;
        }
    } else {
        an_sample *previous = sample_at(entity, n - 2);
        uint64_t span = newest->at_ms - previous->at_ms, ahead = at - newest->at_ms;
        if (span > 0 && ahead > 0) {
            uint32_t flags = 2u;
            if (ahead > AN_MAX_EXTRAPOLATION_MS) {
                ahead = AN_MAX_EXTRAPOLATION_MS;
                flags |= 4u;
            }
            out->SampleTick = newest->tick;
            out->WorldXMillimeters = newest->x + an_div_round((newest->x - previous->x) * (int64_t)ahead, (int64_t)span);
            out->WorldYMillimeters = newest->y + an_div_round((newest->y - previous->y) * (int64_t)ahead, (int64_t)span);
            out->WorldZMillimeters = newest->z + an_div_round((newest->z - previous->z) * (int64_t)ahead, (int64_t)span);
            out->YawMillidegrees = newest->yaw;
            out->Flags = flags;
            return (uint32_t)ahead;
        }
    }
    out->SampleTick = pose->tick;
    out->WorldXMillimeters = pose->x;
    out->WorldYMillimeters = pose->y;
    out->WorldZMillimeters = pose->z;
    out->YawMillidegrees = pose->yaw;
    return 0;
}

/* Adaptive delay: the measured batch interval plus twice its jitter, 50..500 ms. */
static uint32_t adaptive_delay(an_replication *r)
{
    uint32_t interval = r->has_interval ? r->interval_ms : AN_DEFAULT_INTERVAL_MS;
    uint32_t delay = interval + 2 * r->jitter_ms;
    return delay < 50 ? 50 : (delay > 500 ? 500 : delay);
}

static void adaptive_sample(an_replication *r, an_entity *entity, uint64_t now, NativeReplicationRenderTransform *transform,
                            NativeReplicationInterpolationState *state)
{
    uint32_t delay = adaptive_delay(r);
    uint32_t ahead = sample_entity(entity, now - delay, transform);
    memset(state, 0, sizeof *state);
    state->EntityId = entity->id;
    state->DelayMillis = delay;
    state->SnapshotIntervalMillis = r->has_interval ? r->interval_ms : AN_DEFAULT_INTERVAL_MS;
    state->JitterMillis = r->jitter_ms;
    state->Flags = r->has_interval && entity->history_count >= 2 ? 1u : 0u;
    state->ExtrapolationMillis = ahead;
    state->MaxExtrapolationMillis = AN_MAX_EXTRAPOLATION_MS;
}

AN_EXPORT int alteren_net_replication_sample_adaptive_render_transforms(uint64_t handle, NativeReplicationRenderTransform *transforms,
                                                                        NativeReplicationInterpolationState *states, size_t capacity, size_t *count)
{
    if (!count) return AN_INVALID_ARGUMENT;
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    an_replication *r = &inst->replication;
    size_t needed = 0;
    for (uint32_t i = 0; i < r->count; i++)
        if (r->entities[i].history_count) needed++;
    *count = needed;
    int status = AN_OK;
    if (needed > capacity) status = AN_BUFFER_TOO_SMALL;
    else if (needed && (!transforms || !states)) status = AN_INVALID_ARGUMENT;
    else {
        uint64_t now = an_now_ms();
        size_t written = 0;
        for (uint32_t i = 0; i < r->count; i++) {
            if (!r->entities[i].history_count) continue;
            adaptive_sample(r, &r->entities[i], now, &transforms[written], &states[written]);
            written++;
        }
    }
    an_unlock();
    return status;
}

void an_replication_free(an_replication *replication)
{
    free(replication->entities);
    memset(replication, 0, sizeof *replication);
}

void an_replication_fill_stats(an_instance *inst, NativeStats *stats)
{
    an_replication *r = &inst->replication;
    stats->ReplicatedEntityCount = r->count;
    stats->ReplicatedEntityCapacity = r->capacity;
    uint32_t samples = 0;
    for (uint32_t i = 0; i < r->count; i++) samples += r->entities[i].history_count;
    stats->ReplicationHistoryCount = samples;
    stats->ReplicationHistoryCapacity = r->capacity * AN_ENTITY_HISTORY;
}
