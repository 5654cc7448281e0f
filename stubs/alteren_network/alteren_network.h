/*
 * Stand-in for the network SDK's native library alteren_network (libalteren_network.so).
 * Shared declarations of the stand-in: the ABI structs NativeUdpTransport marshals
 * (Alteren.Protocol/NativeUdpTransport.cs, sequential layout, natural C alignment),
 * the status codes, the message kinds (the one table of Alteren.Protocol/ProtocolEnums.cs) and the
 * per-handle instance the .c files of this folder share.
 */
#ifndef ALTEREN_NETWORK_H
#define ALTEREN_NETWORK_H

#include <pthread.h>
#include <stddef.h>
#include <stdint.h>

#define AN_EXPORT __attribute__((visibility("default")))

/* Status codes (NativeUdpTransport.cs constants). */
#define AN_OK 0
#define AN_NO_DATA 1
#define AN_DROPPED 2
#define AN_INVALID_ARGUMENT (-1)
#define AN_NOT_FOUND (-2)
#define AN_INVALID_STATE (-3)
#define AN_PROTOCOL (-4)
#define AN_BUFFER_TOO_SMALL (-5)
#define AN_SYSTEM (-6)

#define AN_ABI_VERSION 34u
#define AN_PROTOCOL_VERSION 19u
#define AN_MAX_DATAGRAM 1200u
#define AN_HEADER_BYTES 50u
#define AN_SCHEMA_SHA256 "9c6f4d0863cbceaeff8b2104c2e279ccf492669e45b7faa61285c12805a40451"

/* MessageKind: the same numbers as Alteren.Protocol/ProtocolEnums.cs. */
enum an_kind {
    K_AUTH_LOGIN = 1, K_AUTH_GRANTED = 2, K_AUTH_REJECTED = 3, K_AUTH_REGISTER = 4, K_AUTH_REGISTERED = 5,
    K_ZONE_CONNECT = 20, K_ZONE_ACCEPTED = 21, K_ZONE_REJECTED = 22, K_ZONE_HEARTBEAT = 23,
    K_ZONE_HEARTBEAT_ACK = 24, K_PING = 25, K_PONG = 26,
    K_CHARACTER_LIST_RESULT = 41, K_CHARACTER_CREATED = 43, K_CHARACTER_CREATE_REJECTED = 44,
    K_CHARACTER_SELECT = 45, K_CHARACTER_ACTIVATED = 46, K_CHARACTER_REJECTED = 47,
    K_CHARACTER_RELEASE = 48, K_CHARACTER_RELEASED = 49, K_CHARACTER_RELEASE_REJECTED = 50,
    K_CHARACTER_DELETE_REJECTED = 53, K_CHARACTER_RESTORE_REJECTED = 56, K_CHARACTER_RENAME_REJECTED = 59,
    K_CHARACTER_APPEARANCE_CHANGE_REJECTED = 62,
    K_MOVEMENT_ACCEPTED = 81, K_MOVEMENT_REJECTED = 82, K_OWNER_MOVEMENT_COMMITTED = 83,
    K_GATHER_ACCEPTED = 101, K_GATHER_REJECTED = 102,
    K_INVENTORY_PAGE = 121, K_INVENTORY_CHANGED = 124, K_INVENTORY_REJECTED = 125,
    K_REPLICATION_FRAME = 140,
    K_DEVELOPER_TELEPORT_ACCEPTED = 161, K_DEVELOPER_TELEPORT_REJECTED = 162,
    K_DEVELOPER_CONSOLE_COMMAND_ACCEPTED = 164, K_DEVELOPER_CONSOLE_COMMAND_REJECTED = 165
};

/* AlterenClientState (Alteren.Protocol/ProtocolEnums.cs). */
enum an_state {
    ST_DISCONNECTED = 0, ST_ENDPOINT_CONNECTED = 1, ST_AUTHENTICATING = 2, ST_AUTHENTICATED = 3,
    ST_ZONE_CONNECTING = 4, ST_ZONE_CONNECTED = 5, ST_CHARACTER_ACTIVATING = 6, ST_CHARACTER_ACTIVE = 7,
    ST_CHARACTER_RELEASING = 8, ST_DISPOSED = 9
};

