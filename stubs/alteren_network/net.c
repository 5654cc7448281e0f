/*
 * Stand-in for the network SDK's native library alteren_network: contract checks, handles,
 * the UDP socket with the 50-byte LIOR header, the client session state by message kind,
 * poll, lifecycle (silence probe), stats and last error.
 * Reliable classes are sent once (loopback does not lose datagrams); the header carries
 * PacketSeq, ChannelSeq and, as AckSeq/AckBits, what arrived, so the server stops resending.
 * Inbound duplicates of a PacketSeq (the server's resends) and, once ZoneAccepted has given the
 * TransportEpoch, datagrams of another SessionEpoch are dropped.
 */
#define _GNU_SOURCE
#include "alteren_network.h"

#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

_Static_assert(sizeof(NativeStats) == 368, "NativeStats");
_Static_assert(offsetof(NativeStats, TxQueueDepth) == 200, "NativeStats u32 block");
_Static_assert(offsetof(NativeStats, MovementInputHistoryOverflows) == 280, "NativeStats movement block");
_Static_assert(offsetof(NativeStats, MovementCommitAgeMillis) == 344, "NativeStats movement u32 block");
_Static_assert(sizeof(NativeLifecycleState) == 56, "NativeLifecycleState");
_Static_assert(sizeof(NativeReplicationTransform) == 20, "NativeReplicationTransform");
_Static_assert(sizeof(NativeReplicationStatus) == 16, "NativeReplicationStatus");
_Static_assert(sizeof(NativeReplicationOperation) == 200, "NativeReplicationOperation");
_Static_assert(offsetof(NativeReplicationOperation, Status) == 72, "NativeReplicationOperation statuses");
_Static_assert(sizeof(NativeReplicationInterpolationState) == 40, "NativeReplicationInterpolationState");
_Static_assert(sizeof(NativeReplicationRenderTransform) == 48, "NativeReplicationRenderTransform");
_Static_assert(sizeof(NativeInventoryPageHeader) == 32, "NativeInventoryPageHeader");
_Static_assert(sizeof(NativeInventoryItem) == 48, "NativeInventoryItem");
_Static_assert(sizeof(NativeMovementDirection) == 8, "NativeMovementDirection");
_Static_assert(sizeof(NativeMovementKernelInput) == 24, "NativeMovementKernelInput");
_Static_assert(sizeof(MovementKernelOutput) == 28, "MovementKernelOutput");
_Static_assert(sizeof(NativePreparedMovementInput) == 48, "NativePreparedMovementInput");
_Static_assert(sizeof(NativeLocalMovementCommit) == 96, "NativeLocalMovementCommit");
_Static_assert(offsetof(NativeLocalMovementCommit, GroundYMillimeters) == 80, "NativeLocalMovementCommit ground");
_Static_assert(sizeof(NativeMessageOptions) == 24, "NativeMessageOptions");
_Static_assert(sizeof(NativeLocalMovementRebase) == 48, "NativeLocalMovementRebase");
_Static_assert(sizeof(NativeLocalMovementPresentation) == 40, "NativeLocalMovementPresentation");
_Static_assert(sizeof(LocalMovementCorrection) == 64, "LocalMovementCorrection");

#define AN_MAX_INSTANCES 64
#define AN_PROBE_ID_BASE 0xA17E000000000000ull
/* Lifecycle: a heartbeat a second; probe after 5 s of zone silence, fail 2 s later. */
#define AN_HEARTBEAT_MS 1000u
#define AN_SILENCE_MS 5000u
#define AN_PROBE_GRACE_MS 2000u

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static an_instance *g_instances[AN_MAX_INSTANCES];
static uint64_t g_next_handle = 1;

/* ---- shared helpers ---- */

uint64_t an_now_ms(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint64_t)now.tv_sec * 1000u + (uint64_t)now.tv_nsec / 1000000u;
}

