/*
 * Stand-in for the network SDK's native library alteren_network: the movement kernel, the
 * direction projection and the local player's prediction (prepare, commit, rebase, reconcile).
 *
 * Kernel (shared with the server, which steps the same exported function):
 *   direction  forward = (sin yaw, cos yaw), right = (cos yaw, -sin yaw) in world XZ; axes are
 *              value / 127 clamped to [-1, 1]; the sum is scaled down to length 1 when longer.
 *   speed      Walk 2700, Run 5400, Sprint 7200 mm/s; horizontal velocity = direction * speed.
 *   vertical   a grounded jump request without the latch sets vy = 5000 mm/s, leaves the ground
 *              and latches; the latch clears on a sample without jump. In the air
 *              vy -= 9810 mm/s^2 * dt (not below -50000), dy = (vy_old + vy_new) / 2 * dt.
 *   ground     flat at the committed GroundY: a falling body at or below it lands there.
 *   duration   every input sample is one step of 50 ms (the client sends 20 samples a second).
 */
#include "alteren_network.h"

#include <math.h>
#include <stdlib.h>
#include <string.h>

#define AN_WALK_SPEED 2700
#define AN_RUN_SPEED 5400
#define AN_SPRINT_SPEED 7200
#define AN_JUMP_SPEED 5000
#define AN_GRAVITY 9810
#define AN_TERMINAL_SPEED 50000
#define AN_INPUT_STEP_MS 50
#define AN_MAX_STEP_MS 250
/* Reconcile: below this error nothing is corrected, above the hard limit the pose snaps. */
#define AN_SOFT_ERROR_MM 25
#define AN_HARD_ERROR_MM 2000
#define AN_SOFT_BLEND_MS 100

static const double AN_PI = 3.14159265358979323846;

static void project(int8_t forward, int8_t strafe, double yaw, double *x, double *z)
{
    double f = forward / 127.0, s = strafe / 127.0;
    if (f < -1.0) f = -1.0;
    if (s < -1.0) s = -1.0;
    double sy = sin(yaw), cy = cos(yaw);
    double wx = sy * f + cy * s;
    double wz = cy * f - sy * s;
    double length = sqrt(wx * wx + wz * wz);
    if (length > 1.0) {
        wx /= length;
        wz /= length;
    }
    *x = wx;
    *z = wz;
}

AN_EXPORT int alteren_net_movement_project_direction(int8_t forward, int8_t strafe, float yaw_radians, NativeMovementDirection *direction)
{
    if (!direction) return AN_INVALID_ARGUMENT;
    direction->WorldX = 0;
    direction->WorldZ = 0;
    if (!isfinite(yaw_radians)) return AN_INVALID_ARGUMENT;
    double x, z;
    project(forward, strafe, yaw_radians, &x, &z);
    direction->WorldX = (float)x;
    direction->WorldZ = (float)z;
    return AN_OK;
}

AN_EXPORT int alteren_net_movement_kernel_step(const NativeMovementKernelInput *input, MovementKernelOutput *output)
{
    if (!input || !output) return AN_INVALID_ARGUMENT;
    memset(output, 0, sizeof *output);
    if (input->DeltaMillis == 0 || input->DeltaMillis > AN_MAX_STEP_MS || input->RequestedMode > 2) return AN_INVALID_ARGUMENT;
    static const int32_t speeds[3] = { AN_WALK_SPEED, AN_RUN_SPEED, AN_SPRINT_SPEED };
    int64_t dt = input->DeltaMillis;
    double dx, dz;
    project(input->Forward, input->Strafe, input->YawMilliradians / 1000.0, &dx, &dz);
    int32_t vx = (int32_t)lround(dx * speeds[input->RequestedMode]);
    int32_t vz = (int32_t)lround(dz * speeds[input->RequestedMode]);
    int grounded = input->Grounded != 0;
    int latched = input->JumpLatched != 0;
    int32_t vy = input->VelocityYMillimetersPerSecond;
    if (!input->JumpRequested) latched = 0;
    if (grounded && input->JumpRequested && !latched) {
        vy = AN_JUMP_SPEED;
        grounded = 0;
        latched = 1;
    }
    int64_t displacement_y = 0;
    if (grounded) {
        vy = 0;
    } else {
        int64_t next = vy - an_div_round((int64_t)AN_GRAVITY * dt, 1000);
        if (next < -AN_TERMINAL_SPEED) next = -AN_TERMINAL_SPEED;
        displacement_y = an_div_round(((int64_t)vy + next) * dt, 2000);
        vy = (int32_t)next;
    }
    output->VelocityXMillimetersPerSecond = vx;
    output->VelocityYMillimetersPerSecond = vy;
    output->VelocityZMillimetersPerSecond = vz;
    output->DisplacementXMillimeters = (int32_t)an_div_round((int64_t)vx * dt, 1000);
    output->DisplacementYMillimeters = (int32_t)displacement_y;
    output->DisplacementZMillimeters = (int32_t)an_div_round((int64_t)vz * dt, 1000);
    output->Grounded = (uint8_t)grounded;
    output->JumpLatched = (uint8_t)latched;
    return AN_OK;
}