typedef struct {
    uint64_t Generation, BytesSent, BytesReceived, DatagramsSent, DatagramsReceived, MalformedDatagrams;
    uint64_t TxEnqueued, TxCoalesced, TxDropped, TxQueueFull;
    uint64_t RxEnqueued, RxDropped, RxRejected, RxDuplicates, RxTooOld, RxWrongSession;
    uint64_t TransportAcked, RttSamples, SrttMicros, RtoMicros;
    uint64_t ReliableRetransmits, ReliableFastRetransmits, ReliableExpired, PacingDeferred, ClientEventsDropped;
    uint32_t TxQueueDepth, RxQueueDepth, ReliableInflight, OrderedRxBuffered, CongestionLevel, Connected;
    uint32_t ClientEventQueueDepth, ReplicatedEntityCount, LocalInputHistoryDepth, InventoryPendingCount;
    uint64_t MovementSoftCorrections, MovementHardSnaps;
    uint32_t ClientEventQueueCapacity, ReplicatedEntityCapacity, ReplicationHistoryCount, ReplicationHistoryCapacity;
    uint32_t InventoryItemCount, InventoryItemCapacity;
    uint64_t MovementInputHistoryOverflows, MovementResyncs, MovementResyncCompletions, MovementCommitTimeouts;
    uint64_t MovementReplayBudgetExhaustions, MovementStaleCommits, MovementEpochMismatches, MovementReplaySteps;
    uint32_t MovementCommitAgeMillis, MovementErrorMaxMillimeters, MovementErrorP50Millimeters;
    uint32_t MovementErrorP95Millimeters, MovementErrorP99Millimeters, MovementResyncPending;
} NativeStats;

typedef struct {
    uint64_t LastInboundAgeMillis, NextHeartbeatInMillis, ProbeRequestId, FailureGeneration, HeartbeatsSent, ProbesSent;
    uint32_t FailureReason, ProbePending;
} NativeLifecycleState;

typedef struct { int32_t CellX, CellY, CellZ; int16_t LocalX, LocalY, LocalZ; uint16_t Yaw; } NativeReplicationTransform;

typedef struct { uint64_t Definition; uint8_t Stacks, Reserved0, Reserved1, Reserved2; uint32_t ExpiresInTicks; } NativeReplicationStatus;

typedef struct {
    uint64_t EntityId;
    uint32_t OpKind, ChangeMask, PayloadFlags, Kind, MovementMode;
    NativeReplicationTransform Transform;
    uint32_t Health, Stamina, LifeStateKind, LifeStateTicks, StatusCount;
    NativeReplicationStatus Status[8];
} NativeReplicationOperation;

typedef struct {
    uint64_t EntityId;
    uint32_t DelayMillis, SnapshotIntervalMillis, JitterMillis, SrttMillis, Flags, ExtrapolationMillis, MaxExtrapolationMillis;
} NativeReplicationInterpolationState;

typedef struct {
    uint64_t EntityId, SampleTick;
    int64_t WorldXMillimeters, WorldYMillimeters, WorldZMillimeters;
    uint32_t YawMillidegrees, Flags;
} NativeReplicationRenderTransform;

typedef struct {
    uint64_t CharacterId, Revision, ContentRevision;
    uint16_t SlotsTotal, Offset, PageSize, Reserved0;
} NativeInventoryPageHeader;

typedef struct {
    uint16_t Slot, Reserved0;
    uint32_t Quantity;
    uint64_t InstanceId, DefinitionId;
    uint32_t MaxStack, WeightGrams, DurabilityCurrent, DurabilityMaximum;
    uint8_t Binding, Kind;
    uint16_t Reserved1;
} NativeInventoryItem;

typedef struct { float WorldX, WorldZ; } NativeMovementDirection;

typedef struct {
    int32_t VelocityXMillimetersPerSecond, VelocityYMillimetersPerSecond, VelocityZMillimetersPerSecond;
    int8_t Forward, Strafe;
    uint8_t RequestedMode, JumpRequested, Grounded, JumpLatched;
    int16_t YawMilliradians;
    uint16_t DeltaMillis;
} NativeMovementKernelInput;

typedef struct {
    int32_t VelocityXMillimetersPerSecond, VelocityYMillimetersPerSecond, VelocityZMillimetersPerSecond;
    int32_t DisplacementXMillimeters, DisplacementYMillimeters, DisplacementZMillimeters;
    uint8_t Grounded, JumpLatched;
    uint16_t Reserved0;
} MovementKernelOutput;