int64_t an_div_round(int64_t numerator, int64_t denominator)
{
    if (numerator >= 0) return (numerator + denominator / 2) / denominator;
    return -((-numerator + denominator / 2) / denominator);
}

an_instance *an_lock(uint64_t handle)
{
    pthread_mutex_lock(&g_lock);
    if (handle != 0) {
        for (int i = 0; i < AN_MAX_INSTANCES; i++) {
            if (g_instances[i] && g_instances[i]->handle == handle) return g_instances[i];
        }
    }
    pthread_mutex_unlock(&g_lock);
    return NULL;
}

void an_unlock(void)
{
    pthread_mutex_unlock(&g_lock);
}

an_node *an_registry_lock(an_registry *registry, uint64_t handle)
{
    pthread_mutex_lock(&registry->lock);
    for (an_node *node = registry->head; node; node = node->next)
        if (node->handle == handle) return node;
    pthread_mutex_unlock(&registry->lock);
    return NULL;
}

int an_registry_unlock(an_registry *registry, int status)
{
    pthread_mutex_unlock(&registry->lock);
    return status;
}

uint64_t an_registry_add(an_registry *registry, an_node *node)
{
    pthread_mutex_lock(&registry->lock);
    uint64_t handle = node->handle = registry->next_handle++;
    node->next = registry->head;
    registry->head = node;
    pthread_mutex_unlock(&registry->lock);
    return handle;
}

an_node *an_registry_remove(an_registry *registry, uint64_t handle)
{
    pthread_mutex_lock(&registry->lock);
    an_node *found = NULL;
    for (an_node **link = &registry->head; *link; link = &(*link)->next) {
        if ((*link)->handle != handle) continue;
        found = *link;
        *link = found->next;
        break;
    }
    pthread_mutex_unlock(&registry->lock);
    return found;
}

int an_fail(an_instance *inst, int status, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    int written = vsnprintf(inst->error, sizeof inst->error, format, args);
    va_end(args);
    inst->error_len = written < 0 ? 0 : ((size_t)written < sizeof inst->error ? (size_t)written : sizeof inst->error - 1);
    return status;
}

int an_copy_text(const char *text, size_t length, uint8_t *buffer, size_t capacity, size_t *out_length)
{
    if (!out_length) return AN_INVALID_ARGUMENT;
    *out_length = length;
    if (length > capacity) return AN_BUFFER_TOO_SMALL;
    if (length) {
        if (!buffer) return AN_INVALID_ARGUMENT;
        memcpy(buffer, text, length);
    }
    return AN_OK;
}

static void put16(uint8_t *p, uint16_t v) { p[0] = (uint8_t)(v >> 8); p[1] = (uint8_t)v; }
static void put32(uint8_t *p, uint32_t v) { for (int i = 0; i < 4; i++) p[i] = (uint8_t)(v >> (24 - 8 * i)); }
static void put64(uint8_t *p, uint64_t v) { for (int i = 0; i < 8; i++) p[i] = (uint8_t)(v >> (56 - 8 * i)); }
static uint16_t get16(const uint8_t *p) { return (uint16_t)((p[0] << 8) | p[1]); }
static uint32_t get32(const uint8_t *p) { uint32_t v = 0; for (int i = 0; i < 4; i++) v = (v << 8) | p[i]; return v; }
static uint64_t get64(const uint8_t *p) { uint64_t v = 0; for (int i = 0; i < 8; i++) v = (v << 8) | p[i]; return v; }

static void set_state(an_instance *inst, uint32_t state)
{
    inst->state = state;
}

static void close_socket(an_instance *inst)
{
    if (inst->fd >= 0) close(inst->fd);
    inst->fd = -1;
}

/* ---- contract ---- */

