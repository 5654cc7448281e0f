/*
 * Fixes the numeric wire values that the protocol exchanges: message kinds, the header's delivery
 * class and channel, client session stages, and the movement, replication, rejection and inventory
 * codes. Every member has an explicit value, so reordering or inserting members cannot change what
 * an enum writes or reads. Message kinds are grouped by area in blocks that start at multiples of
 * twenty. MessageKind fills two header bytes, and the byte-backed enums each fit one byte.
 */
namespace Alteren.Protocol;

/// <summary>
/// Message kinds carried big-endian at header bytes 8-9. This is the one table shared by the
/// client, the native transport and the server: a number, once given, never changes.
/// </summary>
public enum MessageKind : ushort
{
    /// <summary>
    /// In each group a reply usually follows its request by one. For example, AuthLogin is 1 and
    /// AuthGranted is 2, and AuthRegister is 4 and AuthRegistered is 5.
    /// </summary>
    AuthLogin = 1,
    AuthGranted = 2,
    AuthRejected = 3,
    AuthRegister = 4,
    AuthRegistered = 5,

    ZoneConnect = 20,
    ZoneAccepted = 21,
    ZoneRejected = 22,
    ZoneHeartbeat = 23,
    ZoneHeartbeatAck = 24,
    Ping = 25,
    Pong = 26,

    CharacterList = 40,
    CharacterListResult = 41,
    CharacterCreate = 42,
    CharacterCreated = 43,
    CharacterCreateRejected = 44,
    CharacterSelect = 45,
    CharacterActivated = 46,
    CharacterRejected = 47,
    CharacterRelease = 48,
    CharacterReleased = 49,
    CharacterReleaseRejected = 50,
    /// <summary>
    /// In the character block, 51-52, 54-55, 57-58 and 60-61 have no member here. Only the
    /// rejection of delete, restore, rename and appearance change has a value in this table.
    /// </summary>
    CharacterDeleteRejected = 53,
    CharacterRestoreRejected = 56,
    CharacterRenameRejected = 59,
    CharacterAppearanceChangeRejected = 62,

    MovementInput = 80,
    MovementAccepted = 81,
    MovementRejected = 82,
    OwnerMovementCommitted = 83,

    GatherRequest = 100,
    GatherAccepted = 101,
    GatherRejected = 102,

    InventoryGet = 120,
    InventoryPage = 121,
    InventoryMove = 122,
    InventorySplit = 123,
    InventoryChanged = 124,
    InventoryRejected = 125,

    ReplicationFrame = 140,
    ReplicationResyncRequest = 141,
    ReplicationDeliveryFeedback = 142,

    DeveloperTeleport = 160,
    DeveloperTeleportAccepted = 161,
    DeveloperTeleportRejected = 162,
    DeveloperConsoleCommand = 163,
    DeveloperConsoleCommandAccepted = 164,
    DeveloperConsoleCommandRejected = 165,
}

/// <summary>Header byte 10.</summary>
public enum DeliveryClass : byte
{
    /// <summary>
    /// A zero in header byte 10 reads as Unreliable.
    /// </summary>
    Unreliable = 0,
    UnreliableSequenced = 1,
    ReliableUnordered = 2,
    ReliableOrdered = 3,
}

/// <summary>Header byte 11.</summary>
public enum TransportChannel : byte
{
    TransportControl = 0,
    SessionControl = 1,
    GameplayOperations = 2,
    RealtimeInput = 3,
}

/// <summary>Session stages in order; later stages compare greater.</summary>
public enum AlterenClientState : int
{
    /// <summary>
    /// Disposed holds the largest value, so a check such as state &gt;= ZoneConnected is also true
    /// after disposal. A check for being in a live stage needs an upper bound as well.
    /// </summary>
    Disconnected = 0,
    EndpointConnected = 1,
    Authenticating = 2,
    Authenticated = 3,
    ZoneConnecting = 4,
    ZoneConnected = 5,
    CharacterActivating = 6,
    CharacterActive = 7,
    CharacterReleasing = 8,
    Disposed = 9,
}

public enum MovementModeRequest : byte
{
    Walk = 0,
    Run = 1,
    Sprint = 2,
}

public enum AuthoritativeMovementMode : byte
{
    Ground = 0,
    Air = 1,
    SwimmingSurface = 2,
    SwimmingUnderwater = 3,
}

public enum MovementDiscontinuityReason : byte
{
    /// <summary>
    /// None is zero, so a default-initialised reason means there was no discontinuity.
    /// </summary>
    None = 0,
    Teleport = 1,
    Respawn = 2,
    ZoneTransfer = 3,
    Correction = 4,
    Resync = 5,
}

public enum ReplicationResyncReason : byte
{
    Manual = 0,
    BatchGap = 1,
    BatchTimeout = 2,
    BatchConflict = 3,
}

/// <summary>Wire values 1 to 32; there is no zero code.</summary>
public enum RejectCode : byte
{
    /// <summary>
    /// A zero byte matches no named member, so default(RejectCode) is not a valid code.
    /// </summary>
    Unknown = 1,
    InvalidRequest = 2,
    NotAuthenticated = 3,
    InvalidCredentials = 4,
    AccountExists = 5,
    AccountLocked = 6,
    RateLimited = 7,
    ServerBusy = 8,
    VersionMismatch = 9,
    TicketExpired = 10,
    TicketInvalid = 11,
    ZoneUnavailable = 12,
    ZoneFull = 13,
    CharacterNotFound = 14,
    CharacterNameTaken = 15,
    CharacterNameInvalid = 16,
    CharacterLimitReached = 17,
    CharacterNotActive = 18,
    CharacterAlreadyActive = 19,
    CharacterDeleted = 20,
    InvalidRaceOrClass = 21,
    InvalidAppearance = 22,
    MovementInvalid = 23,
    OutOfRange = 24,
    TargetNotFound = 25,
    NotAllowed = 26,
    InventoryRevisionMismatch = 27,
    InventorySlotInvalid = 28,
    InventoryFull = 29,
    InsufficientQuantity = 30,
    Cooldown = 31,
    Internal = 32,
}

public enum VendorTransactionSide : byte
{
    Buy = 0,
    Sell = 1,
}

public enum InventoryMoveMode : byte
{
    Move = 0,
    Swap = 1,
    Merge = 2,
}

public enum InventoryBinding : byte
{
    Unbound = 0,
    Bound = 1,
}

public enum InventoryItemKind : byte
{
    Generic = 0,
    Resource = 1,
    Consumable = 2,
    Tool = 3,
    Weapon = 4,
    Armor = 5,
    Quest = 6,
}

/// <summary>Replicated components present in an operation, in wire decode order.</summary>
[Flags]
public enum ChangeMask : uint
{
    /// <summary>
    /// Components are decoded in ascending bit order. For example, a mask of 0x41 carries Transform
    /// first and then MovementMode, and nothing in between.
    /// </summary>
    None = 0,
    Transform = 0x01,
    Health = 0x02,
    Stamina = 0x04,
    LifeState = 0x08,
    Statuses = 0x10,
    Kind = 0x20,
    MovementMode = 0x40,
}

public enum ReplicationOpKind : byte
{
    /// <summary>
    /// Leave is zero, so a default ReplicationOpKind reads as Leave, not Enter.
    /// </summary>
    Leave = 0,
    Enter = 1,
    Delta = 2,
}

public enum ReplicatedKind : byte
{
    Player = 0,
    Creature = 1,
    WorldObject = 2,
}

public enum RelativeLifeStateKind : byte
{
    Alive = 0,
    Downed = 1,
    Dead = 2,
    Respawning = 3,
}