typedef struct {
    uint64_t ClientTick, Sequence;
    int8_t Forward, Strafe;
    uint8_t RequestedMode, JumpRequested;
    int16_t YawMilliradians;
    uint16_t Reserved0;
    uint64_t RedundantSequence, RedundantClientTick;
    int8_t RedundantForward, RedundantStrafe;
    uint8_t RedundantRequestedMode, RedundantJumpRequested;
    int16_t RedundantYawMilliradians;
    uint16_t Reserved1;
} NativePreparedMovementInput;

typedef struct {
    uint64_t EntityId, Sequence, AuthoritativeTick;
    uint32_t MovementEpoch;
    uint8_t StateVersion, DiscontinuityReason;
    uint16_t ReservedEpoch;
    int64_t WorldXMillimeters, WorldYMillimeters, WorldZMillimeters;
    int32_t VelocityXMillimetersPerSecond, VelocityYMillimetersPerSecond, VelocityZMillimetersPerSecond;
    uint8_t Grounded, JumpLatched, MovementMode, ReservedMovement;
    int16_t YawMilliradians;
    int64_t GroundYMillimeters;
    uint16_t Reserved0;
} NativeLocalMovementCommit;

typedef struct {
    uint16_t Kind;
    uint8_t DeliveryClass, ChannelId, Priority, Reserved0, Reserved1, Reserved2;
    uint64_t RequestId, CoalesceKey;
} NativeMessageOptions;

typedef struct {
    uint64_t EntityId, AuthoritativeTick;
    int64_t WorldXMillimeters, WorldYMillimeters, WorldZMillimeters;
    uint32_t YawMillidegrees, Reserved0;
} NativeLocalMovementRebase;

typedef struct {
    uint64_t EntityId;
    int64_t WorldXMillimeters, WorldYMillimeters, WorldZMillimeters;
    uint32_t YawMillidegrees, DeltaMillis;
} NativeLocalMovementPresentation;

typedef struct {
    uint64_t EntityId, AuthoritativeTick;
    int64_t WorldXMillimeters, WorldYMillimeters, WorldZMillimeters;
    uint32_t YawMillidegrees, ErrorMillimeters, Mode, BlendPermille;
    int32_t VerticalVelocityMillimetersPerSecond;
    uint8_t Grounded, JumpLatched, ReservedVertical0, ReservedVertical1;
} LocalMovementCorrection;

/* ---- per-handle state ---- */

#define AN_INPUT_HISTORY 256u
#define AN_ERROR_SAMPLES 128u
#define AN_ENTITY_HISTORY 32u
#define AN_PENDING_CAPACITY 64u

typedef struct {
    uint64_t seq, tick;
    int8_t forward, strafe;
    uint8_t mode, jump;
    int16_t yaw_mrad;
    uint16_t dt_ms;
} an_input;

/* One simulated body: the movement kernel plus the flat ground at ground_y. */
typedef struct {
    int64_t x, y, z, ground_y;
    int32_t vx, vy, vz;
    uint8_t grounded, latched;
    int16_t yaw_mrad;
} an_body;

typedef struct {
    uint64_t entity;
    int has_base, hard_pending;
    uint64_t base_entity, base_seq, base_tick, base_ms;
    uint32_t epoch;
    an_body base;
    an_input history[AN_INPUT_HISTORY];
    uint32_t history_head, history_count;
    uint64_t next_seq;
    int has_last;
    an_input last;
    uint32_t errors[AN_ERROR_SAMPLES];
    uint32_t error_count, error_head, error_max;
    uint64_t soft, hard, overflows, stale, epoch_mismatches, replay_steps;
} an_movement;

typedef struct {
    uint64_t tick, at_ms;
    int64_t x, y, z;
    uint32_t yaw;
} an_sample;

typedef struct {
    uint64_t id;
    an_sample history[AN_ENTITY_HISTORY];
    uint32_t history_head, history_count;
} an_entity;

typedef struct {
    an_entity *entities;
    uint32_t count, capacity;
    uint64_t last_tick, last_batch_ms;
    uint32_t interval_ms, jitter_ms;
    int has_interval;
} an_replication;

typedef struct { uint64_t request, expected; } an_pending;