/* One kernel step of a body, then the landing on its flat ground. */
static void body_step(an_body *body, const an_input *input)
{
    NativeMovementKernelInput in = {
        body->vx, body->vy, body->vz, input->forward, input->strafe, input->mode, input->jump,
        body->grounded, body->latched, input->yaw_mrad, input->dt_ms
    };
    MovementKernelOutput out;
    if (alteren_net_movement_kernel_step(&in, &out) != AN_OK) return;
    body->x += out.DisplacementXMillimeters;
    body->y += out.DisplacementYMillimeters;
    body->z += out.DisplacementZMillimeters;
    body->vx = out.VelocityXMillimetersPerSecond;
    body->vy = out.VelocityYMillimetersPerSecond;
    body->vz = out.VelocityZMillimetersPerSecond;
    body->grounded = out.Grounded;
    body->latched = out.JumpLatched;
    body->yaw_mrad = input->yaw_mrad;
    if (!body->grounded && body->vy <= 0 && body->y <= body->ground_y) {
        body->y = body->ground_y;
        body->vy = 0;
        body->grounded = 1;
    }
}

static an_input *history_at(an_movement *m, uint32_t index)
{
    return &m->history[(m->history_head + index) % AN_INPUT_HISTORY];
}

/* Drops the inputs the server has already applied (sequence <= acknowledged). */
static void drop_acknowledged(an_movement *m, uint64_t acknowledged)
{
    while (m->history_count && history_at(m, 0)->seq <= acknowledged) {
        m->history_head = (m->history_head + 1) % AN_INPUT_HISTORY;
        m->history_count--;
    }
}

/* The predicted body: the authoritative base with every later input replayed. */
static an_body predict(an_movement *m)
{
    an_body body = m->base;
    for (uint32_t i = 0; i < m->history_count; i++) {
        an_input *input = history_at(m, i);
        if (input->seq <= m->base_seq) continue;
        body_step(&body, input);
        m->replay_steps++;
    }
    return body;
}

static int16_t quantize_yaw(double yaw)
{
    double normalized = fmod(yaw, 2.0 * AN_PI);
    if (normalized > AN_PI) normalized -= 2.0 * AN_PI;
    else if (normalized < -AN_PI) normalized += 2.0 * AN_PI;
    return (int16_t)lround(normalized * 1000.0);
}

static uint32_t mrad_to_millideg(int16_t mrad)
{
    int64_t millideg = llround(mrad * 180000.0 / AN_PI) % 360000;
    if (millideg < 0) millideg += 360000;
    return (uint32_t)millideg;
}

AN_EXPORT int alteren_net_local_movement_set_entity(uint64_t handle, uint64_t entity)
{
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    an_movement *m = &inst->movement;
    if (m->entity != entity) {
        m->entity = entity;
        m->has_base = 0;
        m->history_count = 0;
    }
    an_unlock();
    return AN_OK;
}

AN_EXPORT int alteren_net_local_movement_rebase(uint64_t handle, const NativeLocalMovementRebase *rebase)
{
    if (!rebase) return AN_INVALID_ARGUMENT;
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    an_movement *m = &inst->movement;
    if (m->entity == 0) m->entity = rebase->EntityId;
    memset(&m->base, 0, sizeof m->base);
    m->base.x = rebase->WorldXMillimeters;
    m->base.y = rebase->WorldYMillimeters;
    m->base.z = rebase->WorldZMillimeters;
    m->base.ground_y = rebase->WorldYMillimeters;
    m->base.grounded = 1;
    m->base.yaw_mrad = quantize_yaw((rebase->YawMillidegrees % 360000u) * AN_PI / 180000.0);
    m->base_entity = rebase->EntityId;
    m->base_tick = rebase->AuthoritativeTick;
    m->base_ms = an_now_ms();
    /* Inputs sent before the rebase belong to the old pose: commits for them are stale. */
    m->base_seq = m->has_last ? m->last.seq : 0;
    m->history_count = 0;
    m->has_base = 1;
    m->hard_pending = 1;
    an_unlock();
    return AN_OK;
}

