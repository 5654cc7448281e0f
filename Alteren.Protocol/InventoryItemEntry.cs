/*
 * A single inventory entry is encoded as numbers in declaration order, with the binding and kind
 * enums packed into one byte each. Decode reads the same sequence back and routes the two enum
 * bytes through ProtocolValidation readers instead of casting them directly.
 */
namespace Alteren.Protocol;

public sealed class InventoryItemEntry
{
    public InventoryItemEntry(
        ushort slot,
        ulong instanceId,
        ulong definitionId,
        uint quantity,
        uint maxStack,
        uint weightGrams,
        uint durabilityCurrent,
        uint durabilityMaximum,
        InventoryBinding binding,
        InventoryItemKind kind)
    {
        Slot = slot;
        InstanceId = instanceId;
        DefinitionId = definitionId;
        Quantity = quantity;
        MaxStack = maxStack;
        WeightGrams = weightGrams;
        DurabilityCurrent = durabilityCurrent;
        DurabilityMaximum = durabilityMaximum;
        Binding = binding;
        Kind = kind;
    }
    public ushort Slot { get; }
    public ulong InstanceId { get; }
    public ulong DefinitionId { get; }
    public uint Quantity { get; }
    public uint MaxStack { get; }
    public uint WeightGrams { get; }
    public uint DurabilityCurrent { get; }
    public uint DurabilityMaximum { get; }
    public InventoryBinding Binding { get; }
    public InventoryItemKind Kind { get; }

    /// <summary>
    /// This order is the wire layout. It must stay in step with the argument order in Decode, where
    /// Binding is read before Kind.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteUInt16(Slot);
        writer.WriteUInt64(InstanceId);
        writer.WriteUInt64(DefinitionId);
        writer.WriteUInt32(Quantity);
        writer.WriteUInt32(MaxStack);
        writer.WriteUInt32(WeightGrams);
        writer.WriteUInt32(DurabilityCurrent);
        writer.WriteUInt32(DurabilityMaximum);
        // Casting to byte keeps one byte per enum, so every InventoryBinding and InventoryItemKind
        // value must fit in 0 to 255 to survive the round trip.
        writer.WriteByte((byte)Binding);
        writer.WriteByte((byte)Kind);
    }

    internal static InventoryItemEntry Decode(ref WireReader reader)
    {
        // Arguments are evaluated left to right, so this list is the read order. Swapping two
        // same-width arguments, such as Quantity and MaxStack, would still decode without error
        // but would put each value in the other's property.
        return new InventoryItemEntry(
            reader.ReadUInt16(nameof(Slot)),
            reader.ReadUInt64(nameof(InstanceId)),
            reader.ReadUInt64(nameof(DefinitionId)),
            reader.ReadUInt32(nameof(Quantity)),
            reader.ReadUInt32(nameof(MaxStack)),
            reader.ReadUInt32(nameof(WeightGrams)),
            reader.ReadUInt32(nameof(DurabilityCurrent)),
            reader.ReadUInt32(nameof(DurabilityMaximum)),
            ProtocolValidation.ReadInventoryBinding(
                ref reader,
                nameof(Binding)),
            ProtocolValidation.ReadInventoryItemKind(
                ref reader,
                nameof(Kind)));
    }
}
