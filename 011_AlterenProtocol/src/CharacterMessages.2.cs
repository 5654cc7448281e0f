namespace Alteren.Protocol;

/// <summary>
/// Wraps the updated character summary; the payload is exactly the summary's encoding with nothing
/// before or after it.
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
    /// Field order is the wire order and must match Decode exactly, as no field tags are written.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteGuid(ZoneSessionId);
        writer.WriteGuid(OperationId);
        writer.WriteUInt64(CharacterId);
        Appearance.Encode(ref writer);
    }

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

/// <summary>
/// Same wire shape as CharacterRenamed: only the summary, so the message kind in the header is what
/// tells the two apart.
/// </summary>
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
