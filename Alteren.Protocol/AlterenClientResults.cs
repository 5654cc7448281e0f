namespace Alteren.Protocol;

/// <summary>A decoded server reply together with the request id its header echoed.</summary>
public readonly struct AlterenResponse<T>
{
    public AlterenResponse(ulong requestId, T value)
    {
        RequestId = requestId;
        Value = value;
    }

    public ulong RequestId { get; }
    public T Value { get; }
}

/// <summary>A refused request: Kind is the rejection's message kind, RequestId the refused request.</summary>
public readonly struct AlterenRejection
{
    public AlterenRejection(MessageKind kind, ulong requestId, RejectCode code)
    {
        Kind = kind;
        RequestId = requestId;
        Code = code;
    }

    public MessageKind Kind { get; }
    public ulong RequestId { get; }
    public RejectCode Code { get; }
}

/// <summary>An inbound datagram the client could not accept.</summary>
public sealed class AlterenProtocolFault
{
    public AlterenProtocolFault(Exception error)
    {
        Error = error;
    }

    public Exception Error { get; }
}

/// <summary>The transport's inventory mirror header; default when the transport keeps none.</summary>
public readonly struct NativeInventorySnapshot
{
    public NativeInventorySnapshot(
        ulong characterId,
        ulong revision,
        ulong contentRevision,
        ushort slotsTotal,
        bool valid,
        int cachedItems)
    {
        CharacterId = characterId;
        Revision = revision;
        ContentRevision = contentRevision;
        SlotsTotal = slotsTotal;
        Valid = valid;
        CachedItems = cachedItems;
    }

    public ulong CharacterId { get; }
    public ulong Revision { get; }
    public ulong ContentRevision { get; }
    public ushort SlotsTotal { get; }
    public bool Valid { get; }
    public int CachedItems { get; }
}