AN_EXPORT int alteren_net_local_movement_commit(uint64_t handle, const NativeLocalMovementCommit *commit)
{
    if (!commit) return AN_INVALID_ARGUMENT;
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    an_movement *m = &inst->movement;
    if (m->entity == 0) m->entity = commit->EntityId;
    if (commit->EntityId != m->entity) goto done;
    int same_epoch = m->has_base && commit->MovementEpoch == m->epoch;
    if (m->has_base && !same_epoch) m->epoch_mismatches++;
    if (same_epoch && commit->DiscontinuityReason == 0 &&
        (commit->Sequence < m->base_seq || (commit->Sequence == m->base_seq && commit->AuthoritativeTick < m->base_tick))) {
        m->stale++;
        goto done;
    }
    m->base.x = commit->WorldXMillimeters;
    m->base.y = commit->WorldYMillimeters;
    m->base.z = commit->WorldZMillimeters;
    m->base.ground_y = commit->GroundYMillimeters;
    m->base.vx = commit->VelocityXMillimetersPerSecond;
    m->base.vy = commit->VelocityYMillimetersPerSecond;
    m->base.vz = commit->VelocityZMillimetersPerSecond;
    m->base.grounded = commit->Grounded;
    m->base.latched = commit->JumpLatched;
    m->base.yaw_mrad = commit->YawMilliradians;
    m->base_entity = commit->EntityId;
    m->base_seq = commit->Sequence;
    m->base_tick = commit->AuthoritativeTick;
    m->base_ms = an_now_ms();
    m->epoch = commit->MovementEpoch;
    m->has_base = 1;
    if (commit->DiscontinuityReason != 0) m->hard_pending = 1;
    drop_acknowledged(m, commit->Sequence);
done:
    an_unlock();
    return AN_OK;
}

AN_EXPORT int alteren_net_local_movement_prepare_input(uint64_t handle, int8_t forward, int8_t strafe, float yaw_radians,
                                                      uint8_t mode, uint8_t jump, NativePreparedMovementInput *prepared)
{
    if (!prepared) return AN_INVALID_ARGUMENT;
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    int status = AN_OK;
    if (!isfinite(yaw_radians) || mode > 2) {
        status = an_fail(inst, AN_INVALID_ARGUMENT, "prepare_input: yaw must be finite and mode 0..2");
        goto done;
    }
    an_movement *m = &inst->movement;
    an_input input;
    memset(&input, 0, sizeof input);
    input.seq = ++m->next_seq;
    input.tick = an_now_ms() - inst->created_ms + 1;
    if (m->has_last && input.tick <= m->last.tick) input.tick = m->last.tick + 1;
    input.forward = forward;
    input.strafe = strafe;
    input.mode = mode;
    input.jump = jump ? 1 : 0;
    input.yaw_mrad = quantize_yaw(yaw_radians);
    input.dt_ms = AN_INPUT_STEP_MS;
    if (m->history_count == AN_INPUT_HISTORY) {
        m->history_head = (m->history_head + 1) % AN_INPUT_HISTORY;
        m->history_count--;
        m->overflows++;
    }
    *history_at(m, m->history_count++) = input;
    memset(prepared, 0, sizeof *prepared);
    prepared->ClientTick = input.tick;
    prepared->Sequence = input.seq;
    prepared->Forward = input.forward;
    prepared->Strafe = input.strafe;
    prepared->RequestedMode = input.mode;
    prepared->JumpRequested = input.jump;
    prepared->YawMilliradians = input.yaw_mrad;
    if (m->has_last) {
        prepared->RedundantSequence = m->last.seq;
        prepared->RedundantClientTick = m->last.tick;
        prepared->RedundantForward = m->last.forward;
        prepared->RedundantStrafe = m->last.strafe;
        prepared->RedundantRequestedMode = m->last.mode;
        prepared->RedundantJumpRequested = m->last.jump;
        prepared->RedundantYawMilliradians = m->last.yaw_mrad;
    }
    m->last = input;
    m->has_last = 1;
done:
    an_unlock();
    return status;
}