AN_EXPORT uint32_t alteren_net_abi_version(void) { return AN_ABI_VERSION; }
AN_EXPORT uint16_t alteren_net_protocol_version(void) { return AN_PROTOCOL_VERSION; }
AN_EXPORT uint32_t alteren_net_max_datagram_bytes(void) { return AN_MAX_DATAGRAM; }

AN_EXPORT int alteren_net_schema_sha256(uint8_t *buffer, size_t capacity, size_t *length)
{
    return an_copy_text(AN_SCHEMA_SHA256, strlen(AN_SCHEMA_SHA256), buffer, capacity, length);
}

/* ---- create / destroy ---- */

AN_EXPORT int alteren_net_create(uint64_t *out_handle)
{
    if (!out_handle) return AN_INVALID_ARGUMENT;
    *out_handle = 0;
    an_instance *inst = calloc(1, sizeof *inst);
    if (!inst) return AN_SYSTEM;
    inst->fd = -1;
    inst->created_ms = an_now_ms();
    inst->last_inbound_ms = inst->created_ms;
    inst->stats.Generation = 1;
    pthread_mutex_lock(&g_lock);
    int slot = -1;
    for (int i = 0; i < AN_MAX_INSTANCES; i++) {
        if (!g_instances[i]) { slot = i; break; }
    }
    if (slot < 0) {
        pthread_mutex_unlock(&g_lock);
        free(inst);
        return AN_SYSTEM;
    }
    inst->handle = g_next_handle++;
    g_instances[slot] = inst;
    *out_handle = inst->handle;
    pthread_mutex_unlock(&g_lock);
    return AN_OK;
}

