// Stands in for the game's server: one character's inventory, its slots and revision, in memory.
using Alteren.Protocol;

namespace AlterenServer;

/// <summary>
/// Every accepted change raises Revision by one; a command must name the current revision as its
/// expected revision, else it is rejected as stale.
/// </summary>
public sealed class CharacterInventory
{
    public const ushort SlotsTotal = 48;
    public const ushort PageSize = 24;
    private static long _nextInstanceId;

    private readonly InventoryItemEntry[] _slots = new InventoryItemEntry[SlotsTotal];

    public CharacterInventory()
    {
        // Starting kit: two resource stacks and a tool.
        Put(0, 1001, 20, 50, 100, InventoryItemKind.Resource);
        Put(1, 1002, 5, 50, 250, InventoryItemKind.Resource);
        Put(2, 3001, 1, 1, 1200, InventoryItemKind.Tool);
    }

    public ulong Revision { get; private set; } = 1;

    public InventoryPage Page(ulong characterId, ulong contentRevision, ushort offset) =>
        new(characterId, Revision, contentRevision, SlotsTotal, offset,
            _slots.Skip(offset).Take(PageSize).Where(item => item != null).ToArray());

    public RejectCode? Move(ulong expectedRevision, ushort from, ushort to, InventoryMoveMode mode)
    {
        if (Check(expectedRevision, from, to) is RejectCode code) return code;
        InventoryItemEntry source = _slots[from], target = _slots[to];
        switch (mode)
        {
            case InventoryMoveMode.Move when target != null:
                return RejectCode.InventorySlotInvalid;
            case InventoryMoveMode.Move:
            case InventoryMoveMode.Swap:
                _slots[to] = With(source, to, source.Quantity);
                _slots[from] = target == null ? null : With(target, from, target.Quantity);
                break;
            case InventoryMoveMode.Merge:
                if (target == null || target.DefinitionId != source.DefinitionId) return RejectCode.InventorySlotInvalid;
                uint moved = Math.Min(source.Quantity, target.MaxStack - Math.Min(target.MaxStack, target.Quantity));
                if (moved == 0) return RejectCode.InventoryFull;
                _slots[to] = With(target, to, target.Quantity + moved);
                _slots[from] = moved == source.Quantity ? null : With(source, from, source.Quantity - moved);
                break;
        }
        Revision++;
        return null;
    }

    /// <summary>Moves part of a stack into an empty slot as a new item instance.</summary>
    public RejectCode? Split(ulong expectedRevision, ushort from, ushort to, uint quantity, out ulong newInstanceId)
    {
        newInstanceId = 0;
        if (Check(expectedRevision, from, to) is RejectCode code) return code;
        InventoryItemEntry source = _slots[from];
        if (_slots[to] != null) return RejectCode.InventorySlotInvalid;
        if (quantity == 0 || quantity >= source.Quantity) return RejectCode.InsufficientQuantity;
        _slots[from] = With(source, from, source.Quantity - quantity);
        newInstanceId = NextInstanceId();
        _slots[to] = With(source, to, quantity, newInstanceId);
        Revision++;
        return null;
    }

    private RejectCode? Check(ulong expectedRevision, ushort from, ushort to)
    {
        if (expectedRevision != Revision) return RejectCode.InventoryRevisionMismatch;
        if (from >= SlotsTotal || to >= SlotsTotal || from == to || _slots[from] == null) return RejectCode.InventorySlotInvalid;
        return null;
    }

    private void Put(ushort slot, ulong definitionId, uint quantity, uint maxStack, uint weightGrams, InventoryItemKind kind)
    {
        uint durability = kind == InventoryItemKind.Tool ? 100u : 0u;
        _slots[slot] = new InventoryItemEntry(slot, NextInstanceId(), definitionId, quantity, maxStack, weightGrams, durability, durability, InventoryBinding.Unbound, kind);
    }

    private static InventoryItemEntry With(InventoryItemEntry item, ushort slot, uint quantity, ulong instanceId = 0) =>
        new(slot, instanceId == 0 ? item.InstanceId : instanceId, item.DefinitionId, quantity, item.MaxStack, item.WeightGrams,
            item.DurabilityCurrent, item.DurabilityMaximum, item.Binding, item.Kind);

    private static ulong NextInstanceId() => (ulong)Interlocked.Increment(ref _nextInstanceId);
}