AN_EXPORT int alteren_net_local_movement_reconcile(uint64_t handle, const NativeLocalMovementPresentation *presented,
                                                   LocalMovementCorrection *correction)
{
    if (!presented || !correction) return AN_INVALID_ARGUMENT;
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    an_movement *m = &inst->movement;
    memset(correction, 0, sizeof *correction);
    int status = AN_OK;
    if (!m->has_base || presented->EntityId != m->base_entity) {
        status = AN_NOT_FOUND;
        goto done;
    }
    an_body body = predict(m);
    double ex = (double)(body.x - presented->WorldXMillimeters);
    double ey = (double)(body.y - presented->WorldYMillimeters);
    double ez = (double)(body.z - presented->WorldZMillimeters);
    double error = sqrt(ex * ex + ey * ey + ez * ez);
    uint32_t error_mm = error > 4e9 ? 4000000000u : (uint32_t)lround(error);
    correction->EntityId = presented->EntityId;
    correction->AuthoritativeTick = m->base_tick;
    correction->ErrorMillimeters = error_mm;
    correction->YawMillidegrees = mrad_to_millideg(body.yaw_mrad);
    correction->VerticalVelocityMillimetersPerSecond = body.vy;
    correction->Grounded = body.grounded;
    correction->JumpLatched = body.latched;
    if (m->hard_pending || error_mm > AN_HARD_ERROR_MM) {
        correction->Mode = 2;
        correction->BlendPermille = 1000;
        correction->WorldXMillimeters = body.x;
        correction->WorldYMillimeters = body.y;
        correction->WorldZMillimeters = body.z;
        m->hard_pending = 0;
        m->hard++;
    } else if (error_mm > AN_SOFT_ERROR_MM) {
        uint32_t blend = presented->DeltaMillis * 1000u / AN_SOFT_BLEND_MS;
        if (blend < 50) blend = 50;
        if (blend > 1000) blend = 1000;
        correction->Mode = 1;
        correction->BlendPermille = blend;
        correction->WorldXMillimeters = presented->WorldXMillimeters + an_div_round((body.x - presented->WorldXMillimeters) * (int64_t)blend, 1000);
        correction->WorldYMillimeters = presented->WorldYMillimeters + an_div_round((body.y - presented->WorldYMillimeters) * (int64_t)blend, 1000);
        correction->WorldZMillimeters = presented->WorldZMillimeters + an_div_round((body.z - presented->WorldZMillimeters) * (int64_t)blend, 1000);
        m->soft++;
    } else {
        correction->WorldXMillimeters = presented->WorldXMillimeters;
        correction->WorldYMillimeters = presented->WorldYMillimeters;
        correction->WorldZMillimeters = presented->WorldZMillimeters;
    }
    m->errors[m->error_head] = error_mm;
    m->error_head = (m->error_head + 1) % AN_ERROR_SAMPLES;
    if (m->error_count < AN_ERROR_SAMPLES) m->error_count++;
    if (error_mm > m->error_max) m->error_max = error_mm;
done:
    an_unlock();
    return status;
}

static int compare_u32(const void *a, const void *b)
{
    uint32_t x = *(const uint32_t *)a, y = *(const uint32_t *)b;
    return x < y ? -1 : x > y;
}

void an_movement_fill_stats(an_instance *inst, NativeStats *stats)
{
    an_movement *m = &inst->movement;
    stats->LocalInputHistoryDepth = m->history_count;
    stats->MovementSoftCorrections = m->soft;
    stats->MovementHardSnaps = m->hard;
    stats->MovementInputHistoryOverflows = m->overflows;
    stats->MovementStaleCommits = m->stale;
    stats->MovementEpochMismatches = m->epoch_mismatches;
    stats->MovementReplaySteps = m->replay_steps;
    stats->MovementCommitAgeMillis = m->has_base ? (uint32_t)(an_now_ms() - m->base_ms) : 0;
    stats->MovementErrorMaxMillimeters = m->error_max;
    if (m->error_count) {
        uint32_t sorted[AN_ERROR_SAMPLES];
        memcpy(sorted, m->errors, m->error_count * sizeof sorted[0]);
        qsort(sorted, m->error_count, sizeof sorted[0], compare_u32);
        stats->MovementErrorP50Millimeters = sorted[(m->error_count - 1) * 50 / 100];
        stats->MovementErrorP95Millimeters = sorted[(m->error_count - 1) * 95 / 100];
        stats->MovementErrorP99Millimeters = sorted[(m->error_count - 1) * 99 / 100];
    }
}
