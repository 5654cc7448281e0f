/*
 * Message bodies for the developer teleport and console-command exchanges. Each class is an
 * immutable set of fields: Encode appends them to a WireWriter, and the static Decode reads them
 * back from a WireReader in the same order. Adding, removing or reordering a field therefore means
 * changing both methods together. Only the console strings carry a size bound.
 */
namespace Alteren.Protocol;

/// <summary>
/// Fixed 38-byte body: a 16-byte Guid, an 8-byte character id, three 4-byte coordinates and a
/// 2-byte yaw.
/// </summary>
public sealed class DeveloperTeleportRequest
{
    public Guid ZoneSessionId { get; }
    public ulong CharacterId { get; }
    public int XMillimeters { get; }
    public int YMillimeters { get; }
    public int ZMillimeters { get; }
    public short YawMilliradians { get; }

    public DeveloperTeleportRequest(
        Guid zoneSessionId,
        ulong characterId,
        int xMillimeters,
        int yMillimeters,
        int zMillimeters,
        short yawMilliradians)
    {
        ZoneSessionId = zoneSessionId;
        CharacterId = characterId;
        XMillimeters = xMillimeters;
        YMillimeters = yMillimeters;
        ZMillimeters = zMillimeters;
        YawMilliradians = yawMilliradians;
    }

    /// <summary>
    /// The field order here defines the wire layout, and Decode below must follow it.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteGuid(ZoneSessionId);
        writer.WriteUInt64(CharacterId);
        writer.WriteInt32(XMillimeters);
        writer.WriteInt32(YMillimeters);
        writer.WriteInt32(ZMillimeters);
        writer.WriteInt16(YawMilliradians);
    }

    internal static DeveloperTeleportRequest Decode(ref WireReader reader)
    {
        var zoneSessionId = reader.ReadGuid("ZoneSessionId");
        var characterId = reader.ReadUInt64("CharacterId");
        var xMillimeters = reader.ReadInt32("XMillimeters");
        var yMillimeters = reader.ReadInt32("YMillimeters");
        var zMillimeters = reader.ReadInt32("ZMillimeters");
        var yawMilliradians = reader.ReadInt16("YawMilliradians");
        return new DeveloperTeleportRequest(
            zoneSessionId,
            characterId,
            xMillimeters,
            yMillimeters,
            zMillimeters,
            yawMilliradians);
    }
}

/// <summary>
/// Fixed 30-byte body that repeats the character and pose without the session id, and adds a 64-bit
/// ZoneTick after the yaw.
/// </summary>
public sealed class DeveloperTeleportAccepted
{
    public ulong CharacterId { get; }
    public int XMillimeters { get; }
    public int YMillimeters { get; }
    public int ZMillimeters { get; }
    public short YawMilliradians { get; }
    public ulong ZoneTick { get; }

    public DeveloperTeleportAccepted(
        ulong characterId,
        int xMillimeters,
        int yMillimeters,
        int zMillimeters,
        short yawMilliradians,
        ulong zoneTick)
    {
        CharacterId = characterId;
        XMillimeters = xMillimeters;
        YMillimeters = yMillimeters;
        ZMillimeters = zMillimeters;
        YawMilliradians = yawMilliradians;
        ZoneTick = zoneTick;
    }

    internal void Encode(ref WireWriter writer)
    {
        writer.WriteUInt64(CharacterId);
        writer.WriteInt32(XMillimeters);
        writer.WriteInt32(YMillimeters);
        writer.WriteInt32(ZMillimeters);
        writer.WriteInt16(YawMilliradians);
        writer.WriteUInt64(ZoneTick);
    }

    internal static DeveloperTeleportAccepted Decode(ref WireReader reader)
    {
        var characterId = reader.ReadUInt64("CharacterId");
        var xMillimeters = reader.ReadInt32("XMillimeters");
        var yMillimeters = reader.ReadInt32("YMillimeters");
        var zMillimeters = reader.ReadInt32("ZMillimeters");
        var yawMilliradians = reader.ReadInt16("YawMilliradians");
        var zoneTick = reader.ReadUInt64("ZoneTick");
        return new DeveloperTeleportAccepted(
            characterId,
            xMillimeters,
            yMillimeters,
            zMillimeters,
            yawMilliradians,
            zoneTick);
    }
}

/// <summary>
/// Variable-size body of 24 fixed bytes plus a 2-byte length and up to 512 UTF-8 bytes of command,
/// at most 538 bytes in all, which fits within the 1150 payload bytes a datagram allows.
/// </summary>
public sealed class DeveloperConsoleCommandRequest
{
    public Guid ZoneSessionId { get; }
    public ulong CharacterId { get; }
    public string Command { get; }

    public DeveloperConsoleCommandRequest(
        Guid zoneSessionId,
        ulong characterId,
        string command)
    {
        ZoneSessionId = zoneSessionId;
        CharacterId = characterId;
        Command = command;
    }

    internal void Encode(ref WireWriter writer)
    {
        writer.WriteGuid(ZoneSessionId);
        writer.WriteUInt64(CharacterId);
        // The 512 limit counts UTF-8 bytes and must equal the limit in Decode, otherwise a command
        // accepted on one side would be rejected on the other.
        writer.WriteString(Command, 512, "Command");
    }

    internal static DeveloperConsoleCommandRequest Decode(ref WireReader reader)
    {
        var zoneSessionId = reader.ReadGuid("ZoneSessionId");
        var characterId = reader.ReadUInt64("CharacterId");
        var command = reader.ReadString(
            512,
            "Command");
        return new DeveloperConsoleCommandRequest(
            zoneSessionId,
            characterId,
            command);
    }
}

/// <summary>
/// The body is a single length-prefixed string of up to 900 UTF-8 bytes, 902 bytes in total.
/// </summary>
public sealed class DeveloperConsoleCommandAccepted
{
    public string Output { get; }

    public DeveloperConsoleCommandAccepted(string output)
    {
        Output = output;
    }

    internal void Encode(ref WireWriter writer)
    {
        writer.WriteString(
            Output,
            900,
            "Output");
    }

    internal static DeveloperConsoleCommandAccepted Decode(ref WireReader reader)
    {
        return new DeveloperConsoleCommandAccepted(
            reader.ReadString(
                900,
                "Output"));
    }
}
