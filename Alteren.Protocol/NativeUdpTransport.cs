/*
 * Wraps a native networking library in a managed client transport. Construction first checks the
 * library's ABI version, protocol version, datagram size and schema fingerprint, then creates a
 * native instance whose nonzero handle every instance call passes back. Outgoing traffic goes
 * through Send, SendWithPolicy or QueueMessage, incoming datagrams come out of TryReceive, and
 * client events are drained with TryPollClientEvent. Replication operations and inventory pages
 * are converted into sequential native structs, applied natively, and read back as snapshots,
 * sampled render transforms or inventory entries. Local movement runs through set-entity, rebase,
 * commit, prepare-input and reconcile calls on the handle. Native status codes become booleans for
 * the expected no-data, not-found and dropped outcomes and exceptions carrying native error text
 * otherwise.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Alteren.Protocol
{
    /// <summary>
    /// Owns one native network instance identified by a nonzero handle; every instance method after
    /// Dispose throws ObjectDisposedException through EnsureAlive, except the few that skip that
    /// check.
    /// </summary>
    public sealed class NativeUdpTransport : IAlterenDatagramTransport, IDisposable, IAlterenMessageTransport, IAlterenSessionStateTransport, IAlterenInventoryStateTransport
    {
        /// <summary>
        /// Bit flags returned by GetRevisionMismatch, one bit per gated item, so several mismatches
        /// combine in one value; for example Content together with MapChecksum is 1 | 8 = 9.
        /// </summary>
        [Flags]
        public enum RevisionMismatch : uint
        {
            None = 0,
            Content = 1u << 0,
            World = 1u << 1,
            MapVersion = 1u << 2,
            MapChecksum = 1u << 3,
        }

        /// <summary>
        /// Event kinds as numbered by native code. ClientEvent casts the native word to this enum
        /// without checking it, so a kind number not listed here comes through as an undeclared
        /// enum value.
        /// </summary>
        public enum ClientEventKind : uint
        {
            SessionChanged = 1,
            EntityEntered = 2,
            EntityChanged = 3,
            EntityLeft = 4,
            InventoryRefreshed = 5,
            InventoryInvalidated = 6,
            Disconnected = 7,
            UpdateRequired = 8,
        }

        /// <summary>
        /// Failure reason codes for the connection lifecycle. This class does not convert them;
        /// NativeLifecycleState keeps the raw value as a uint in FailureReason, which callers can
        /// compare with or cast to this enum.
        /// </summary>
        public enum LifecycleFailureReason : uint
        {
            None = 0,
            ZoneSilenceProbeTimeout = 1
        }

        /// <summary>
        /// Byte-sized so it can be passed directly to the native enqueue and message calls;
        /// Background is the largest value the byte-based interface QueueMessage accepts.
        /// </summary>
        public enum TransportPriority : byte
        {
            Critical = 0,
            Reliable = 1,
            Realtime = 2,
            Background = 3,
        }

        // Versioned internal ABI within alteren_network.dll. The wire ABI remains separately versioned.
        private const string Library = "alteren_network";
        /// <summary>
        /// Compared with alteren_net_abi_version in VerifyNativeContract; any other value makes
        /// construction throw before a native handle is created.
        /// </summary>
        private const uint ExpectedAbiVersion = 34;
        /// <summary>
        /// Of the status codes named here, callers handle the positive ones as ordinary outcomes
        /// and the negative ones as failures; NotFound and BufferTooSmall are caught by specific
        /// methods before ThrowIfFailed sees them.
        /// </summary>
        private const int StatusOk = 0;
        /// <summary>
        /// Returned when there is nothing to read; TryReceive and both TryPollClientEvent overloads
        /// turn it into a false result with a zeroed or default output.
        /// </summary>
        private const int StatusNoData = 1;
        /// <summary>
        /// Returned when a bounded native queue refuses an item. ThrowIfFailed lets this code
        /// through, so a method that relies only on ThrowIfFailed returns normally on a drop.
        /// </summary>
        private const int StatusDropped = 2;
        /// <summary>
        /// Turned into false by the Try lookup and sampling methods and into an empty array by
        /// GetInventoryItems; anywhere else it reaches ThrowIfFailed and throws.
        /// </summary>
        private const int StatusNotFound = -2;
        /// <summary>
        /// Drives the grow-and-retry loop in SampleAdaptiveReplicationRenderTransforms and the
        /// fixed placeholder message in GetLastError.
        /// </summary>
        private const int StatusBufferTooSmall = -5;
        /// <summary>
        /// Opaque native instance id. It is set by the constructors, reset to zero by Dispose, and
        /// zero means there is no live instance.
        /// </summary>
        private ulong _handle;

        /// <summary>
        /// Scratch arrays are reused between calls to avoid per-frame allocation, so the class is
        /// not safe for concurrent calls on one instance.
        /// </summary>
        private NativeReplicationRenderTransform[] _renderTransformScratch = new NativeReplicationRenderTransform[256];
        /// <summary>
        /// Grows in the same step as _renderTransformScratch, so both arrays have equal length
        /// whenever they are passed together to native sampling.
        /// </summary>
        private NativeReplicationInterpolationState[] _interpolationScratch = new NativeReplicationInterpolationState[256];
        /// <summary>
        /// Receives converted operations in ApplyReplicationBatch; it only grows, so after a large
        /// batch the larger array is kept for later ones.
        /// </summary>
        private NativeReplicationOperation[] _replicationOperationScratch = new NativeReplicationOperation[256];
        /// <summary>
        /// Receives converted items in ApplyInventoryPage; its starting length of 24 matches the
        /// PageSize written into every page header.
        /// </summary>
        private NativeInventoryItem[] _inventoryApplyScratch = new NativeInventoryItem[24];

        /// <summary>
        /// Bits of NativeReplicationOperation.PayloadFlags that ToNative sets, one for each
        /// component present in an outgoing operation; presence bits sit in the low byte.
        /// </summary>
        private const uint PayloadTransform = 0x01;
        private const uint PayloadHealth = 0x02;
        private const uint PayloadStamina = 0x04;
        private const uint PayloadLifeState = 0x08;
        private const uint PayloadStatuses = 0x10;
        private const uint PayloadKind = 0x20;
        private const uint PayloadMovementMode = 0x40;
        /// <summary>
        /// Value bits sit in the upper half-word. Health present with a number gives 0x02 |
        /// 0x00010000 = 0x00010002, while health present without a number gives just 0x02.
        /// </summary>
        private const uint ValueHealth = 0x00010000;
        private const uint ValueStamina = 0x00020000;
        /// <summary>
        /// Flags read from NativeReplicatedEntity.Flags. They share bit positions with the payload
        /// flags, so an entity reporting a transform and a kind has flags 0x21.
        /// </summary>
        private const uint EntityHasTransform = 0x0001;
        private const uint EntityHasHealthComponent = 0x0002;
        private const uint EntityHasStaminaComponent = 0x0004;
        private const uint EntityHasLifeState = 0x0008;
        private const uint EntityHasStatuses = 0x0010;
        private const uint EntityHasKind = 0x0020;
        private const uint EntityHasMovementMode = 0x0040;
        /// <summary>
        /// Value bits for received entities; when a component bit is set but its value bit is
        /// clear, the snapshot's Health or Stamina is null.
        /// </summary>
        private const uint EntityHealthValue = 0x00010000;
        private const uint EntityStaminaValue = 0x00020000;

        /// <summary>
        /// All native structs use sequential layout and must match the native field order and sizes
        /// exactly; the schema fingerprint check at construction guards this contract.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NativeConfig
        {
            /// <summary>
            /// Passed by reference to alteren_net_create_with_config. DefaultConfig returns the
            /// native defaults, which a caller can edit before handing them to the config
            /// constructor.
            /// </summary>
            public uint TxCapacity;
            public uint RxCapacity;
            public uint WorkerSleepMicros;
            public uint TxBurst;
            public uint RxBurst;
        }

        /// <summary>
        /// Counter snapshot filled by GetStats. The order of every field, including the groups of
        /// uint fields placed among the ulong fields, has to match the native record exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NativeStats
        {
            public ulong Generation;
            public ulong BytesSent;
            public ulong BytesReceived;
            public ulong DatagramsSent;
            public ulong DatagramsReceived;
            public ulong MalformedDatagrams;
            public ulong TxEnqueued;
            public ulong TxCoalesced;
            public ulong TxDropped;
            public ulong TxQueueFull;
            public ulong RxEnqueued;
            public ulong RxDropped;
            public ulong RxRejected;
            public ulong RxDuplicates;
            public ulong RxTooOld;
            public ulong RxWrongSession;
            public ulong TransportAcked;
            public ulong RttSamples;
            public ulong SrttMicros;
            public ulong RtoMicros;
            public ulong ReliableRetransmits;
            public ulong ReliableFastRetransmits;
            public ulong ReliableExpired;
            public ulong PacingDeferred;
            public ulong ClientEventsDropped;
            public uint TxQueueDepth;
            public uint RxQueueDepth;
            public uint ReliableInflight;
            public uint OrderedRxBuffered;
            public uint CongestionLevel;
            public uint Connected;
            public uint ClientEventQueueDepth;
            public uint ReplicatedEntityCount;
            public uint LocalInputHistoryDepth;
            public uint InventoryPendingCount;
            public ulong MovementSoftCorrections;
            public ulong MovementHardSnaps;
            public uint ClientEventQueueCapacity;
            public uint ReplicatedEntityCapacity;
            public uint ReplicationHistoryCount;
            public uint ReplicationHistoryCapacity;
            public uint InventoryItemCount;
            public uint InventoryItemCapacity;
            public ulong MovementInputHistoryOverflows;
            public ulong MovementResyncs;
            public ulong MovementResyncCompletions;
            public ulong MovementCommitTimeouts;
            public ulong MovementReplayBudgetExhaustions;
            public ulong MovementStaleCommits;
            public ulong MovementEpochMismatches;
            public ulong MovementReplaySteps;
            public uint MovementCommitAgeMillis;
            public uint MovementErrorMaxMillimeters;
            public uint MovementErrorP50Millimeters;
            public uint MovementErrorP95Millimeters;
            public uint MovementErrorP99Millimeters;
            public uint MovementResyncPending;
        }

        /// <summary>
        /// Built by ConfigureLifecycle from its three millisecond arguments and passed by
        /// reference; the managed side checks no range, so zero or very large values reach native
        /// code unchanged.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NativeLifecycleConfig
        {
            public uint HeartbeatIntervalMillis;
            public uint SilenceTimeoutMillis;
            public uint ProbeGraceMillis;
        }

        /// <summary>
        /// Returned unchanged by GetLifecycleState; FailureReason holds a raw
        /// LifecycleFailureReason value and ProbePending is a uint rather than a bool.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NativeLifecycleState
        {
            public ulong LastInboundAgeMillis;
            public ulong NextHeartbeatInMillis;
            public ulong ProbeRequestId;
            public ulong FailureGeneration;
            public ulong HeartbeatsSent;
            public ulong ProbesSent;
            public uint FailureReason;
            public uint ProbePending;
        }

        /// <summary>
        /// Managed copy of NativeClientEvent handed to callers. This class does not interpret
        /// SubjectId, Value0 or Value1; what they mean depends on Kind.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public readonly struct ClientEvent
        {
            public ClientEventKind Kind { get; }
            public uint Flags { get; }
            public ulong SubjectId { get; }
            public ulong Value0 { get; }
            public ulong Value1 { get; }

            internal ClientEvent(NativeClientEvent value)
            {
                // Cast without Enum.IsDefined, unlike SessionState, so an unknown native kind
                // reaches the caller as an undeclared enum value instead of throwing.
                Kind = (ClientEventKind)value.EventKind;
                Flags = value.Flags;
                SubjectId = value.SubjectId;
                Value0 = value.Value0;
                Value1 = value.Value1;
            }
        }

        /// <summary>
        /// Filled by both client poll calls: two uints followed by three ulongs, 32 bytes with no
        /// padding between fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct NativeClientEvent
        {
            public uint EventKind;
            public uint Flags;
            public ulong SubjectId;
            public ulong Value0;
            public ulong Value1;
        }

        /// <summary>
        /// Quantized transform made of a signed 32-bit cell coordinate per axis, a 16-bit local
        /// offset per axis and a 16-bit yaw; ToNative and FromNative convert it to and from
        /// QuantizedTransform.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct NativeReplicationTransform
        {
            public int CellX;
            public int CellY;
            public int CellZ;
            public short LocalX;
            public short LocalY;
            public short LocalZ;
            public ushort Yaw;
        }

        /// <summary>
        /// One status effect slot holding a definition id, a stack count and an expiry. The three
        /// reserved bytes follow Stacks so ExpiresInTicks starts at offset 12, on a four-byte
        /// boundary.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct NativeReplicationStatus
        {
            public ulong Definition;
            public byte Stacks;
            public byte Reserved0;
            public byte Reserved1;
            public byte Reserved2;
            public uint ExpiresInTicks;
        }

        /// <summary>
        /// Read-side entity record filled by alteren_net_replication_get_entity. Unlike the
        /// operation struct, it carries both the quantized transform and resolved world coordinates
        /// in millimeters, and it has no payload flag word.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct NativeReplicatedEntity
        {
            public ulong EntityId;
            public ulong LastTick;
            public uint Flags;
            public uint Kind;
            public uint MovementMode;
            public NativeReplicationTransform Transform;
            /// <summary>
            /// World position in millimeters, stored alongside the quantized transform; the
            /// snapshot copies both, so callers can use either one.
            /// </summary>
            public long WorldXMillimeters;
            public long WorldYMillimeters;
            public long WorldZMillimeters;
            public uint YawMillidegrees;
            public uint ReservedWorld0;
            public uint Health;
            public uint Stamina;
            public uint LifeStateKind;
            public uint LifeStateTicks;
            /// <summary>
            /// Number of meaningful Status fields; ReadStatuses throws for any value above eight
            /// instead of reading past Status7.
            /// </summary>
            public uint StatusCount;
            public NativeReplicationStatus Status0;
            public NativeReplicationStatus Status1;
            public NativeReplicationStatus Status2;
            public NativeReplicationStatus Status3;
            public NativeReplicationStatus Status4;
            public NativeReplicationStatus Status5;
            public NativeReplicationStatus Status6;
            /// <summary>
            /// The eight fixed status fields mirror a native fixed array, since a marshalled struct
            /// here cannot embed a variable-length array.
            /// </summary>
            public NativeReplicationStatus Status7;
        }

        /// <summary>
        /// Immutable view returned by TryGetReplicationEntity. Because it is a class, each
        /// successful lookup allocates one instance, plus a status array when the entity has
        /// statuses.
        /// </summary>
        public sealed class ReplicationEntitySnapshot
        {
            public ulong EntityId { get; }
            public ulong LastTick { get; }
            public ReplicatedKind Kind { get; }
            public bool HasKind { get; }
            public AuthoritativeMovementMode MovementMode { get; }
            public bool HasMovementMode { get; }
            public QuantizedTransform Transform { get; }
            public long WorldXMillimeters { get; }
            public long WorldYMillimeters { get; }
            public long WorldZMillimeters { get; }
            public uint YawMillidegrees { get; }
            public bool HasTransform { get; }
            public uint? Health { get; }
            public bool HasHealthComponent { get; }
            public uint? Stamina { get; }
            public bool HasStaminaComponent { get; }
            public RelativeLifeState LifeState { get; }
            public bool HasLifeState { get; }
            public QuantizedStatusEffect[] Statuses { get; }
            public bool HasStatuses { get; }

            internal ReplicationEntitySnapshot(NativeReplicatedEntity value)
            {
                EntityId = value.EntityId;
                LastTick = value.LastTick;
                // Each Has flag records whether native code reported that component; the value
                // fields are copied regardless, so a value is only meaningful when its Has flag is
                // set.
                HasKind = (value.Flags & EntityHasKind) != 0;
                // Kind and MovementMode are narrowed to a byte before the enum cast, so only the
                // low eight bits of the native word survive; 0x105 becomes 5.
                Kind = (ReplicatedKind)(byte)value.Kind;
                HasMovementMode = (value.Flags & EntityHasMovementMode) != 0;
                MovementMode = (AuthoritativeMovementMode)(byte)value.MovementMode;
                HasTransform = (value.Flags & EntityHasTransform) != 0;
                // The quantized transform is converted even when HasTransform is false, so in that
                // case it holds whatever the native record contained.
                Transform = FromNative(value.Transform);
                WorldXMillimeters = value.WorldXMillimeters;
                WorldYMillimeters = value.WorldYMillimeters;
                WorldZMillimeters = value.WorldZMillimeters;
                YawMillidegrees = value.YawMillidegrees;
                HasHealthComponent = (value.Flags & EntityHasHealthComponent) != 0;
                // Health is null when the value bit is clear even if the component bit is set,
                // mirroring the two-bit encoding used when sending.
                Health = (value.Flags & EntityHealthValue) != 0 ? value.Health : (uint?)null;
                HasStaminaComponent = (value.Flags & EntityHasStaminaComponent) != 0;
                Stamina = (value.Flags & EntityStaminaValue) != 0 ? value.Stamina : (uint?)null;
                HasLifeState = (value.Flags & EntityHasLifeState) != 0;
                // The life state is built from the raw fields even when HasLifeState is false.
                LifeState = new RelativeLifeState((RelativeLifeStateKind)(byte)value.LifeStateKind, value.LifeStateTicks);
                HasStatuses = (value.Flags & EntityHasStatuses) != 0;
                // ReadStatuses throws InvalidOperationException for a count above eight, so a
                // malformed native entity fails snapshot construction instead of producing a
                // partial object.
                Statuses = ReadStatuses(value);
            }
        }

        /// <summary>
        /// Filled by the adaptive sampling calls next to each render transform; every timing field
        /// is in milliseconds and Flags is decoded by ReplicationInterpolationState.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct NativeReplicationInterpolationState
        {
            public ulong EntityId;
            public uint DelayMillis;
            public uint SnapshotIntervalMillis;
            public uint JitterMillis;
            public uint SrttMillis;
            public uint Flags;
            public uint ExtrapolationMillis;
            public uint MaxExtrapolationMillis;
        }

        /// <summary>
        /// Per-entity timing returned with each adaptive sample. The default value, which failed
        /// lookups return, has IsReady false and every timing field zero.
        /// </summary>
        public readonly struct ReplicationInterpolationState
        {
            public ulong EntityId { get; }
            public uint DelayMillis { get; }
            public uint SnapshotIntervalMillis { get; }
            public uint JitterMillis { get; }
            public uint SrttMillis { get; }
            public bool IsReady { get; }
            public uint ExtrapolationMillis { get; }
            public uint MaxExtrapolationMillis { get; }

            internal ReplicationInterpolationState(NativeReplicationInterpolationState value)
            {
                EntityId = value.EntityId;
                DelayMillis = value.DelayMillis;
                SnapshotIntervalMillis = value.SnapshotIntervalMillis;
                JitterMillis = value.JitterMillis;
                SrttMillis = value.SrttMillis;
                // Bit 0 of the native flags marks the interpolation state as ready.
                IsReady = (value.Flags & 0x00000001) != 0;
                ExtrapolationMillis = value.ExtrapolationMillis;
                MaxExtrapolationMillis = value.MaxExtrapolationMillis;
            }
        }

        /// <summary>
        /// Native render sample with world position in millimeters, yaw in millidegrees and a flag
        /// word decoded by ReplicationRenderTransform.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct NativeReplicationRenderTransform
        {
            public ulong EntityId;
            public ulong SampleTick;
            public long WorldXMillimeters;
            public long WorldYMillimeters;
            public long WorldZMillimeters;
            public uint YawMillidegrees;
            public uint Flags;
        }

        /// <summary>
        /// Managed copy of a render sample. The default value returned on a missing entity has
        /// EntityId zero and all three flag properties false.
        /// </summary>
        public readonly struct ReplicationRenderTransform
        {
            public ulong EntityId { get; }
            public ulong SampleTick { get; }
            public long WorldXMillimeters { get; }
            public long WorldYMillimeters { get; }
            public long WorldZMillimeters { get; }
            public uint YawMillidegrees { get; }
            public bool IsInterpolated { get; }
            public bool IsExtrapolated { get; }
            public bool IsExtrapolationClamped { get; }

            internal ReplicationRenderTransform(NativeReplicationRenderTransform value)
            {
                EntityId = value.EntityId;
                SampleTick = value.SampleTick;
                WorldXMillimeters = value.WorldXMillimeters;
                WorldYMillimeters = value.WorldYMillimeters;
                WorldZMillimeters = value.WorldZMillimeters;
                YawMillidegrees = value.YawMillidegrees;
                // Bits 0, 1 and 2 of the native flags mark interpolated, extrapolated and
                // extrapolation clamped samples.
                IsInterpolated = (value.Flags & 0x00000001) != 0;
                IsExtrapolated = (value.Flags & 0x00000002) != 0;
                IsExtrapolationClamped = (value.Flags & 0x00000004) != 0;
            }
        }

        /// <summary>
        /// Write-side entity operation built by ToNative. Every field exists in the fixed layout,
        /// so PayloadFlags tells native code which fields actually carry data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeReplicationOperation
        {
            public ulong EntityId;
            /// <summary>
            /// OpKind and Kind are uint fields, but ToNative fills them from byte casts, so only
            /// values from 0 to 255 are ever sent.
            /// </summary>
            public uint OpKind;
            public uint ChangeMask;
            public uint PayloadFlags;
            public uint Kind;
            public uint MovementMode;
            public NativeReplicationTransform Transform;
            public uint Health;
            public uint Stamina;
            public uint LifeStateKind;
            public uint LifeStateTicks;
            public uint StatusCount;
            public NativeReplicationStatus Status0;
            public NativeReplicationStatus Status1;
            public NativeReplicationStatus Status2;
            public NativeReplicationStatus Status3;
            public NativeReplicationStatus Status4;
            public NativeReplicationStatus Status5;
            public NativeReplicationStatus Status6;
            public NativeReplicationStatus Status7;
        }

        /// <summary>
        /// Creates an instance with the native default configuration once the library contract has
        /// been checked.
        /// </summary>
        public NativeUdpTransport()
        {
            VerifyNativeContract();
            // ThrowIfFailed is called before the handle check; if creation fails GetLastError sees
            // a zero handle and reports it as unavailable.
            ThrowIfFailed(alteren_net_create(out _handle));
            // A zero handle is the sentinel for no instance throughout this class, so a success
            // status carrying a zero handle is treated as a failure.
            if (_handle == 0)
                throw new InvalidOperationException("alteren_net_create returned an invalid handle.");
        }

        /// <summary>
        /// Same sequence as the parameterless constructor but with a caller-supplied configuration.
        /// The parameter is a local copy, so anything native code writes through the reference
        /// never reaches the caller's struct.
        /// </summary>
        public NativeUdpTransport(NativeConfig config)
        {
            VerifyNativeContract();
            ThrowIfFailed(alteren_net_create_with_config(ref config, out _handle));
            if (_handle == 0)
                throw new InvalidOperationException("alteren_net_create_with_config returned an invalid handle.");
        }

        /// <summary>
        /// Reads the native default configuration without an instance. Each read calls native code
        /// and returns a fresh copy, which can be edited and passed to the config constructor.
        /// </summary>
        public static NativeConfig DefaultConfig
        {
            get
            {
                // Static members have no handle to read a native error from, so failures report
                // only the status code.
                ThrowStaticIfFailed(alteren_net_default_config(out var config));
                return config;
            }
        }

        public void Connect(string endpoint)
        {
            // The argument check comes before EnsureAlive, so a blank endpoint throws
            // ArgumentException even on a disposed instance.
            if (string.IsNullOrWhiteSpace(endpoint)) throw new ArgumentException("Endpoint is required.", nameof(endpoint));
            EnsureAlive();
            // Uri parsing remains the authority for bracketed IPv6 host/port extraction.
            var uri = new Uri("udp://" + endpoint, UriKind.Absolute);
            // An endpoint without an explicit port gives Uri.Port of -1 because udp has no default
            // port, so a missing port is rejected here.
            if (uri.Port <= 0 || uri.Port > ushort.MaxValue)
                throw new ArgumentException("Endpoint port is invalid.", nameof(endpoint));
            // The host is passed as UTF-8 bytes with an explicit length, not as a terminated
            // string; IdnHost drops the brackets of an IPv6 literal.
            var host = Encoding.UTF8.GetBytes(uri.IdnHost);
            // The port is cast to ushort only after the range check, so a value such as 70000 is
            // rejected instead of wrapping to 4464.
            ThrowIfFailed(alteren_net_connect(_handle, host, (UIntPtr)host.Length, (ushort)uri.Port));
        }

        /// <summary>
        /// Hands the session epoch straight to native code; the managed side checks neither its
        /// range nor its order relative to earlier epochs.
        /// </summary>
        public void SetSessionEpoch(ulong sessionEpoch)
        {
            // This path does not call EnsureAlive, so after Dispose it reaches native code with a
            // zero handle and fails there.
            ThrowIfFailed(alteren_net_set_session_epoch(_handle, sessionEpoch));
        }

        /// <summary>
        /// Calls native code on every get; nothing is cached, so two reads can return different
        /// states.
        /// </summary>
        public AlterenClientState SessionState
        {
            get
            {
                EnsureAlive();
                ThrowIfFailed(alteren_net_get_client_state(_handle, out var state));
                // The native state is checked against the managed enum so an unknown value throws
                // instead of surfacing as an undefined enum value.
                if (!Enum.IsDefined(typeof(AlterenClientState), (int)state))
                    throw new InvalidOperationException($"alteren_network returned unknown client state {state}.");
                return (AlterenClientState)state;
            }
        }

        /// <summary>
        /// Sets the heartbeat interval, silence timeout and probe grace, all in milliseconds; the
        /// managed side does no validation and leaves any bounds to native code.
        /// </summary>
        public void ConfigureLifecycle(uint heartbeatIntervalMillis, uint silenceTimeoutMillis, uint probeGraceMillis)
        {
            EnsureAlive();
            var config = new NativeLifecycleConfig
            {
                HeartbeatIntervalMillis = heartbeatIntervalMillis,
                SilenceTimeoutMillis = silenceTimeoutMillis,
                ProbeGraceMillis = probeGraceMillis
            };
            ThrowIfFailed(alteren_net_set_lifecycle_config(_handle, ref config));
        }

        /// <summary>
        /// Returns the native lifecycle snapshot unchanged, including the raw FailureReason and
        /// ProbePending words.
        /// </summary>
        public NativeLifecycleState GetLifecycleState()
        {
            EnsureAlive();
            ThrowIfFailed(alteren_net_get_lifecycle_state(_handle, out var state));
            return state;
        }

        /// <summary>
        /// Flattens the private NativeTransportState into a named tuple; AckSeq stays 32-bit and
        /// the other four values are 64-bit.
        /// </summary>
        public (ulong SessionEpoch, uint AckSeq, ulong AckBits, ulong SrttMicros, ulong RtoMicros) GetTransportState()
        {
            // Like SetSessionEpoch, this does not check EnsureAlive first.
            ThrowIfFailed(alteren_net_get_transport_state(_handle, out var state));
            return (state.SessionEpoch, state.AckSeq, state.AckBits, state.SrttMicros, state.RtoMicros);
        }

        /// <summary>
        /// Sends one raw datagram of 1 to 1200 bytes. ValidateDatagram runs before EnsureAlive, so
        /// a bad length throws WireProtocolException even after Dispose, and a dropped status
        /// returns normally with nothing reported.
        /// </summary>
        public void Send(byte[] datagram)
        {
            ValidateDatagram(datagram);
            EnsureAlive();
            ThrowIfFailed(alteren_net_send(_handle, datagram, (UIntPtr)datagram.Length));
        }

        /// <summary>
        /// Queues a datagram with a priority and an optional coalesce key. The key defaults to zero
        /// and is passed through unchanged; only a drop is turned into false.
        /// </summary>
        public bool SendWithPolicy(byte[] datagram, TransportPriority priority, ulong coalesceKey = 0)
        {
            ValidateDatagram(datagram);
            EnsureAlive();
            // Priority is sent as its byte value, from 0 for Critical up to 3 for Background.
            var status = alteren_net_enqueue(_handle, datagram, (UIntPtr)datagram.Length, (byte)priority, coalesceKey);
            // A drop from the bounded native queue is an expected outcome reported as false; every
            // other non-success status throws.
            if (status == StatusDropped) return false;
            ThrowIfFailed(status);
            return true;
        }

        /// <summary>
        /// Interface entry point that takes priority as a raw byte, checks its range and forwards
        /// to the public overload; for example 2 becomes Realtime, while 4 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        bool IAlterenMessageTransport.QueueMessage(MessageKind kind, DeliveryClass deliveryClass, TransportChannel channel, ulong requestId, byte[] payload, byte priority, ulong coalesceKey)
        {
            // Priority arrives as a byte through the interface; values above Background are
            // rejected before the cast to TransportPriority.
            if (priority > (byte)TransportPriority.Background) throw new ArgumentOutOfRangeException(nameof(priority));
            return QueueMessage(kind, deliveryClass, channel, requestId, payload, (TransportPriority)priority, coalesceKey);
        }

        /// <summary>
        /// Queues a typed message payload together with its options. Unlike Send, the payload
        /// length is not compared with 1200 bytes here; only null is rejected before native code
        /// sees the payload.
        /// </summary>
        public bool QueueMessage(MessageKind kind, DeliveryClass deliveryClass, TransportChannel channel,
            ulong requestId, byte[] payload, TransportPriority priority, ulong coalesceKey = 0)
        {
            if (payload is null) throw new ArgumentNullException(nameof(payload));
            EnsureAlive();
            // Values are narrowed to the widths of NativeMessageOptions: Kind to 16 bits and
            // delivery class, channel and priority to 8 bits each.
            var options = new NativeMessageOptions {
                Kind = (ushort)kind,
                DeliveryClass = (byte)deliveryClass,
                ChannelId = (byte)channel,
                Priority = (byte)priority,
                RequestId = requestId,
                CoalesceKey = coalesceKey
            };
            var status = alteren_net_queue_message(_handle, ref options, payload, (UIntPtr)payload.Length);
            if (status == StatusDropped) return false;
            ThrowIfFailed(status);
            return true;
        }

        /// <summary>
        /// Copies one received datagram into the caller's buffer and reports its length; the caller
        /// reuses the buffer, so bytes past length still hold earlier contents.
        /// </summary>
        public bool TryReceive(byte[] destination, out int length)
        {
            if (destination is null) throw new ArgumentNullException(nameof(destination));
            // The destination must hold a full 1200-byte datagram so a poll never fails only
            // because the buffer was small.
            if (destination.Length < 1200) throw new ArgumentException("Receive buffer is smaller than the protocol datagram budget.", nameof(destination));
            EnsureAlive();
            // The full array length is passed as capacity, which can be larger than 1200 when the
            // caller supplies a bigger buffer.
            var status = alteren_net_poll(_handle, destination, (UIntPtr)destination.Length, out var received);
            // No data is a normal empty poll and returns false with length zero rather than
            // throwing.
            if (status == StatusNoData)
            {
                length = 0;
                return false;
            }
            ThrowIfFailed(status);
            // The received length is converted with overflow checking; it cannot legitimately
            // exceed the buffer length.
            length = checked((int)received.ToUInt64());
            return true;
        }

        /// <summary>
        /// Asks native code to clear its replication state. Replication data lives only on the
        /// native side; the managed scratch arrays hold nothing that needs clearing.
        /// </summary>
        public void ClearReplicationState()
        {
            EnsureAlive();
            ThrowIfFailed(alteren_net_replication_clear(_handle));
        }

        /// <summary>
        /// Converts each decoded operation into the native layout and applies the whole batch at
        /// batch.Tick in a single native call.
        /// </summary>
        public void ApplyReplicationBatch(DecodedReplicationBatch batch)
        {
            if (batch is null) throw new ArgumentNullException(nameof(batch));
            EnsureAlive();
            // An empty batch still calls native code with a count of zero and the current tick.
            var count = batch.Operations.Length;
            // The operation scratch buffer is reused across batches and grows to the larger of the
            // batch size or double its length; only the first count entries are passed to native
            // code, so stale entries past count are never read.
            if (_replicationOperationScratch.Length < count)
                Array.Resize(ref _replicationOperationScratch, Math.Max(count, _replicationOperationScratch.Length * 2));
            // Conversion throws WireProtocolException for a missing component payload or more than
            // eight statuses; a throw partway through leaves earlier scratch entries written and
            // nothing applied natively.
            for (var index = 0; index < count; index++)
                _replicationOperationScratch[index] = ToNative(batch.Operations[index]);
            var status = alteren_net_replication_apply_batch(_handle, batch.Tick, _replicationOperationScratch, (UIntPtr)count);
            ThrowIfFailed(status);
        }

        /// <summary>
        /// Reads the native count on every get; the uint is converted with checked, so a value
        /// above int.MaxValue throws OverflowException.
        /// </summary>
        public int ReplicationEntityCount
        {
            get
            {
                EnsureAlive();
                ThrowIfFailed(alteren_net_replication_entity_count(_handle, out var count));
                return checked((int)count);
            }
        }

        /// <summary>
        /// Copies one entity out of native storage into a new immutable snapshot, which keeps its
        /// values when later batches change the native state.
        /// </summary>
        public bool TryGetReplicationEntity(ulong entityId, out ReplicationEntitySnapshot? snapshot)
        {
            EnsureAlive();
            var status = alteren_net_replication_get_entity(_handle, entityId, out var value);
            // Not found is a normal miss for an unknown entity id and returns false with a null
            // snapshot.
            if (status == StatusNotFound)
            {
                snapshot = null;
                return false;
            }
            ThrowIfFailed(status);
            snapshot = new ReplicationEntitySnapshot(value);
            return true;
        }

        /// <summary>
        /// Samples one entity's render transform using native-chosen interpolation timing and
        /// returns that timing as well; on not found both outputs are default.
        /// </summary>
        public bool TrySampleAdaptiveReplicationRenderTransform(ulong entityId,
            out ReplicationRenderTransform transform,
            out ReplicationInterpolationState interpolation)
        {
            EnsureAlive();
            var status = alteren_net_replication_sample_adaptive_render_transform(
                _handle, entityId, out var native, out var nativeState);
            if (status == StatusNotFound)
            {
                transform = default;
                interpolation = default;
                return false;
            }
            ThrowIfFailed(status);
            transform = new ReplicationRenderTransform(native);
            interpolation = new ReplicationInterpolationState(nativeState);
            return true;
        }

        /// <summary>
        /// Samples the entities native code reports into the shared scratch arrays in one call,
        /// then copies them into the caller's arrays, which are created or grown as needed and
        /// handed back by ref.
        /// </summary>
        public int SampleAdaptiveReplicationRenderTransforms(
            ref ReplicationRenderTransform[]? transforms,
            ref ReplicationInterpolationState[]? interpolation)
        {
            EnsureAlive();
            int status;
            int count;
            while (true)
            {
                // The native call reports in sampleCount the count it needs; on a buffer-too-small
                // status both scratch arrays grow to at least that count or double, whichever is
                // larger, and the call repeats. For example 256 slots with 300 entities grows to
                // 512.
                status = alteren_net_replication_sample_adaptive_render_transforms(
                    _handle, _renderTransformScratch, _interpolationScratch,
                    (UIntPtr)_renderTransformScratch.Length, out var sampleCount);
                // The count is converted before the status is examined because the retry size
                // depends on it even when the call did not succeed.
                count = checked((int)sampleCount.ToUInt64());
                if (status != StatusBufferTooSmall) break;
                // Doubling is checked so a runaway growth loop throws OverflowException instead of
                // wrapping to a negative length.
                var size = Math.Max(count, checked(_renderTransformScratch.Length * 2));
                Array.Resize(ref _renderTransformScratch, size);
                Array.Resize(ref _interpolationScratch, size);
            }
            // Reached only once the status is not buffer-too-small, so any status ThrowIfFailed
            // rejects from the final attempt throws here.
            ThrowIfFailed(status);
            // Caller arrays are only grown, never shrunk, and are sized to at least 256 so
            // repeated calls with a small population do not reallocate; entries past the returned
            // count keep stale values.
            if (transforms is null || transforms.Length < count)
                Array.Resize(ref transforms, Math.Max(count, 256));
            if (interpolation is null || interpolation.Length < count)
                Array.Resize(ref interpolation, Math.Max(count, 256));
            // Only the first count entries are meaningful; callers must use the return value,
            // not the array length, as the entry count.
            for (var index = 0; index < count; index++)
            {
                transforms[index] = new ReplicationRenderTransform(_renderTransformScratch[index]);
                interpolation[index] = new ReplicationInterpolationState(_interpolationScratch[index]);
            }
            // Zero is a valid result when nothing is sampled; even then caller arrays that were
            // null come back allocated with 256 entries.
            return count;
        }

        /// <summary>
        /// Samples one entity with a caller-chosen interpolation delay in milliseconds instead of
        /// adaptive timing, and returns no interpolation state.
        /// </summary>
        public bool TrySampleReplicationRenderTransform(ulong entityId,
            uint interpolationDelayMillis, out ReplicationRenderTransform transform)
        {
            EnsureAlive();
            var status = alteren_net_replication_sample_render_transform(
                _handle, entityId, interpolationDelayMillis, out var native);
            if (status == StatusNotFound)
            {
                transform = default;
                return false;
            }
            ThrowIfFailed(status);
            transform = new ReplicationRenderTransform(native);
            return true;
        }

        /// <summary>
        /// Returns at most one event per call, so callers loop until it returns false to drain
        /// every queued event.
        /// </summary>
        public bool TryPollClientEvent(out ClientEvent value)
        {
            EnsureAlive();
            var status = alteren_net_client_poll_event(_handle, out var native);
            if (status == StatusNoData)
            {
                value = default;
                return false;
            }
            ThrowIfFailed(status);
            value = new ClientEvent(native);
            return true;
        }

        /// <summary>
        /// Works like the unmasked poll, but native code returns only events selected by eventMask;
        /// the mask's bit layout is defined natively and passed through unchanged.
        /// </summary>
        public bool TryPollClientEvent(ulong eventMask, out ClientEvent value)
        {
            // A zero mask could never match any event kind, so it is rejected as an argument error
            // rather than always returning no data.
            if (eventMask == 0) throw new ArgumentOutOfRangeException(nameof(eventMask));
            EnsureAlive();
            var status = alteren_net_client_poll_event_matching(_handle, eventMask, out var native);
            if (status == StatusNoData)
            {
                value = default;
                return false;
            }
            ThrowIfFailed(status);
            value = new ClientEvent(native);
            return true;
        }

        /// <summary>
        /// Header for one applied inventory page; the four ushort fields fill eight bytes, making
        /// the struct 32 bytes with no padding between fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeInventoryPageHeader
        {
            public ulong CharacterId;
            public ulong Revision;
            public ulong ContentRevision;
            public ushort SlotsTotal;
            public ushort Offset;
            public ushort PageSize;
            public ushort Reserved0;
        }

        /// <summary>
        /// Shared by the apply, single-item and range copy calls; Reserved0 places Quantity at
        /// offset 4 so it starts on a four-byte boundary.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeInventoryItem
        {
            public ushort Slot;
            public ushort Reserved0;
            public uint Quantity;
            public ulong InstanceId;
            public ulong DefinitionId;
            public uint MaxStack;
            public uint WeightGrams;
            public uint DurabilityCurrent;
            public uint DurabilityMaximum;
            public byte Binding;
            public byte Kind;
            public ushort Reserved1;
        }

        /// <summary>
        /// Summary filled by GetInventoryState; Valid is a ushort that GetInventoryState treats as
        /// true whenever it is nonzero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeInventoryState
        {
            public ulong CharacterId;
            public ulong Revision;
            public ulong ContentRevision;
            public ushort SlotsTotal;
            public ushort Valid;
            public uint CachedItems;
        }

        /// <summary>
        /// Asks native code to clear its cached inventory; the managed side keeps no inventory data
        /// of its own.
        /// </summary>
        public void ClearInventoryState()
        {
            EnsureAlive();
            ThrowIfFailed(alteren_net_inventory_clear(_handle));
        }

        /// <summary>
        /// Converts the page's items into the reused scratch array and applies them with a header
        /// naming the page's character, revisions, total slot count and offset.
        /// </summary>
        public void ApplyInventoryPage(InventoryPage page)
        {
            if (page is null) throw new ArgumentNullException(nameof(page));
            EnsureAlive();
            var count = page.Items.Length;
            // The inventory scratch starts at 24 entries, the page size sent below, and grows like
            // the replication scratch if a page carries more items.
            if (_inventoryApplyScratch.Length < count)
                Array.Resize(ref _inventoryApplyScratch, Math.Max(count, _inventoryApplyScratch.Length * 2));
            for (var index = 0; index < count; index++)
                _inventoryApplyScratch[index] = ToNative(page.Items[index]);
            // PageSize in the header is always 24, whatever number of items the page holds; the
            // real item count travels as the separate count argument.
            var native = new NativeInventoryPageHeader
            {
                CharacterId = page.CharacterId,
                Revision = page.Revision,
                ContentRevision = page.ContentRevision,
                SlotsTotal = page.SlotsTotal,
                Offset = page.Offset,
                PageSize = 24
            };
            ThrowIfFailed(alteren_net_inventory_apply_page(_handle, ref native, _inventoryApplyScratch, (UIntPtr)count));
        }

        /// <summary>
        /// Reports a character's new inventory revision to native code without sending any item
        /// data.
        /// </summary>
        public void NoteInventoryChanged(InventoryChanged changed)
        {
            if (changed is null) throw new ArgumentNullException(nameof(changed));
            EnsureAlive();
            ThrowIfFailed(alteren_net_inventory_note_changed(_handle, changed.CharacterId, changed.Revision));
        }

        /// <summary>
        /// Turns the native summary into a NativeInventorySnapshot: Valid becomes a bool, and
        /// CachedItems is checked into an int, throwing OverflowException above int.MaxValue.
        /// </summary>
        public NativeInventorySnapshot GetInventoryState()
        {
            EnsureAlive();
            ThrowIfFailed(alteren_net_inventory_get_state(_handle, out var state));
            return new NativeInventorySnapshot(
                state.CharacterId,
                state.Revision,
                state.ContentRevision,
                state.SlotsTotal,
                state.Valid != 0,
                checked((int)state.CachedItems));
        }

        /// <summary>
        /// Looks up one slot; Binding and Kind are cast from bytes to their enums without range
        /// checks.
        /// </summary>
        public bool TryGetInventoryItem(ushort slot, out InventoryItemEntry? item)
        {
            EnsureAlive();
            var status = alteren_net_inventory_get_item(_handle, slot, out var native);
            if (status == StatusNotFound)
            {
                item = null;
                return false;
            }
            ThrowIfFailed(status);
            item = new InventoryItemEntry(native.Slot, native.InstanceId, native.DefinitionId,
                native.Quantity, native.MaxStack, native.WeightGrams, native.DurabilityCurrent,
                native.DurabilityMaximum, (InventoryBinding)native.Binding, (InventoryItemKind)native.Kind);
            return true;
        }

        /// <summary>
        /// Copies up to slotCount items starting at offset into a new array sized to the delivered
        /// count; asking for 24 slots when native code delivers 5 items returns a 5-element array.
        /// </summary>
        public InventoryItemEntry[] GetInventoryItems(ushort offset, ushort slotCount)
        {
            EnsureAlive();
            // A zero slot count returns an empty array without calling native code.
            if (slotCount == 0) return Array.Empty<InventoryItemEntry>();
            // A new native buffer is allocated on each call here, unlike the apply path, which
            // reuses its scratch array.
            var native = new NativeInventoryItem[slotCount];
            int status;
            UIntPtr deliveredCount;
            // slotCount is passed both as the slot range and as the buffer capacity, and the
            // buffer has exactly slotCount entries.
            status = alteren_net_inventory_copy_items(_handle, offset, slotCount, native, (UIntPtr)slotCount, out deliveredCount);
            // Not found yields an empty array instead of throwing, the same as asking for zero
            // slots.
            if (status == StatusNotFound) return Array.Empty<InventoryItemEntry>();
            ThrowIfFailed(status);
            // The native side may deliver fewer items than requested; only the delivered count is
            // converted.
            var count = checked((int)deliveredCount.ToUInt64());
            var items = new InventoryItemEntry[count];
            for (var index = 0; index < count; index++)
            {
                var raw = native[index];
                items[index] = new InventoryItemEntry(
                    raw.Slot, raw.InstanceId, raw.DefinitionId, raw.Quantity, raw.MaxStack,
                    raw.WeightGrams, raw.DurabilityCurrent, raw.DurabilityMaximum,
                    (InventoryBinding)raw.Binding, (InventoryItemKind)raw.Kind);
            }
            return items;
        }

        /// <summary>
        /// Output of the direction projection: a planar world direction with X and Z components
        /// only.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeMovementDirection
        {
            public float WorldX;
            public float WorldZ;
        }

        /// <summary>
        /// Input for one kernel step: velocity in millimeters per second, forward and strafe axes,
        /// requested mode, three boolean bytes, yaw in milliradians and step length in
        /// milliseconds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeMovementKernelInput
        {
            public int VelocityXMillimetersPerSecond;
            public int VelocityYMillimetersPerSecond;
            public int VelocityZMillimetersPerSecond;
            public sbyte Forward;
            public sbyte Strafe;
            public byte RequestedMode;
            public byte JumpRequested;
            public byte Grounded;
            public byte JumpLatched;
            public short YawMilliradians;
            public ushort DeltaMillis;
        }

        /// <summary>
        /// Returned unchanged by GetInventoryPendingState; the Oldest fields line up with the
        /// arguments NoteInventoryCommand sends for a command: kind, request id, expected revision,
        /// slots and quantity.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct InventoryPendingState
        {
            public uint PendingCount;
            public uint OldestKind;
            public ulong OldestRequestId;
            public ulong OldestExpectedRevision;
            public ushort OldestFromSlot;
            public ushort OldestToSlot;
            public uint OldestQuantity;
            public ulong AcceptedOrAdvanced;
            public ulong Rejected;
        }

        /// <summary>
        /// Result of one kernel step written directly by native code: new velocity, displacement in
        /// millimeters, and updated grounded and jump-latched bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MovementKernelOutput
        {
            public int VelocityXMillimetersPerSecond;
            public int VelocityYMillimetersPerSecond;
            public int VelocityZMillimetersPerSecond;
            public int DisplacementXMillimeters;
            public int DisplacementYMillimeters;
            public int DisplacementZMillimeters;
            public byte Grounded;
            public byte JumpLatched;
            public ushort Reserved0;
        }

        /// <summary>
        /// Filled by alteren_net_local_movement_prepare_input with the current input record
        /// followed by a second, redundant record of the same shape.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct NativePreparedMovementInput
        {
            public ulong ClientTick;
            public ulong Sequence;
            public sbyte Forward;
            public sbyte Strafe;
            public byte RequestedMode;
            public byte JumpRequested;
            public short YawMilliradians;
            public ushort Reserved0;
            public ulong RedundantSequence;
            public ulong RedundantClientTick;
            public sbyte RedundantForward;
            public sbyte RedundantStrafe;
            public byte RedundantRequestedMode;
            public byte RedundantJumpRequested;
            public short RedundantYawMilliradians;
            public ushort Reserved1;
        }

        /// <summary>
        /// Managed copy of a prepared input; when it is built with the second constructor, the
        /// redundant fields default to zero, Walk and false.
        /// </summary>
        public readonly struct PreparedMovementInput
        {
            public ulong ClientTick { get; }
            public ulong Sequence { get; }
            public sbyte Forward { get; }
            public sbyte Strafe { get; }
            public MovementModeRequest Mode { get; }
            public bool JumpRequested { get; }
            public short YawMilliradians { get; }
            public ulong RedundantSequence { get; }
            public ulong RedundantClientTick { get; }
            public sbyte RedundantForward { get; }
            public sbyte RedundantStrafe { get; }
            public MovementModeRequest RedundantMode { get; }
            public bool RedundantJumpRequested { get; }
            public short RedundantYawMilliradians { get; }

            internal PreparedMovementInput(NativePreparedMovementInput value)
            {
                ClientTick = value.ClientTick;
                Sequence = value.Sequence;
                Forward = value.Forward;
                Strafe = value.Strafe;
                // Mode bytes are cast straight to MovementModeRequest without validation, both
                // here and for the redundant mode.
                Mode = (MovementModeRequest)value.RequestedMode;
                JumpRequested = value.JumpRequested != 0;
                YawMilliradians = value.YawMilliradians;
                RedundantSequence = value.RedundantSequence;
                RedundantClientTick = value.RedundantClientTick;
                RedundantForward = value.RedundantForward;
                RedundantStrafe = value.RedundantStrafe;
                RedundantMode = (MovementModeRequest)value.RedundantRequestedMode;
                RedundantJumpRequested = value.RedundantJumpRequested != 0;
                RedundantYawMilliradians = value.RedundantYawMilliradians;
            }

            /// <summary>
            /// Builds an input directly in managed code with optional redundant values, without
            /// calling native code.
            /// </summary>
            internal PreparedMovementInput(
                ulong clientTick,
                ulong sequence,
                sbyte forward,
                sbyte strafe,
                MovementModeRequest mode,
                bool jumpRequested,
                short yawMilliradians,
                ulong redundantSequence = 0,
                ulong redundantClientTick = 0,
                sbyte redundantForward = 0,
                sbyte redundantStrafe = 0,
                MovementModeRequest redundantMode = MovementModeRequest.Walk,
                bool redundantJumpRequested = false,
                short redundantYawMilliradians = 0)
            {
                ClientTick = clientTick;
                Sequence = sequence;
                Forward = forward;
                Strafe = strafe;
                Mode = mode;
                JumpRequested = jumpRequested;
                YawMilliradians = yawMilliradians;
                RedundantSequence = redundantSequence;
                RedundantClientTick = redundantClientTick;
                RedundantForward = redundantForward;
                RedundantStrafe = redundantStrafe;
                RedundantMode = redundantMode;
                RedundantJumpRequested = redundantJumpRequested;
                RedundantYawMilliradians = redundantYawMilliradians;
            }
        }

        /// <summary>
        /// Static, so it needs no instance or handle and does not go through VerifyNativeContract;
        /// it returns true only for a success status.
        /// </summary>
        public static bool TryProjectMovementDirection(sbyte forward, sbyte strafe, float yawRadians,
            out float worldX, out float worldZ)
        {
            var status = alteren_net_movement_project_direction(
                forward, strafe, yawRadians, out var native);
            // The direction outputs are copied even when the native status is not success, so the
            // return value decides whether they are meaningful.
            worldX = native.WorldX;
            worldZ = native.WorldZ;
            return status == StatusOk;
        }

        /// <summary>
        /// Runs one step of the native movement kernel without an instance, returning false rather
        /// than throwing on any non-success status.
        /// </summary>
        public static bool TryStepMovementKernel(
            int velocityXMillimetersPerSecond,
            int velocityYMillimetersPerSecond,
            int velocityZMillimetersPerSecond,
            sbyte forward,
            sbyte strafe,
            short yawMilliradians,
            MovementModeRequest mode,
            bool jump,
            bool grounded,
            bool jumpLatched,
            ushort deltaMillis,
            out MovementKernelOutput output)
        {
            // Steps of zero or more than 250 ms are refused before the native call and report
            // failure with a default output.
            if (deltaMillis == 0 || deltaMillis > 250) { output = default; return false; }
            // Booleans are encoded as 0 or 1 bytes and the mode as its byte value; a 16 ms step
            // with jump held sends DeltaMillis 16 and JumpRequested 1.
            var input = new NativeMovementKernelInput {
                VelocityXMillimetersPerSecond = velocityXMillimetersPerSecond,
                VelocityYMillimetersPerSecond = velocityYMillimetersPerSecond,
                VelocityZMillimetersPerSecond = velocityZMillimetersPerSecond,
                Forward = forward, Strafe = strafe, RequestedMode = (byte)mode,
                JumpRequested = jump ? (byte)1 : (byte)0,
                Grounded = grounded ? (byte)1 : (byte)0,
                JumpLatched = jumpLatched ? (byte)1 : (byte)0,
                YawMilliradians = yawMilliradians, DeltaMillis = deltaMillis
            };
            // output is meaningful only when this returns true.
            return alteren_net_movement_kernel_step(ref input, out output) == StatusOk;
        }

        /// <summary>
        /// Tells native code which entity is the locally predicted one; the rebase, commit and
        /// reconcile calls each take an entity id as well.
        /// </summary>
        public void SetLocalMovementEntity(ulong entityId)
        {
            EnsureAlive();
            ThrowIfFailed(alteren_net_local_movement_set_entity(_handle, entityId));
        }

        /// <summary>
        /// Resets local prediction for an entity to an authoritative tick, world position in
        /// millimeters and yaw.
        /// </summary>
        public void RebaseLocalMovement(ulong entityId, ulong authoritativeTick,
            long xMillimeters, long yMillimeters, long zMillimeters, uint yawMillidegrees)
        {
            EnsureAlive();
            // Yaw is reduced modulo 360000 millidegrees before it is sent, so 370000 becomes 10000
            // and 360000 becomes 0.
            var value = new NativeLocalMovementRebase {
                EntityId = entityId, AuthoritativeTick = authoritativeTick,
                WorldXMillimeters = xMillimeters,
                WorldYMillimeters = yMillimeters,
                WorldZMillimeters = zMillimeters,
                YawMillidegrees = yawMillidegrees % 360000
            };
            ThrowIfFailed(alteren_net_local_movement_rebase(_handle, ref value));
        }

        /// <summary>
        /// Hands a server-accepted movement state to native code, copying each field of the
        /// accepted message into the fixed native layout.
        /// </summary>
        public void CommitLocalMovement(ulong entityId,
            OwnerMovementCommitted accepted)
        {
            EnsureAlive();
            // Enum fields are narrowed to bytes and booleans to 0 or 1; ReservedEpoch,
            // ReservedMovement and Reserved0 are never set, so they stay zero.
            var value = new NativeLocalMovementCommit {
                EntityId = entityId,
                Sequence = accepted.Sequence,
                AuthoritativeTick = accepted.AuthoritativeTick,
                MovementEpoch = accepted.MovementEpoch,
                StateVersion = accepted.StateVersion,
                DiscontinuityReason = (byte)accepted.DiscontinuityReason,
                WorldXMillimeters = accepted.WorldXMillimeters,
                WorldYMillimeters = accepted.WorldYMillimeters,
                WorldZMillimeters = accepted.WorldZMillimeters,
                VelocityXMillimetersPerSecond = accepted.VelocityXMillimetersPerSecond,
                VelocityYMillimetersPerSecond = accepted.VelocityYMillimetersPerSecond,
                VelocityZMillimetersPerSecond = accepted.VelocityZMillimetersPerSecond,
                Grounded = accepted.Grounded ? (byte)1 : (byte)0,
                JumpLatched = accepted.JumpLatched ? (byte)1 : (byte)0,
                MovementMode = (byte)accepted.MovementMode,
                YawMilliradians = accepted.YawMilliradians,
                GroundYMillimeters = accepted.GroundYMillimeters
            };
            ThrowIfFailed(alteren_net_local_movement_commit(_handle, ref value));
        }

        /// <summary>
        /// Asks native code to build the next input record from the axes, yaw in radians, mode and
        /// jump; tick and sequence are not passed in and come back from native code.
        /// </summary>
        public PreparedMovementInput PrepareLocalMovementInput(
            sbyte forward,
            sbyte strafe,
            float yawRadians,
            MovementModeRequest mode,
            bool jump)
        {
            EnsureAlive();
            ThrowIfFailed(alteren_net_local_movement_prepare_input(
                _handle, forward, strafe, yawRadians, (byte)mode,
                jump ? (byte)1 : (byte)0, out var prepared));
            return new PreparedMovementInput(prepared);
        }

        /// <summary>
        /// Mirrors the accepted movement message plus the entity id; the reserved fields fill
        /// alignment gaps so each later field sits at the offset the native record expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeLocalMovementCommit
        {
            public ulong EntityId;
            public ulong Sequence;
            public ulong AuthoritativeTick;
            public uint MovementEpoch;
            public byte StateVersion;
            public byte DiscontinuityReason;
            public ushort ReservedEpoch;
            public long WorldXMillimeters;
            public long WorldYMillimeters;
            public long WorldZMillimeters;
            public int VelocityXMillimetersPerSecond;
            public int VelocityYMillimetersPerSecond;
            public int VelocityZMillimetersPerSecond;
            public byte Grounded;
            public byte JumpLatched;
            public byte MovementMode;
            public byte ReservedMovement;
            public short YawMilliradians;
            public long GroundYMillimeters;
            public ushort Reserved0;
        }

        /// <summary>
        /// Options for alteren_net_queue_message; the three reserved bytes make the first part
        /// eight bytes long, so RequestId starts on an eight-byte boundary.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeMessageOptions {
            public ushort Kind;
            public byte DeliveryClass;
            public byte ChannelId;
            public byte Priority;
            public byte Reserved0, Reserved1, Reserved2;
            public ulong RequestId;
            public ulong CoalesceKey;
        }

        /// <summary>
        /// Rebase record; Reserved0 follows YawMillidegrees so the struct ends at 48 bytes, a
        /// multiple of eight.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeLocalMovementRebase {
            public ulong EntityId;
            public ulong AuthoritativeTick;
            public long WorldXMillimeters;
            public long WorldYMillimeters;
            public long WorldZMillimeters;
            public uint YawMillidegrees;
            public uint Reserved0;
        }

        /// <summary>
        /// The position and yaw the client is currently presenting, plus the frame delta, as sent
        /// to reconciliation.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeLocalMovementPresentation
        {
            public ulong EntityId;
            public long WorldXMillimeters;
            public long WorldYMillimeters;
            public long WorldZMillimeters;
            public uint YawMillidegrees;
            public uint DeltaMillis;
        }

        /// <summary>
        /// Public reconciliation result filled directly by native code; Mode is a raw number
        /// defined natively and BlendPermille is in thousandths.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LocalMovementCorrection
        {
            public ulong EntityId;
            public ulong AuthoritativeTick;
            public long WorldXMillimeters;
            public long WorldYMillimeters;
            public long WorldZMillimeters;
            public uint YawMillidegrees;
            public uint ErrorMillimeters;
            public uint Mode;
            public uint BlendPermille;
            public int VerticalVelocityMillimetersPerSecond;
            public byte Grounded;
            public byte JumpLatched;
            public byte ReservedVertical0;
            public byte ReservedVertical1;
        }

        /// <summary>
        /// Sends the presented position to native reconciliation and receives a correction; returns
        /// false when native code reports the entity as not found.
        /// </summary>
        public bool TryReconcileLocalMovement(ulong entityId,
            long xMillimeters,
            long yMillimeters,
            long zMillimeters,
            uint yawMillidegrees,
            uint deltaMillis,
            out LocalMovementCorrection correction)
        {
            EnsureAlive();
            var presented = new NativeLocalMovementPresentation {
                EntityId = entityId,
                WorldXMillimeters = xMillimeters,
                WorldYMillimeters = yMillimeters,
                WorldZMillimeters = zMillimeters,
                YawMillidegrees = yawMillidegrees,
                DeltaMillis = deltaMillis
            };
            var status = alteren_net_local_movement_reconcile(
                _handle, ref presented, out correction);
            // Not found returns false and leaves correction as whatever the native call wrote, so
            // callers should ignore it on false.
            if (status == StatusNotFound) return false;
            ThrowIfFailed(status);
            return true;
        }

        /// <summary>
        /// Records an inventory command under requestId so native code can follow it; the kind is a
        /// raw uint and the slots are 16-bit.
        /// </summary>
        public void NoteInventoryCommand(ulong requestId, ulong expectedRevision, uint kind,
            ushort fromSlot, ushort toSlot, uint quantity)
        {
            EnsureAlive();
            ThrowIfFailed(alteren_net_inventory_note_command(
                _handle, requestId, expectedRevision, kind, fromSlot, toSlot, quantity));
        }

        /// <summary>
        /// Marks the command sent under this requestId as rejected on the native side.
        /// </summary>
        public void NoteInventoryRejected(ulong requestId)
        {
            EnsureAlive();
            ThrowIfFailed(alteren_net_inventory_note_rejected(_handle, requestId));
        }

        /// <summary>
        /// Returns the native pending-command snapshot unchanged.
        /// </summary>
        public InventoryPendingState GetInventoryPendingState()
        {
            EnsureAlive();
            ThrowIfFailed(alteren_net_inventory_get_pending_state(_handle, out var state));
            return state;
        }

        /// <summary>
        /// Sets the expected content, world and map revisions and their checksums for native
        /// comparison; each checksum is sent as UTF-8 bytes with an explicit length.
        /// </summary>
        public void ConfigureRevisionGate(
            ulong contentRevision,
            string? contentChecksum,
            ulong worldRevision,
            string? worldChecksum,
            ushort mapPackageVersion,
            string? mapChecksum)
        {
            EnsureAlive();
            // A null checksum is sent as zero bytes.
            var content = Encoding.UTF8.GetBytes(contentChecksum ?? string.Empty);
            var world = Encoding.UTF8.GetBytes(worldChecksum ?? string.Empty);
            var map = Encoding.UTF8.GetBytes(mapChecksum ?? string.Empty);
            // The content gate is set before the map gate; if the content call throws, the map
            // gate is left as it was.
            ThrowIfFailed(alteren_net_set_content_revision_gate(
                _handle, contentRevision, content, (UIntPtr)content.Length));
            ThrowIfFailed(alteren_net_set_map_revision_gate(
                _handle, worldRevision, world, (UIntPtr)world.Length,
                mapPackageVersion, map, (UIntPtr)map.Length));
        }

        /// <summary>
        /// Reads the full gate info from native code but returns only the mismatch flags; the
        /// stored revisions and checksum lengths are discarded.
        /// </summary>
        public RevisionMismatch GetRevisionMismatch()
        {
            EnsureAlive();
            ThrowIfFailed(alteren_net_get_revision_gate(_handle, out var info));
            // The raw mismatch word is cast to the flags enum without masking, so bits outside the
            // declared flags pass through.
            return (RevisionMismatch)info.LastMismatchFlags;
        }

        /// <summary>
        /// Returns a new copy of every counter taken at the moment of the call; the returned struct
        /// does not change afterwards.
        /// </summary>
        public NativeStats GetStats()
        {
            EnsureAlive();
            ThrowIfFailed(alteren_net_get_stats(_handle, out var stats));
            return stats;
        }

        public void Dispose()
        {
            // Dispose is idempotent: a zero handle means already destroyed or never created, and
            // the handle is zeroed after destroy so EnsureAlive rejects later calls.
            if (_handle == 0) return;
            // The native destroy status is ignored so disposal never throws.
            alteren_net_destroy(_handle);
            _handle = 0;
            // SuppressFinalize is called only after the handle is released.
            GC.SuppressFinalize(this);
        }

        private static NativeReplicationOperation ToNative(DecodedEntityOp operation)
        {
            // Converts a decoded operation into the fixed native layout; each present component
            // sets its payload bit so native code can tell an absent component from a zero value.
            if (operation is null) throw new ArgumentNullException(nameof(operation));
            // A missing component payload throws WireProtocolException, so it counts as malformed
            // wire data and not as an empty update.
            var components = operation.Components ?? throw new WireProtocolException("Replication operation has no component payload.");
            // OpKind is narrowed to a byte before it is widened into the uint field.
            var native = new NativeReplicationOperation
            {
                EntityId = operation.EntityId,
                OpKind = (byte)operation.OpKind,
                ChangeMask = (uint)operation.Mask
            };
            // A component left absent keeps default field values and a clear payload bit.
            if (components.Transform.HasValue)
            {
                native.PayloadFlags |= PayloadTransform;
                native.Transform = ToNative(components.Transform.Value);
            }
            if (components.HasHealth)
            {
                native.PayloadFlags |= PayloadHealth;
                // The health payload bit marks that the component is present; the separate value
                // bit marks that a health number accompanies it, so presence without a value is
                // representable.
                if (components.Health.HasValue)
                {
                    native.PayloadFlags |= ValueHealth;
                    native.Health = components.Health.Value;
                }
            }
            if (components.HasStamina)
            {
                native.PayloadFlags |= PayloadStamina;
                // Stamina uses the same two-bit scheme as health.
                if (components.Stamina.HasValue)
                {
                    native.PayloadFlags |= ValueStamina;
                    native.Stamina = components.Stamina.Value;
                }
            }
            if (components.LifeState.HasValue)
            {
                native.PayloadFlags |= PayloadLifeState;
                native.LifeStateKind = (byte)components.LifeState.Value.Kind;
                native.LifeStateTicks = components.LifeState.Value.RemainingTicks;
            }
            // A non-null but empty status array still sets PayloadStatuses with a count of zero,
            // while a null array leaves that bit clear.
            if (components.Statuses is not null)
            {
                // The native struct holds exactly eight status slots, so more than eight statuses
                // is a protocol error rather than being truncated.
                if (components.Statuses.Length > 8)
                    throw new WireProtocolException("Replication status count exceeds native bound.");
                native.PayloadFlags |= PayloadStatuses;
                native.StatusCount = (uint)components.Statuses.Length;
                // Unused slots stay default so entries past StatusCount are zero.
                var statuses = new NativeReplicationStatus[8];
                for (var index = 0; index < components.Statuses.Length; index++)
                    statuses[index] = ToNative(components.Statuses[index]);
                // Copying from a temporary array lets the loop fill slots by index before the
                // eight named fields are assigned.
                native.Status0 = statuses[0];
                native.Status1 = statuses[1];
                native.Status2 = statuses[2];
                native.Status3 = statuses[3];
                native.Status4 = statuses[4];
                native.Status5 = statuses[5];
                native.Status6 = statuses[6];
                native.Status7 = statuses[7];
            }
            if (components.Kind.HasValue)
            {
                native.PayloadFlags |= PayloadKind;
                native.Kind = (byte)components.Kind.Value;
            }
            if (components.MovementMode.HasValue)
            {
                native.PayloadFlags |= PayloadMovementMode;
                native.MovementMode = (byte)components.MovementMode.Value;
            }
            return native;
        }

        /// <summary>
        /// Only the listed fields are copied; Reserved0 and Reserved1 stay zero.
        /// </summary>
        private static NativeInventoryItem ToNative(InventoryItemEntry item)
        {
            return new NativeInventoryItem
            {
                Slot = item.Slot,
                Quantity = item.Quantity,
                InstanceId = item.InstanceId,
                DefinitionId = item.DefinitionId,
                MaxStack = item.MaxStack,
                WeightGrams = item.WeightGrams,
                DurabilityCurrent = item.DurabilityCurrent,
                DurabilityMaximum = item.DurabilityMaximum,
                Binding = (byte)item.Binding,
                Kind = (byte)item.Kind
            };
        }

        /// <summary>
        /// Cell coordinates are copied as 32-bit ints and local offsets and yaw as 16-bit values
        /// with no rescaling, so FromNative gives back the same transform.
        /// </summary>
        private static NativeReplicationTransform ToNative(QuantizedTransform value)
        {
            return new NativeReplicationTransform
            {
                CellX = value.Cell.X,
                CellY = value.Cell.Y,
                CellZ = value.Cell.Z,
                LocalX = value.LocalX,
                LocalY = value.LocalY,
                LocalZ = value.LocalZ,
                Yaw = value.Yaw
            };
        }

        private static QuantizedTransform FromNative(NativeReplicationTransform value)
        {
            return new QuantizedTransform(
                new CellCoord(value.CellX, value.CellY, value.CellZ),
                value.LocalX, value.LocalY, value.LocalZ, value.Yaw);
        }

        /// <summary>
        /// Only definition, stacks and expiry are copied; the three reserved bytes stay zero.
        /// </summary>
        private static NativeReplicationStatus ToNative(QuantizedStatusEffect value)
        {
            return new NativeReplicationStatus
            {
                Definition = value.Definition,
                Stacks = value.Stacks,
                ExpiresInTicks = value.ExpiresInTicks
            };
        }

        private static QuantizedStatusEffect FromNative(NativeReplicationStatus value)
        {
            return new QuantizedStatusEffect(value.Definition, value.Stacks, value.ExpiresInTicks);
        }

        private static QuantizedStatusEffect[] ReadStatuses(NativeReplicatedEntity value)
        {
            // The count is range-checked again on the way back because it comes from native
            // memory; values above eight would index past the eight fixed slots.
            var count = checked((int)value.StatusCount);
            if (count < 0 || count > 8)
                throw new InvalidOperationException($"alteren_network returned invalid replication status count {count}.");
            // Zero statuses return the shared empty array instead of allocating.
            if (count == 0) return Array.Empty<QuantizedStatusEffect>();
            // Packing the eight named fields into an array lets the loop index them; a count of 3
            // copies Status0 to Status2 and ignores the rest.
            var raw = new[] {
                value.Status0, value.Status1, value.Status2, value.Status3,
                value.Status4, value.Status5, value.Status6, value.Status7
            };
            var statuses = new QuantizedStatusEffect[count];
            for (var index = 0; index < count; index++)
                statuses[index] = FromNative(raw[index]);
            return statuses;
        }

        /// <summary>
        /// The 1200-byte limit matches the native datagram size confirmed in VerifyNativeContract;
        /// zero-length datagrams are rejected as well.
        /// </summary>
        private static void ValidateDatagram(byte[]? datagram)
        {
            if (datagram is null) throw new ArgumentNullException(nameof(datagram));
            if (datagram.Length == 0 || datagram.Length > 1200)
                throw new WireProtocolException("Datagram length is outside protocol bounds.");
        }

        /// <summary>
        /// Unlike ThrowIfFailed, only StatusOk passes here, so StatusDropped counts as a failure
        /// for static calls.
        /// </summary>
        private static void ThrowStaticIfFailed(int status)
        {
            if (status != StatusOk) throw new InvalidOperationException($"alteren_network status={status}");
        }

        /// <summary>
        /// Each method here that throws for a bad argument checks it before calling this, so a bad
        /// argument on a disposed instance reports the argument error.
        /// </summary>
        private void EnsureAlive()
        {
            if (_handle == 0) throw new ObjectDisposedException(nameof(NativeUdpTransport));
        }

        private void ThrowIfFailed(int status)
        {
            // Ring backpressure is a typed transport outcome, not an exceptional FFI fault.
            if (status == StatusOk || status == StatusDropped) return;
            // The native error text is read from the handle after the failure, so it reflects the
            // most recent failing call on this handle.
            throw new InvalidOperationException($"alteren_network status={status}: {GetLastError()}");
        }

        /// <summary>
        /// Reads the native error message for this handle into a 1024-byte buffer and decodes the
        /// reported length as UTF-8.
        /// </summary>
        private string GetLastError()
        {
            // This runs while building an exception, so it returns text rather than throwing when
            // the handle is already zero.
            if (_handle == 0) return "native handle is unavailable";
            var buffer = new byte[1024];
            var status = alteren_net_last_error(_handle, buffer, (UIntPtr)buffer.Length, out var length);
            // A message longer than 1024 bytes is not retried with a larger buffer; a fixed
            // placeholder is returned instead.
            if (status == StatusBufferTooSmall) return "native error message exceeded the managed buffer";
            if (status != StatusOk) return $"unable to read native error (status={status})";
            // The length comes from native code and is converted with checked before it is used to
            // slice the buffer.
            return Encoding.UTF8.GetString(buffer, 0, checked((int)length.ToUInt64()));
        }

        private static void VerifyNativeContract()
        {
            // The ABI version, protocol version, datagram size and schema fingerprint are all
            // checked before any handle is created, so a mismatched library fails construction
            // without leaking a native handle.
            if (alteren_net_abi_version() != ExpectedAbiVersion)
                throw new InvalidOperationException("Unsupported alteren_network ABI version.");
            // The protocol version must be exactly 19; both older and newer libraries are
            // rejected.
            if (alteren_net_protocol_version() != 19)
                throw new InvalidOperationException("Native/client protocol version mismatch.");
            // The managed side hard-codes 1200 bytes in ValidateDatagram and TryReceive; this
            // check keeps those limits equal to the native datagram budget.
            if (alteren_net_max_datagram_bytes() != 1200u)
                throw new InvalidOperationException("Native/client MTU contract mismatch.");
            var buffer = new byte[64];
            int status;
            UIntPtr length;
            // The fingerprint buffer is 64 bytes; a native status other than success, including a
            // buffer too small, fails construction rather than being retried.
            status = alteren_net_schema_sha256(buffer, (UIntPtr)buffer.Length, out length);
            if (status != StatusOk)
                throw new InvalidOperationException($"Native schema fingerprint unavailable (status={status}).");
            // The schema fingerprint is compared as ASCII text ignoring case, so the native side
            // may report it in upper or lower case hex; only the first length bytes of the 64-byte
            // buffer are compared.
            if (!string.Equals(Encoding.ASCII.GetString(buffer, 0, checked((int)length.ToUInt64())),
                "9c6f4d0863cbceaeff8b2104c2e279ccf492669e45b7faa61285c12805a40451", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Native/client schema fingerprint mismatch.");
        }

        /// <summary>
        /// Every import uses Cdecl and the same library name; the three version queries return
        /// plain values, and every other import returns an int status.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint alteren_net_abi_version();
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern ushort alteren_net_protocol_version();
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint alteren_net_max_datagram_bytes();
        /// <summary>
        /// Writes the schema fingerprint text into buffer and its byte count into length.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_schema_sha256(
            [Out] byte[] buffer, UIntPtr capacity, out UIntPtr length);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_default_config(out NativeConfig config);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_create(out ulong handle);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_create_with_config(ref NativeConfig config, out ulong handle);

        /// <summary>
        /// Dispose ignores the status this returns.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_destroy(ulong handle);

        /// <summary>
        /// The host is a byte array with an explicit length, so no terminator is added.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_connect(ulong handle, byte[] host, UIntPtr hostLength, ushort port);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_set_session_epoch(ulong handle, ulong sessionEpoch);

        /// <summary>
        /// AckSeq is a uint between ulong fields, so sequential layout inserts four padding bytes
        /// after it, and native code has to lay out the same gap.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeTransportState
        {
            public ulong SessionEpoch;
            public uint AckSeq;
            public ulong AckBits;
            public ulong SrttMicros;
            public ulong RtoMicros;
        }

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_get_transport_state(ulong handle, out NativeTransportState state);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_get_client_state(ulong handle, out uint state);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_set_content_revision_gate(
            ulong handle, ulong revision, byte[] checksum, UIntPtr checksumLength);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_set_map_revision_gate(
            ulong handle, ulong worldRevision, byte[] worldChecksum, UIntPtr worldChecksumLength,
            ushort packageVersion, byte[] packageChecksum, UIntPtr packageChecksumLength);

        /// <summary>
        /// This class reads only LastMismatchFlags; the other fields are marshalled but never used.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRevisionGateInfo
        {
            public ulong ContentRevision;
            public ulong WorldRevision;
            public uint MapPackageVersion;
            public uint Reserved0;
            public uint ContentChecksumBytes;
            public uint WorldChecksumBytes;
            public uint MapChecksumBytes;
            public uint LastMismatchFlags;
        }

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_get_revision_gate(ulong handle, out NativeRevisionGateInfo info);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_set_lifecycle_config(
            ulong handle, ref NativeLifecycleConfig config);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_get_lifecycle_state(
            ulong handle, out NativeLifecycleState state);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_send(ulong handle, byte[] data, UIntPtr length);

        /// <summary>
        /// priority is the TransportPriority byte and coalesceKey is passed exactly as given.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_enqueue(ulong handle, byte[] data, UIntPtr length, byte priority, ulong coalesceKey);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_queue_message(
            ulong handle, ref NativeMessageOptions options, byte[] payload, UIntPtr payloadLength);

        /// <summary>
        /// [Out] makes the received bytes flow back into the managed buffer after the call.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_poll(ulong handle, [Out] byte[] buffer, UIntPtr capacity, out UIntPtr length);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_get_stats(ulong handle, out NativeStats stats);

        /// <summary>
        /// Uses the same buffer-and-length pattern as the schema fingerprint call.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_last_error(ulong handle, [Out] byte[] buffer, UIntPtr capacity, out UIntPtr length);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_client_poll_event(
            ulong handle, out NativeClientEvent value);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_client_poll_event_matching(
            ulong handle, ulong eventMask, out NativeClientEvent value);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_replication_clear(ulong handle);

        /// <summary>
        /// operationCount can be smaller than the array, so the reused scratch array can be passed
        /// whole.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_replication_apply_batch(
            ulong handle, ulong tick,
            [In] NativeReplicationOperation[] operations, UIntPtr operationCount);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_replication_get_entity(
            ulong handle, ulong entityId, out NativeReplicatedEntity entity);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_replication_sample_adaptive_render_transform(
            ulong handle, ulong entityId,
            out NativeReplicationRenderTransform transform,
            out NativeReplicationInterpolationState state);

        /// <summary>
        /// capacity is the length of both arrays, which the caller keeps equal.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_replication_sample_adaptive_render_transforms(
            ulong handle,
            [Out] NativeReplicationRenderTransform[] transforms,
            [Out] NativeReplicationInterpolationState[] states,
            UIntPtr capacity, out UIntPtr count);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_replication_sample_render_transform(
            ulong handle, ulong entityId, uint interpolationDelayMillis,
            out NativeReplicationRenderTransform transform);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_replication_entity_count(
            ulong handle, out uint count);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_inventory_clear(ulong handle);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_inventory_apply_page(
            ulong handle, ref NativeInventoryPageHeader page,
            [In] NativeInventoryItem[] items, UIntPtr itemCount);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_inventory_note_changed(
            ulong handle, ulong characterId, ulong revision);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_inventory_get_state(
            ulong handle, out NativeInventoryState state);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_inventory_get_item(
            ulong handle, ushort slot, out NativeInventoryItem item);

        /// <summary>
        /// Takes the slot range and the buffer capacity separately, although GetInventoryItems
        /// passes the same value for both.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_inventory_copy_items(
            ulong handle, ushort offset, ushort slotCount,
            [Out] NativeInventoryItem[] output, UIntPtr capacity, out UIntPtr outCount);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_inventory_note_command(
            ulong handle, ulong requestId, ulong expectedRevision, uint kind,
            ushort fromSlot, ushort toSlot, uint quantity);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_inventory_note_rejected(ulong handle, ulong requestId);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_inventory_get_pending_state(
            ulong handle, out InventoryPendingState state);

        /// <summary>
        /// The kernel and projection calls take no handle, so they work without any instance.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_movement_kernel_step(
            ref NativeMovementKernelInput input, out MovementKernelOutput output);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_movement_project_direction(
            sbyte forward, sbyte strafe, float yawRadians,
            out NativeMovementDirection direction);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_local_movement_set_entity(
            ulong handle, ulong entityId);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_local_movement_rebase(
            ulong handle, ref NativeLocalMovementRebase rebase);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_local_movement_commit(
            ulong handle, ref NativeLocalMovementCommit commit);

        /// <summary>
        /// Booleans cross as bytes, matching the 0 or 1 encoding used by the other movement calls.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_local_movement_prepare_input(
            ulong handle, sbyte forward, sbyte strafe, float yawRadians,
            byte requestedMode, byte jumpRequested,
            out NativePreparedMovementInput prepared);

        /// <summary>
        /// correction is a public struct that native code fills directly.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int alteren_net_local_movement_reconcile(
            ulong handle, ref NativeLocalMovementPresentation presented,
            out LocalMovementCorrection correction);
    }
}