AN_EXPORT int alteren_net_destroy(uint64_t handle)
{
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < AN_MAX_INSTANCES; i++) {
        an_instance *inst = g_instances[i];
        if (inst && inst->handle == handle) {
            g_instances[i] = NULL;
            close_socket(inst);
            an_inventory_free(&inst->inventory);
            an_replication_free(&inst->replication);
            free(inst);
            pthread_mutex_unlock(&g_lock);
            return AN_OK;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return AN_INVALID_ARGUMENT;
}

AN_EXPORT int alteren_net_last_error(uint64_t handle, uint8_t *buffer, size_t capacity, size_t *length)
{
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    int status = an_copy_text(inst->error, inst->error_len, buffer, capacity, length);
    an_unlock();
    return status;
}

/* ---- connect ---- */

AN_EXPORT int alteren_net_connect(uint64_t handle, const uint8_t *host, size_t host_length, uint16_t port)
{
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    int status = AN_OK;
    char name[256];
    if (!host || host_length == 0 || host_length >= sizeof name || port == 0) {
        status = an_fail(inst, AN_INVALID_ARGUMENT, "connect: host or port is invalid");
        goto done;
    }
    const uint8_t *start = host;
    size_t length = host_length;
    /* A bracketed IPv6 literal ("[::1]") reaches here as the URI writes it. */
    if (length >= 2 && start[0] == '[' && start[length - 1] == ']') {
        start++;
        length -= 2;
    }
    memcpy(name, start, length);
    name[length] = 0;
    char service[8];
    snprintf(service, sizeof service, "%u", (unsigned)port);
    struct addrinfo hints, *found = NULL;
    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_DGRAM;
    hints.ai_flags = AI_NUMERICSERV;
    int resolved = getaddrinfo(name, service, &hints, &found);
    if (resolved != 0) {
        status = an_fail(inst, AN_SYSTEM, "connect: cannot resolve '%s': %s", name, gai_strerror(resolved));
        goto done;
    }
    close_socket(inst);
    int fd = -1;
    int error = 0;
    for (struct addrinfo *entry = found; entry; entry = entry->ai_next) {
        fd = socket(entry->ai_family, entry->ai_socktype | SOCK_NONBLOCK | SOCK_CLOEXEC, entry->ai_protocol);
        if (fd < 0) { error = errno; continue; }
        if (connect(fd, entry->ai_addr, entry->ai_addrlen) == 0) break;
        error = errno;
        close(fd);
        fd = -1;
    }
    freeaddrinfo(found);
    if (fd < 0) {
        status = an_fail(inst, AN_SYSTEM, "connect: %s:%u: %s", name, (unsigned)port, strerror(error));
        set_state(inst, ST_DISCONNECTED);
        goto done;
    }
    inst->fd = fd;
    inst->session_epoch = 0;
    inst->packet_seq = 0;
    memset(inst->channel_seq, 0, sizeof inst->channel_seq);
    inst->ack_seq = 0;
    inst->ack_bits = 0;
    inst->zone_admitted = 0;
    inst->last_inbound_ms = an_now_ms();
    inst->probe_pending = 0;
    inst->failed = 0;
    inst->stats.Generation++;
    set_state(inst, ST_ENDPOINT_CONNECTED);
done:
    an_unlock();
    return status;
}

/* ---- session state by message kind ---- */

static void note_outbound(an_instance *inst, uint16_t kind)
{
    switch (kind) {
    case K_AUTH_LOGIN:
    case K_AUTH_REGISTER: set_state(inst, ST_AUTHENTICATING); break;
    case K_ZONE_CONNECT: set_state(inst, ST_ZONE_CONNECTING); break;
    case K_CHARACTER_SELECT: set_state(inst, ST_CHARACTER_ACTIVATING); break;
    case K_CHARACTER_RELEASE: set_state(inst, ST_CHARACTER_RELEASING); break;
    case K_ZONE_HEARTBEAT:
        inst->heartbeats_sent++;
        inst->last_heartbeat_ms = an_now_ms();
        break;
    default: break;
    }
}

static void note_inbound(an_instance *inst, uint16_t kind, const uint8_t *payload, size_t length)
{
    switch (kind) {
    case K_AUTH_GRANTED: set_state(inst, ST_AUTHENTICATED); break;
    case K_AUTH_REJECTED: set_state(inst, ST_ENDPOINT_CONNECTED); break;
    case K_ZONE_ACCEPTED:
        inst->zone_admitted = 1;
        /* ZoneAccepted: ZoneSessionId(16), then TransportEpoch(8), the SessionEpoch of zone traffic. */
        if (length >= 24) inst->session_epoch = get64(payload + 16);
        set_state(inst, ST_ZONE_CONNECTED);
        break;
    case K_ZONE_REJECTED: set_state(inst, ST_AUTHENTICATED); break;
    case K_CHARACTER_ACTIVATED: set_state(inst, ST_CHARACTER_ACTIVE); break;
    case K_CHARACTER_REJECTED: set_state(inst, ST_ZONE_CONNECTED); break;
    case K_CHARACTER_RELEASED: set_state(inst, inst->zone_admitted ? ST_ZONE_CONNECTED : ST_ENDPOINT_CONNECTED); break;
    case K_CHARACTER_RELEASE_REJECTED: set_state(inst, ST_CHARACTER_ACTIVE); break;
    default: break;
    }
}

/* The kinds AlterenClient.Dispatch handles; anything else never reaches managed code. */
static int dispatchable(uint16_t kind)
{
    switch (kind) {
    case K_AUTH_GRANTED: case K_AUTH_REGISTERED: case K_ZONE_ACCEPTED: case K_CHARACTER_ACTIVATED:
    case K_CHARACTER_LIST_RESULT: case K_CHARACTER_CREATED: case K_CHARACTER_RELEASED:
    case K_MOVEMENT_ACCEPTED: case K_OWNER_MOVEMENT_COMMITTED: case K_DEVELOPER_TELEPORT_ACCEPTED:
    case K_DEVELOPER_CONSOLE_COMMAND_ACCEPTED: case K_GATHER_ACCEPTED: case K_INVENTORY_PAGE:
    case K_INVENTORY_CHANGED: case K_ZONE_HEARTBEAT_ACK: case K_PONG: case K_REPLICATION_FRAME:
    case K_AUTH_REJECTED: case K_ZONE_REJECTED: case K_CHARACTER_REJECTED: case K_CHARACTER_RELEASE_REJECTED:
    case K_GATHER_REJECTED: case K_MOVEMENT_REJECTED: case K_CHARACTER_CREATE_REJECTED:
    case K_CHARACTER_DELETE_REJECTED: case K_CHARACTER_RESTORE_REJECTED: case K_CHARACTER_RENAME_REJECTED:
    case K_CHARACTER_APPEARANCE_CHANGE_REJECTED: case K_INVENTORY_REJECTED:
    case K_DEVELOPER_TELEPORT_REJECTED: case K_DEVELOPER_CONSOLE_COMMAND_REJECTED:
        return 1;
    default:
        return 0;
    }
}

/* ---- sending ---- */

static int transmit(an_instance *inst, const uint8_t *datagram, size_t length, int droppable)
{
    ssize_t sent = send(inst->fd, datagram, length, MSG_NOSIGNAL);
    if (sent == (ssize_t)length) {
        inst->stats.DatagramsSent++;
        inst->stats.BytesSent += length;
        inst->stats.TxEnqueued++;
        return AN_OK;
    }
    if (errno == ECONNREFUSED) {
        /* Nothing listens yet: the datagram is lost as on any network; the caller resends. */
        inst->stats.TxDropped++;
        return AN_OK;
    }
    if ((errno == EAGAIN || errno == EWOULDBLOCK || errno == ENOBUFS) && droppable) {
        inst->stats.TxDropped++;
        inst->stats.TxQueueFull++;
        return AN_DROPPED;
    }
    return an_fail(inst, AN_SYSTEM, "send: %s", strerror(errno));
}

static int queue_locked(an_instance *inst, const NativeMessageOptions *options, const uint8_t *payload, size_t length)
{
    if (inst->fd < 0) return an_fail(inst, AN_INVALID_STATE, "queue_message: not connected");
    if (options->DeliveryClass > 3 || options->ChannelId > 3 || options->Priority > 3)
        return an_fail(inst, AN_INVALID_ARGUMENT, "queue_message: delivery %u, channel %u or priority %u out of range",
                       options->DeliveryClass, options->ChannelId, options->Priority);
    if (length > AN_MAX_DATAGRAM - AN_HEADER_BYTES || (length && !payload))
        return an_fail(inst, AN_INVALID_ARGUMENT, "queue_message: payload of %zu bytes exceeds the datagram budget", length);
    if (options->Kind == K_AUTH_LOGIN || options->Kind == K_AUTH_REGISTER || options->Kind == K_ZONE_CONNECT) {
        /* A handshake starts the sequence and acknowledgement counters afresh, on both sides. */
        inst->packet_seq = 0;
        memset(inst->channel_seq, 0, sizeof inst->channel_seq);
        inst->ack_seq = 0;
        inst->ack_bits = 0;
    }
    uint8_t datagram[AN_MAX_DATAGRAM];
    memcpy(datagram, "LIOR", 4);
    put16(datagram + 4, AN_PROTOCOL_VERSION);
    datagram[6] = 1;
    datagram[7] = 0;
    put16(datagram + 8, options->Kind);
    datagram[10] = options->DeliveryClass;
    datagram[11] = options->ChannelId;
    put64(datagram + 12, inst->session_epoch);
    put32(datagram + 20, ++inst->packet_seq);
    put32(datagram + 24, ++inst->channel_seq[options->ChannelId]);
    put32(datagram + 28, inst->ack_seq);
    put64(datagram + 32, inst->ack_bits);
    put64(datagram + 40, options->RequestId);
    put16(datagram + 48, (uint16_t)length);
    if (length) memcpy(datagram + AN_HEADER_BYTES, payload, length);
    int droppable = options->DeliveryClass <= 1 && options->Priority >= 2;
    int status = transmit(inst, datagram, AN_HEADER_BYTES + length, droppable);
    if (status == AN_OK) note_outbound(inst, options->Kind);
    return status;
}

AN_EXPORT int alteren_net_queue_message(uint64_t handle, const NativeMessageOptions *options, const uint8_t *payload, size_t length)
{
    if (!options) return AN_INVALID_ARGUMENT;
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    int status = queue_locked(inst, options, payload, length);
    an_unlock();
    return status;
}

AN_EXPORT int alteren_net_send(uint64_t handle, const uint8_t *data, size_t length)
{
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    int status;
    if (inst->fd < 0) status = an_fail(inst, AN_INVALID_STATE, "send: not connected");
    else if (!data || length < AN_HEADER_BYTES || length > AN_MAX_DATAGRAM || memcmp(data, "LIOR", 4) != 0)
        status = an_fail(inst, AN_INVALID_ARGUMENT, "send: not a LIOR datagram");
    else {
        status = transmit(inst, data, length, 0);
        if (status == AN_OK) note_outbound(inst, get16(data + 8));
    }
    an_unlock();
    return status;
}

/* ---- lifecycle ---- */

static void lifecycle_tick(an_instance *inst, uint64_t now)
{
    if (inst->fd < 0 || inst->failed) return;
    if (inst->state < ST_ZONE_CONNECTED || inst->state == ST_DISPOSED) return;
    if (!inst->probe_pending && now - inst->last_inbound_ms >= AN_SILENCE_MS) {
        uint8_t nonce[8];
        inst->probe_request_id = AN_PROBE_ID_BASE | ++inst->next_probe_id;
        put64(nonce, inst->probe_request_id);
        NativeMessageOptions options = { K_PING, 0, 0, 2, 0, 0, 0, inst->probe_request_id, 0 };
        queue_locked(inst, &options, nonce, sizeof nonce);
        inst->probe_pending = 1;
        inst->probe_sent_ms = now;
        inst->probes_sent++;
    } else if (inst->probe_pending && now - inst->probe_sent_ms >= AN_PROBE_GRACE_MS) {
        inst->probe_pending = 0;
        inst->failed = 1;
        inst->failure_generation++;
        inst->failure_reason = 1;
    }
}

AN_EXPORT int alteren_net_get_lifecycle_state(uint64_t handle, NativeLifecycleState *state)
{
    if (!state) return AN_INVALID_ARGUMENT;
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    uint64_t now = an_now_ms();
    lifecycle_tick(inst, now);
    memset(state, 0, sizeof *state);
    state->LastInboundAgeMillis = now - inst->last_inbound_ms;
    if (inst->state >= ST_ZONE_CONNECTED) {
        uint64_t since = now - inst->last_heartbeat_ms;
        state->NextHeartbeatInMillis = since >= AN_HEARTBEAT_MS ? 0 : AN_HEARTBEAT_MS - since;
    }
    state->ProbeRequestId = inst->probe_pending ? inst->probe_request_id : 0;
    state->FailureGeneration = inst->failure_generation;
    state->HeartbeatsSent = inst->heartbeats_sent;
    state->ProbesSent = inst->probes_sent;
    state->FailureReason = inst->failure_reason;
    state->ProbePending = inst->probe_pending;
    an_unlock();
    return AN_OK;
}

/* ---- receiving ---- */

/* Returns 1 for a new PacketSeq (or 0, which carries no sequence), 0 for a duplicate. */
static int note_sequence(an_instance *inst, uint32_t seq)
{
    if (seq == 0) return 1;
    if (inst->ack_seq == 0 || (int32_t)(seq - inst->ack_seq) > 0) {
        uint32_t shift = seq - inst->ack_seq;
        inst->ack_bits = inst->ack_seq == 0 || shift > 64 ? 0 : (shift == 64 ? 0 : inst->ack_bits << shift) | (1ull << (shift - 1));
        inst->ack_seq = seq;
        return 1;
    }
    uint32_t behind = inst->ack_seq - seq;
    if (behind == 0) return 0;
    if (behind > 64) return 1;
    uint64_t bit = 1ull << (behind - 1);
    if (inst->ack_bits & bit) return 0;
    inst->ack_bits |= bit;
    return 1;
}

AN_EXPORT int alteren_net_poll(uint64_t handle, uint8_t *buffer, size_t capacity, size_t *length)
{
    if (!length) return AN_INVALID_ARGUMENT;
    *length = 0;
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    int status = AN_NO_DATA;
    uint64_t now = an_now_ms();
    lifecycle_tick(inst, now);
    while (inst->fd >= 0) {
        uint8_t datagram[AN_MAX_DATAGRAM + 1];
        ssize_t received = recv(inst->fd, datagram, sizeof datagram, MSG_TRUNC);
        if (received < 0) {
            if (errno == EINTR || errno == ECONNREFUSED) continue;
            if (errno != EAGAIN && errno != EWOULDBLOCK) status = an_fail(inst, AN_SYSTEM, "poll: %s", strerror(errno));
            break;
        }
        inst->stats.DatagramsReceived++;
        inst->stats.BytesReceived += (uint64_t)received;
        size_t size = (size_t)received;
        if (size < AN_HEADER_BYTES || size > AN_MAX_DATAGRAM || memcmp(datagram, "LIOR", 4) != 0 ||
            get16(datagram + 4) != AN_PROTOCOL_VERSION || datagram[6] != 1 ||
            get16(datagram + 48) != size - AN_HEADER_BYTES) {
            inst->stats.MalformedDatagrams++;
            continue;
        }
        uint64_t epoch = get64(datagram + 12);
        if (inst->session_epoch != 0 && epoch != inst->session_epoch) {
            inst->stats.RxWrongSession++;
            continue;
        }
        if (!note_sequence(inst, get32(datagram + 20))) {
            inst->stats.RxDuplicates++;
            continue;
        }
        inst->last_inbound_ms = now;
        inst->failed = 0;
        uint16_t kind = get16(datagram + 8);
        uint64_t request = get64(datagram + 40);
        if (inst->probe_pending) inst->probe_pending = 0;
        if (kind == K_PONG && (request & 0xFFFF000000000000ull) == AN_PROBE_ID_BASE) continue;
        if (!dispatchable(kind)) {
            inst->stats.RxRejected++;
            continue;
        }
        if (capacity < size || !buffer) {
            *length = size;
            status = an_fail(inst, AN_BUFFER_TOO_SMALL, "poll: buffer of %zu bytes is too small", capacity);
            break;
        }
        note_inbound(inst, kind, datagram + AN_HEADER_BYTES, size - AN_HEADER_BYTES);
        memcpy(buffer, datagram, size);
        *length = size;
        inst->stats.RxEnqueued++;
        status = AN_OK;
        break;
    }
    an_unlock();
    return status;
}

AN_EXPORT int alteren_net_get_client_state(uint64_t handle, uint32_t *state)
{
    if (!state) return AN_INVALID_ARGUMENT;
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    *state = inst->state;
    an_unlock();
    return AN_OK;
}

/* ---- stats ---- */

AN_EXPORT int alteren_net_get_stats(uint64_t handle, NativeStats *stats)
{
    if (!stats) return AN_INVALID_ARGUMENT;
    an_instance *inst = an_lock(handle);
    if (!inst) return AN_INVALID_ARGUMENT;
    *stats = inst->stats;
    stats->Connected = inst->fd >= 0 ? 1u : 0u;
    an_movement_fill_stats(inst, stats);
    an_replication_fill_stats(inst, stats);
    an_inventory_fill_stats(inst, stats);
    an_unlock();
    return AN_OK;
}
