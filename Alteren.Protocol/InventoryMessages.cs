/*
 * Message bodies for reading an inventory page, requesting moves and splits, and announcing a
 * change. Each class is immutable, writes its fields to a WireWriter in declaration order and
 * reads them back from a WireReader in that order. InventoryPage is the only variable-length body:
 * it carries a 16-bit item count capped at 24, and each entry encodes and decodes itself in turn.
 * Mode bytes go through ProtocolValidation on decode, while slots, revisions and quantities are
 * carried without range checks.
 */
namespace Alteren.Protocol;

/// <summary>
/// Fixed 26-byte body: a Guid, a character id and a 16-bit offset.
/// </summary>
public sealed class InventoryGetRequest
{
    public Guid ZoneSessionId { get; }
    public ulong CharacterId { get; }
    public ushort Offset { get; }

    public InventoryGetRequest(Guid zoneSessionId, ulong characterId, ushort offset)
    {
        ZoneSessionId = zoneSessionId;
        CharacterId = characterId;
        Offset = offset;
    }

    internal void Encode(ref WireWriter writer)
    {
        writer.WriteGuid(ZoneSessionId);
        writer.WriteUInt64(CharacterId);
        writer.WriteUInt16(Offset);
    }

    internal static InventoryGetRequest Decode(ref WireReader reader)
    {
        var zoneSessionId = reader.ReadGuid("ZoneSessionId");
        var characterId = reader.ReadUInt64("CharacterId");
        var offset = reader.ReadUInt16("Offset");
        return new InventoryGetRequest(zoneSessionId, characterId, offset);
    }
}

/// <summary>
/// Offset and SlotsTotal are written as given; nothing here checks that Offset plus the item count
/// stays within SlotsTotal.
/// </summary>
public sealed class InventoryPage
{
    public ulong CharacterId { get; }
    public ulong Revision { get; }
    public ulong ContentRevision { get; }
    public ushort SlotsTotal { get; }
    public ushort Offset { get; }
    public InventoryItemEntry[] Items { get; }

    public InventoryPage(
        ulong characterId,
        ulong revision,
        ulong contentRevision,
        ushort slotsTotal,
        ushort offset,
        InventoryItemEntry[] items)
    {
        CharacterId = characterId;
        Revision = revision;
        ContentRevision = contentRevision;
        SlotsTotal = slotsTotal;
        Offset = offset;
        Items = items;
    }

    internal void Encode(ref WireWriter writer)
    {
        writer.WriteUInt64(CharacterId);
        writer.WriteUInt64(Revision);
        writer.WriteUInt64(ContentRevision);
        writer.WriteUInt16(SlotsTotal);
        writer.WriteUInt16(Offset);
        // The 24-entry limit is checked after the five fixed fields have already been appended, so
        // a failure leaves those bytes in the writer.
        if (Items.Length > 24)
        {
            throw new WireProtocolException("Items exceeds inventory_page_entries bound.");
        }

        // The count prefix comes before the entries so that Decode knows how many to read; the
        // cast loses nothing because the count is at most 24.
        writer.WriteUInt16((ushort)Items.Length);
        foreach (var item in Items)
        {
            item.Encode(ref writer);
        }
    }

    internal static InventoryPage Decode(ref WireReader reader)
    {
        var characterId = reader.ReadUInt64("CharacterId");
        var revision = reader.ReadUInt64("Revision");
        var contentRevision = reader.ReadUInt64("ContentRevision");
        var slotsTotal = reader.ReadUInt16("SlotsTotal");
        var offset = reader.ReadUInt16("Offset");
        // The count is checked before the array is allocated, so a prefix as large as 65535 fails
        // at once instead of creating an oversized array.
        var count = reader.ReadUInt16("Items.count");
        if (count > 24)
        {
            throw new WireProtocolException("Items exceeds inventory_page_entries bound.");
        }

        var items = new InventoryItemEntry[count];
        // Entries are read back to back from the shared reader, so each one consumes its bytes
        // before the next begins, and the page has no per-entry length prefix.
        for (var i = 0; i < count; i++)
        {
            items[i] = InventoryItemEntry.Decode(ref reader);
        }

        return new InventoryPage(characterId, revision, contentRevision, slotsTotal, offset, items);
    }
}

/// <summary>
/// Fixed 37-byte body: a Guid, a character id, the expected revision, source and target slots, and
/// a one-byte mode.
/// </summary>
public sealed class InventoryMoveRequest
{
    public Guid ZoneSessionId { get; }
    public ulong CharacterId { get; }
    public ulong ExpectedRevision { get; }
    public ushort FromSlot { get; }
    public ushort ToSlot { get; }
    public InventoryMoveMode Mode { get; }