typedef struct {
    uint8_t *present;
    uint32_t capacity, cached;
    uint64_t character, revision;
    an_pending pending[AN_PENDING_CAPACITY];
    uint32_t pending_count;
} an_inventory;

typedef struct {
    uint64_t handle;
    int fd;
    uint32_t state;
    uint64_t session_epoch;
    uint32_t packet_seq, channel_seq[4];
    uint32_t ack_seq;
    uint64_t ack_bits;
    uint64_t created_ms, last_inbound_ms, last_heartbeat_ms, probe_sent_ms;
    uint64_t failure_generation, heartbeats_sent, probes_sent, probe_request_id, next_probe_id;
    uint32_t failure_reason, probe_pending, failed;
    NativeStats stats;
    char error[2048];
    size_t error_len;
    int zone_admitted;
    an_inventory inventory;
    an_movement movement;
    an_replication replication;
} an_instance;

/* Handle table: an_lock returns the live instance with the library lock held (NULL and
 * unlocked for an unknown handle); an_unlock releases it. */
an_instance *an_lock(uint64_t handle);
void an_unlock(void);
int an_fail(an_instance *inst, int status, const char *format, ...) __attribute__((format(printf, 3, 4)));
uint64_t an_now_ms(void);
int an_copy_text(const char *text, size_t length, uint8_t *buffer, size_t capacity, size_t *out_length);
int64_t an_div_round(int64_t numerator, int64_t denominator);

/* Handle registries of objects outside the instances (content.c plans, map.c maps): each
 * registered object starts with an an_node. an_registry_lock returns the object of the handle with
 * the registry locked (NULL and unlocked when there is none); an_registry_unlock releases it and
 * returns status; an_registry_add gives the object the next handle; an_registry_remove unlinks the
 * object of the handle and returns it (NULL when there is none). */
typedef struct an_node { uint64_t handle; struct an_node *next; } an_node;
typedef struct { pthread_mutex_t lock; an_node *head; uint64_t next_handle; } an_registry;
#define AN_REGISTRY_INIT { PTHREAD_MUTEX_INITIALIZER, NULL, 1 }
an_node *an_registry_lock(an_registry *registry, uint64_t handle);
int an_registry_unlock(an_registry *registry, int status);
uint64_t an_registry_add(an_registry *registry, an_node *node);
an_node *an_registry_remove(an_registry *registry, uint64_t handle);

/* Area hooks used by net.c. */
void an_inventory_reset(an_inventory *inventory);
void an_inventory_free(an_inventory *inventory);
void an_replication_free(an_replication *replication);
void an_movement_fill_stats(an_instance *inst, NativeStats *stats);
void an_replication_fill_stats(an_instance *inst, NativeStats *stats);
void an_inventory_fill_stats(an_instance *inst, NativeStats *stats);

/* ---- content files and maps (content.c, map.c) ---- */

typedef struct {
    uint32_t FileCount, DownloadCount, DeleteCount, VersionBytes;
    uint64_t TotalBytes, DownloadBytes, ReclaimBytes;
} NativeContentUpdatePlanInfo;

typedef struct { uint64_t Bytes; uint32_t PathBytes, Sha256Bytes; } NativeContentUpdateFileInfo;

/* A small JSON reader over a NUL-terminated text: a value is the pointer to its first character.
 * an_json_skip returns the end of the value at v (NULL when malformed); an_json_get the value of
 * key in the object at v; an_json_first/an_json_next walk an array; an_json_string decodes a string
 * into a malloc'd text (NULL when v is no string). */
const char *an_json_skip(const char *v);
const char *an_json_get(const char *object, const char *key);
const char *an_json_first(const char *array);
const char *an_json_next(const char *item);
char *an_json_string(const char *v);
int an_json_i64(const char *v, int64_t *out);
char *an_read_file(const char *path, size_t limit, size_t *length);

/* SHA-256 of a file as 64 lower-case hex digits and its size; -1 when it cannot be read. */
int an_sha256_file(const char *path, char hex[65], uint64_t *bytes);
void an_sha256_hex(const uint8_t *data, size_t length, char hex[65]);
/* Whether the relative path stays inside its root: no empty, "." or ".." segment, no leading '/',
 * no '\\' or ':'. */
int an_safe_relative_path(const char *path);

#endif
