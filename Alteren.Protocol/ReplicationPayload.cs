/*
 * Holds the result types of decoded replication data. A frame carries its batch, epoch and tick,
 * its index within a count of frames, and a list of per-entity operations. Each operation has a
 * kind, an entity id, a change mask and a set of optional component values. The coordinate,
 * transform, life-state and status-effect types are immutable readonly structs.
 */
namespace Alteren.Protocol;

public readonly struct CellCoord
{
    public int X { get; } public int Y { get; } public int Z { get; }
    public CellCoord(int x, int y, int z) { X = x; Y = y; Z = z; }
}

/// <summary>
/// The position is split into a whole cell held as three int values and a local offset held as
/// three short values, plus a ushort yaw. Nothing here converts these to or from other units.
/// </summary>
public readonly struct QuantizedTransform
{
    public CellCoord Cell { get; }
    public short LocalX { get; } public short LocalY { get; } public short LocalZ { get; }
    public ushort Yaw { get; }
    public QuantizedTransform(CellCoord cell, short x, short y, short z, ushort yaw) { Cell = cell; LocalX = x; LocalY = y; LocalZ = z; Yaw = yaw; }
}

public readonly struct RelativeLifeState
{
    public RelativeLifeStateKind Kind { get; }
    public uint RemainingTicks { get; }
    public RelativeLifeState(RelativeLifeStateKind kind, uint ticks) { Kind = kind; RemainingTicks = ticks; }
}

public readonly struct QuantizedStatusEffect
{
    public ulong Definition { get; }
    public byte Stacks { get; }
    public uint ExpiresInTicks { get; }
    public QuantizedStatusEffect(ulong definition, byte stacks, uint expires) { Definition = definition; Stacks = stacks; ExpiresInTicks = expires; }
}

/// <summary>
/// Every property has an internal setter, so only code in this assembly can fill it in and other
/// callers can only read. Each nullable property stays null unless it is set.
/// </summary>
public sealed class DecodedComponents
{
    public QuantizedTransform? Transform { get; internal set; }
    public uint? Health { get; internal set; }
    public bool HasHealth { get; internal set; }
    public uint? Stamina { get; internal set; }
    public bool HasStamina { get; internal set; }
    public RelativeLifeState? LifeState { get; internal set; }
    public QuantizedStatusEffect[] Statuses { get; internal set; }
    public ReplicatedKind? Kind { get; internal set; }
    public AuthoritativeMovementMode? MovementMode { get; internal set; }
}

public sealed class DecodedEntityOp
{
    public ReplicationOpKind OpKind { get; }
    public ulong EntityId { get; }
    public ChangeMask Mask { get; }
    public DecodedComponents Components { get; }
    public DecodedEntityOp(ReplicationOpKind opKind, ulong entityId, ChangeMask mask, DecodedComponents components) { OpKind = opKind; EntityId = entityId; Mask = mask; Components = components; }
}

/// <summary>
/// The constructor stores the operations array reference as given, so later changes the caller
/// makes to that array are seen through Operations.
/// </summary>
public sealed class DecodedReplicationFrame
{
    public ulong BatchId { get; } public ulong ReplicationEpoch { get; } public ulong Tick { get; } public ushort FrameIndex { get; } public ushort FrameCount { get; }
    public DecodedEntityOp[] Operations { get; }
    public DecodedReplicationFrame(ulong batchId, ulong replicationEpoch, ulong tick, ushort frameIndex, ushort frameCount, DecodedEntityOp[] operations) { BatchId = batchId; ReplicationEpoch = replicationEpoch; Tick = tick; FrameIndex = frameIndex; FrameCount = frameCount; Operations = operations; }
}