    public InventoryMoveRequest(
        Guid zoneSessionId,
        ulong characterId,
        ulong expectedRevision,
        ushort fromSlot,
        ushort toSlot,
        InventoryMoveMode mode)
    {
        ZoneSessionId = zoneSessionId;
        CharacterId = characterId;
        ExpectedRevision = expectedRevision;
        FromSlot = fromSlot;
        ToSlot = toSlot;
        Mode = mode;
    }

    internal void Encode(ref WireWriter writer)
    {
        writer.WriteGuid(ZoneSessionId);
        writer.WriteUInt64(CharacterId);
        writer.WriteUInt64(ExpectedRevision);
        writer.WriteUInt16(FromSlot);
        writer.WriteUInt16(ToSlot);
        // The mode byte is cast directly on encode; only Decode checks it, accepting 0, 1 or 2.
        writer.WriteByte((byte)Mode);
    }

    internal static InventoryMoveRequest Decode(ref WireReader reader)
    {
        var zoneSessionId = reader.ReadGuid("ZoneSessionId");
        var characterId = reader.ReadUInt64("CharacterId");
        var expectedRevision = reader.ReadUInt64("ExpectedRevision");
        var fromSlot = reader.ReadUInt16("FromSlot");
        var toSlot = reader.ReadUInt16("ToSlot");
        var mode = ProtocolValidation.ReadInventoryMoveMode(ref reader, "Mode");
        return new InventoryMoveRequest(
            zoneSessionId,
            characterId,
            expectedRevision,
            fromSlot,
            toSlot,
            mode);
    }
}

/// <summary>
/// Fixed 40-byte body laid out like InventoryMoveRequest but ending in a 32-bit quantity instead of
/// the mode byte; the quantity, zero included, is not range-checked here.
/// </summary>
public sealed class InventorySplitRequest
{
    public Guid ZoneSessionId { get; }
    public ulong CharacterId { get; }
    public ulong ExpectedRevision { get; }
    public ushort FromSlot { get; }
    public ushort ToSlot { get; }
    public uint Quantity { get; }

    public InventorySplitRequest(
        Guid zoneSessionId,
        ulong characterId,
        ulong expectedRevision,
        ushort fromSlot,
        ushort toSlot,
        uint quantity)
    {
        ZoneSessionId = zoneSessionId;
        CharacterId = characterId;
        ExpectedRevision = expectedRevision;
        FromSlot = fromSlot;
        ToSlot = toSlot;
        Quantity = quantity;
    }

    internal void Encode(ref WireWriter writer)
    {
        writer.WriteGuid(ZoneSessionId);
        writer.WriteUInt64(CharacterId);
        writer.WriteUInt64(ExpectedRevision);
        writer.WriteUInt16(FromSlot);
        writer.WriteUInt16(ToSlot);
        writer.WriteUInt32(Quantity);
    }

    internal static InventorySplitRequest Decode(ref WireReader reader)
    {
        var zoneSessionId = reader.ReadGuid("ZoneSessionId");
        var characterId = reader.ReadUInt64("CharacterId");
        var expectedRevision = reader.ReadUInt64("ExpectedRevision");
        var fromSlot = reader.ReadUInt16("FromSlot");
        var toSlot = reader.ReadUInt16("ToSlot");
        var quantity = reader.ReadUInt32("Quantity");
        return new InventorySplitRequest(
            zoneSessionId,
            characterId,
            expectedRevision,
            fromSlot,
            toSlot,
            quantity);
    }
}

/// <summary>
/// Fixed 24-byte body of three big-endian 64-bit values in the order CharacterId, Revision,
/// NewItemInstanceId.
/// </summary>
public sealed class InventoryChanged
{
    public ulong CharacterId { get; }
    public ulong Revision { get; }
    public ulong NewItemInstanceId { get; }

    public InventoryChanged(ulong characterId, ulong revision, ulong newItemInstanceId)
    {
        CharacterId = characterId;
        Revision = revision;
        NewItemInstanceId = newItemInstanceId;
    }

    internal void Encode(ref WireWriter writer)
    {
        writer.WriteUInt64(CharacterId);
        writer.WriteUInt64(Revision);
        writer.WriteUInt64(NewItemInstanceId);
    }

    internal static InventoryChanged Decode(ref WireReader reader)
    {
        var characterId = reader.ReadUInt64("CharacterId");
        var revision = reader.ReadUInt64("Revision");
        var newItemInstanceId = reader.ReadUInt64("NewItemInstanceId");
        return new InventoryChanged(characterId, revision, newItemInstanceId);
    }
}
