/*
 * Character payloads for the wire: an appearance record, a summary that nests it, and wrappers
 * that reuse the summary for recovery listings, rename results and appearance-change results, plus
 * the appearance-change request. Each type writes its fields in a fixed order, and its static
 * Decode reads them back in that order. Nested types are encoded inline by calling their own
 * Encode and Decode with the same writer or reader. No type tag or length is written, so the
 * receiver must already know which message it is decoding.
 */
namespace Alteren.Protocol;

public sealed class CharacterAppearance
{
    public CharacterAppearance(
        byte bodyType,
        ushort faceId,
        ushort hairId,
        uint hairColor,
        uint skinTone)
    {
        BodyType = bodyType;
        FaceId = faceId;
        HairId = hairId;
        HairColor = hairColor;
        SkinTone = skinTone;
    }
    public byte BodyType { get; }
    public ushort FaceId { get; }
    public ushort HairId { get; }
    public uint HairColor { get; }
    public uint SkinTone { get; }

    /// <summary>
    /// Layout is one byte, two UInt16 values and two UInt32 values, in that order, and Decode must
    /// read them identically.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteByte(BodyType);
        writer.WriteUInt16(FaceId);
        writer.WriteUInt16(HairId);
        writer.WriteUInt32(HairColor);
        writer.WriteUInt32(SkinTone);
    }

    internal static CharacterAppearance Decode(ref WireReader reader)
    {
        // C# evaluates constructor arguments left to right, so the argument order here is the read
        // order. It must match both the parameter order and the order in which Encode writes.
        return new CharacterAppearance(
            reader.ReadByte(nameof(BodyType)),
            reader.ReadUInt16(nameof(FaceId)),
            reader.ReadUInt16(nameof(HairId)),
            reader.ReadUInt32(nameof(HairColor)),
            reader.ReadUInt32(nameof(SkinTone)));
    }
}

public sealed class CharacterSummary
{
    public CharacterSummary(
        ulong characterId,
        string name,
        uint level,
        ushort raceId,
        ushort classId,
        CharacterAppearance appearance)
    {
        CharacterId = characterId;
        Name = name;
        Level = level;
        RaceId = raceId;
        ClassId = classId;
        Appearance = appearance;
    }
    public ulong CharacterId { get; }
    public string Name { get; }
    public uint Level { get; }
    public ushort RaceId { get; }
    public ushort ClassId { get; }
    public CharacterAppearance Appearance { get; }

    internal void Encode(ref WireWriter writer)
    {
        writer.WriteUInt64(CharacterId);
        // The limit of 48 must equal the one Decode passes. Name is the only variable-length field
        // in the summary, so the position of every value after it depends on how long the name
        // encodes.
        writer.WriteString(
            Name,
            48,
            nameof(Name));
        writer.WriteUInt32(Level);
        writer.WriteUInt16(RaceId);
        writer.WriteUInt16(ClassId);
        // Appearance is written inline after ClassId. The constructor accepts a null Appearance
        // unchecked, and a null one throws NullReferenceException at this call.
        Appearance.Encode(ref writer);
    }

    internal static CharacterSummary Decode(ref WireReader reader)
    {
        return new CharacterSummary(
            reader.ReadUInt64(nameof(CharacterId)),
            reader.ReadString(
                48,
                nameof(Name)),
            reader.ReadUInt32(nameof(Level)),
            reader.ReadUInt16(nameof(RaceId)),
            reader.ReadUInt16(nameof(ClassId)),
            CharacterAppearance.Decode(ref reader));
    }
}

public sealed class CharacterRecoverySummary
{
    public CharacterRecoverySummary(
        CharacterSummary character,
        ulong recoverUntilUnix)
    {
        Character = character;
        RecoverUntilUnix = recoverUntilUnix;
    }
    public CharacterSummary Character { get; }
    public ulong RecoverUntilUnix { get; }

    /// <summary>
    /// The wire layout is a full CharacterSummary followed by RecoverUntilUnix. A reader that
    /// decodes only a CharacterSummary stops just before the trailing value.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        Character.Encode(ref writer);
        writer.WriteUInt64(RecoverUntilUnix);
    }

    internal static CharacterRecoverySummary Decode(
        ref WireReader reader)
    {
        var character = CharacterSummary.Decode(ref reader);
        var recoverUntil = reader.ReadUInt64(nameof(RecoverUntilUnix));
        return new CharacterRecoverySummary(
            character,
            recoverUntil);
    }
}

/// <summary>
/// Its encoding is exactly a CharacterSummary with nothing added, so CharacterRenamed and
/// CharacterAppearanceChanged cannot be told apart from their bytes alone.
/// </summary>
public sealed class CharacterRenamed
{
    public CharacterSummary Character { get; }

    public CharacterRenamed(CharacterSummary character)
    {
        Character = character;
    }

    internal void Encode(ref WireWriter writer)
    {
        Character.Encode(ref writer);
    }

    internal static CharacterRenamed Decode(ref WireReader reader)
    {
        return new CharacterRenamed(CharacterSummary.Decode(ref reader));
    }
}

public sealed class CharacterAppearanceChangeRequest
{
    public Guid ZoneSessionId { get; }
    public Guid OperationId { get; }
    public ulong CharacterId { get; }
    public CharacterAppearance Appearance { get; }

    public CharacterAppearanceChangeRequest(
        Guid zoneSessionId,
        Guid operationId,
        ulong characterId,
        CharacterAppearance appearance)
    {
        ZoneSessionId = zoneSessionId;
        OperationId = operationId;
        CharacterId = characterId;
        Appearance = appearance;
    }

    /// <summary>
    /// The order is ZoneSessionId, OperationId, CharacterId, then the five appearance fields
    /// written inline.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteGuid(ZoneSessionId);
        writer.WriteGuid(OperationId);
        writer.WriteUInt64(CharacterId);
        Appearance.Encode(ref writer);
    }

    /// <summary>
    /// The field labels here are string literals rather than nameof, so renaming a property does
    /// not update them.
    /// </summary>
    internal static CharacterAppearanceChangeRequest Decode(ref WireReader reader)
    {
        var zoneSessionId = reader.ReadGuid("ZoneSessionId");
        var operationId = reader.ReadGuid("OperationId");
        var characterId = reader.ReadUInt64("CharacterId");
        var appearance = CharacterAppearance.Decode(ref reader);
        return new CharacterAppearanceChangeRequest(
            zoneSessionId,
            operationId,
            characterId,
            appearance);
    }
}

public sealed class CharacterAppearanceChanged
{
    public CharacterSummary Character { get; }

    public CharacterAppearanceChanged(CharacterSummary character)
    {
        Character = character;
    }

    internal void Encode(ref WireWriter writer)
    {
        Character.Encode(ref writer);
    }

    internal static CharacterAppearanceChanged Decode(ref WireReader reader)
    {
        return new CharacterAppearanceChanged(CharacterSummary.Decode(ref reader));
    }
}
