/*
 * Request and reply payloads for login, zone admission, character select and release, and in-zone
 * gathering, dialogue, quest claims and vendor trades. Every type is immutable, writes its fields
 * to a WireWriter in one fixed order and reads them back from a WireReader in that same order.
 * Nested VerifiedAuthPrincipal and ZoneEndpoint values are encoded inline at their position. Each
 * request after ZoneAccepted starts with a ZoneSessionId Guid and a CharacterId.
 * DialogueChoiceAccepted, QuestRewarded and VendorTransactionAccepted carry an
 * InteractionRequestId as their second field. Every string limit passed to a write call is
 * repeated unchanged in the matching read call.
 */
using System;

namespace Alteren.Protocol;

public sealed class AuthLoginRequest
{
    /// <summary>
    /// Neither string is checked here. The only bounds in this type are the limits passed to
    /// WriteString and ReadString.
    /// </summary>
    public AuthLoginRequest(string accountName, string password)
    {
        AccountName = accountName;
        Password = password;
    }
    public string AccountName { get; }
    public string Password { get; }

    internal void Encode(ref WireWriter writer)
    {
        writer.WriteString(
            AccountName,
            128,
            nameof(AccountName));
        writer.WriteString(
            Password,
            256,
            nameof(Password));
    }

    internal static AuthLoginRequest Decode(ref WireReader reader)
    {
        // The account name is read before the password, the order Encode writes them. Swapping
        // these two calls would also give each string the other's limit, 256 for the name and 128
        // for the password.
        var account = reader.ReadString(
            128,
            nameof(AccountName));
        var password = reader.ReadString(
            256,
            nameof(Password));
        return new AuthLoginRequest(account, password);
    }
}

public sealed class AuthGranted
{
    public AuthGranted(
        string admissionTicket,
        VerifiedAuthPrincipal principal,
        ZoneEndpoint zone,
        string refreshToken,
        ulong refreshExpiresAtUnix)
    {
        AdmissionTicket = admissionTicket;
        Principal = principal;
        Zone = zone;
        RefreshToken = refreshToken;
        RefreshExpiresAtUnix = refreshExpiresAtUnix;
    }
    public string AdmissionTicket { get; }
    public VerifiedAuthPrincipal Principal { get; }
    public ZoneEndpoint Zone { get; }
    public string RefreshToken { get; }
    public ulong RefreshExpiresAtUnix { get; }

    /// <summary>
    /// The layout is the ticket, the four principal fields, the host and port, the refresh token,
    /// and then the refresh expiry. The ticket limit of 1024 matches ZoneConnectRequest, so a
    /// ticket that fits here also fits that message's AdmissionTicket limit.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteString(
            AdmissionTicket,
            1024,
            nameof(AdmissionTicket));
        // Principal and Zone are written inline with no null check. If either is null, its Encode
        // call throws NullReferenceException.
        Principal.Encode(ref writer);
        Zone.Encode(ref writer);
        writer.WriteString(
            RefreshToken,
            256,
            nameof(RefreshToken));
        // The expiry follows the variable-length refresh token, so it is the last value Decode
        // reads.
        writer.WriteUInt64(RefreshExpiresAtUnix);
    }

    internal static AuthGranted Decode(ref WireReader reader)
    {
        var ticket = reader.ReadString(
            1024,
            nameof(AdmissionTicket));
        // Nested decoders take the reader by ref. Each one continues from the current position and
        // leaves the reader just past its own fields for the next read here.
        var principal = VerifiedAuthPrincipal.Decode(ref reader);
        var zone = ZoneEndpoint.Decode(ref reader);
        var refreshToken = reader.ReadString(
            256,
            nameof(RefreshToken));
        var refreshExpires =
            reader.ReadUInt64(nameof(RefreshExpiresAtUnix));
        return new AuthGranted(
            ticket,
            principal,
            zone,
            refreshToken,
            refreshExpires);
    }
}

public sealed class ZoneConnectRequest
{
    public ZoneConnectRequest(string admissionTicket, ulong clientNonce)
    {
        AdmissionTicket = admissionTicket;
        ClientNonce = clientNonce;
    }
    public string AdmissionTicket { get; }
    public ulong ClientNonce { get; }

    /// <summary>
    /// ClientNonce is written after the variable-length ticket, so its position depends on how long
    /// the ticket encodes. Decode uses the same 1024 limit.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteString(
            AdmissionTicket,
            1024,
            nameof(AdmissionTicket));
        writer.WriteUInt64(ClientNonce);
    }

    internal static ZoneConnectRequest Decode(ref WireReader reader)
    {
        var ticket = reader.ReadString(
            1024,
            nameof(AdmissionTicket));
        var clientNonce = reader.ReadUInt64(nameof(ClientNonce));
        return new ZoneConnectRequest(ticket, clientNonce);
    }
}

public sealed class ZoneAccepted
{
    public ZoneAccepted(
        Guid zoneSessionId,
        ulong transportEpoch,
        ulong replicationEpoch,
        VerifiedAuthPrincipal principal,
        ulong clientNonce,
        ushort authoritativeTickHz,
        ulong contentRevision,
        string contentChecksum,
        ulong worldRevision,
        string worldChecksum,
        ushort mapPackageVersion,
        string mapPackageUrl,
        string mapPackageChecksum)
    {
        // Stores all thirteen values as given, with no validation. A null Principal surfaces only
        // later, when Encode calls Principal.Encode.
        ZoneSessionId = zoneSessionId;
        TransportEpoch = transportEpoch;
        ReplicationEpoch = replicationEpoch;
        Principal = principal;
        ClientNonce = clientNonce;
        AuthoritativeTickHz = authoritativeTickHz;
        ContentRevision = contentRevision;
        ContentChecksum = contentChecksum;
        WorldRevision = worldRevision;
        WorldChecksum = worldChecksum;
        MapPackageVersion = mapPackageVersion;
        MapPackageUrl = mapPackageUrl;
        MapPackageChecksum = mapPackageChecksum;
    }
    public Guid ZoneSessionId { get; }
    public ulong TransportEpoch { get; }
    public ulong ReplicationEpoch { get; }
    public VerifiedAuthPrincipal Principal { get; }
    public ulong ClientNonce { get; }
    public ushort AuthoritativeTickHz { get; }
    public ulong ContentRevision { get; }
    public string ContentChecksum { get; }
    public ulong WorldRevision { get; }
    public string WorldChecksum { get; }
    public ushort MapPackageVersion { get; }
    public string MapPackageUrl { get; }
    public string MapPackageChecksum { get; }

    /// <summary>
    /// Thirteen values are written in this exact order. Inserting, removing or reordering any write
    /// shifts every later read in Decode.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteGuid(ZoneSessionId);
        writer.WriteUInt64(TransportEpoch);
        writer.WriteUInt64(ReplicationEpoch);
        Principal.Encode(ref writer);
        writer.WriteUInt64(ClientNonce);
        // A ushort caps the tick rate at 65,535.
        writer.WriteUInt16(AuthoritativeTickHz);
        writer.WriteUInt64(ContentRevision);
        writer.WriteString(
            ContentChecksum,
            128,
            nameof(ContentChecksum));
        writer.WriteUInt64(WorldRevision);
        writer.WriteString(
            WorldChecksum,
            128,
            nameof(WorldChecksum));
        writer.WriteUInt16(MapPackageVersion);
        // MapPackageUrl gets the largest limit in this message, 640, against 128 for each
        // checksum. Decode repeats all four string limits in the same order.
        writer.WriteString(
            MapPackageUrl,
            640,
            nameof(MapPackageUrl));
        writer.WriteString(
            MapPackageChecksum,
            128,
            nameof(MapPackageChecksum));
    }

    /// <summary>
    /// Every field is read into a local before the constructor runs. If any read throws, no
    /// ZoneAccepted is built.
    /// </summary>
    internal static ZoneAccepted Decode(ref WireReader reader)
    {
        var zoneSessionId = reader.ReadGuid(nameof(ZoneSessionId));
        var transportEpoch = reader.ReadUInt64(nameof(TransportEpoch));
        var replicationEpoch = reader.ReadUInt64(nameof(ReplicationEpoch));
        // The principal is decoded in place, exactly where Encode called Principal.Encode, so its
        // four fields are consumed before ClientNonce.
        var principal = VerifiedAuthPrincipal.Decode(ref reader);
        var clientNonce = reader.ReadUInt64(nameof(ClientNonce));
        var tickHz = reader.ReadUInt16(nameof(AuthoritativeTickHz));
        var contentRevision = reader.ReadUInt64(nameof(ContentRevision));
        var contentChecksum = reader.ReadString(
            128,
            nameof(ContentChecksum));
        var worldRevision = reader.ReadUInt64(nameof(WorldRevision));
        var worldChecksum = reader.ReadString(
            128,
            nameof(WorldChecksum));
        var mapPackageVersion = reader.ReadUInt16(nameof(MapPackageVersion));
        var mapPackageUrl = reader.ReadString(
            640,
            nameof(MapPackageUrl));
        var mapPackageChecksum = reader.ReadString(
            128,
            nameof(MapPackageChecksum));
        return new ZoneAccepted(
            zoneSessionId,
            transportEpoch,
            replicationEpoch,
            principal,
            clientNonce,
            tickHz,
            contentRevision,
            contentChecksum,
            worldRevision,
            worldChecksum,
            mapPackageVersion,
            mapPackageUrl,
            mapPackageChecksum);
    }
}

public sealed class CharacterSelectRequest
{
    public CharacterSelectRequest(
        Guid zoneSessionId,
        ulong characterId)
    {
        ZoneSessionId = zoneSessionId;
        CharacterId = characterId;
    }
    public Guid ZoneSessionId { get; }
    public ulong CharacterId { get; }

    /// <summary>
    /// ZoneSessionId comes first, then CharacterId. Every later request in this file starts with
    /// this same leading pair.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteGuid(ZoneSessionId);
        writer.WriteUInt64(CharacterId);
    }

    internal static CharacterSelectRequest Decode(ref WireReader reader)
    {
        var zoneSessionId = reader.ReadGuid(nameof(ZoneSessionId));
        var characterId = reader.ReadUInt64(nameof(CharacterId));
        return new CharacterSelectRequest(zoneSessionId, characterId);
    }
}

public sealed class CharacterActivated
{
    public CharacterActivated(
        ulong characterId,
        ulong leaseEpoch,
        ulong worldInstanceId,
        ulong entityId,
        ulong zoneTick,
        int xMillimeters,
        int yMillimeters,
        int zMillimeters,
        short yawMilliradians)
    {
        CharacterId = characterId;
        LeaseEpoch = leaseEpoch;
        WorldInstanceId = worldInstanceId;
        EntityId = entityId;
        ZoneTick = zoneTick;
        XMillimeters = xMillimeters;
        YMillimeters = yMillimeters;
        ZMillimeters = zMillimeters;
        YawMilliradians = yawMilliradians;
    }
    public ulong CharacterId { get; }
    public ulong LeaseEpoch { get; }
    public ulong WorldInstanceId { get; }
    public ulong EntityId { get; }
    public ulong ZoneTick { get; }
    public int XMillimeters { get; }
    public int YMillimeters { get; }
    public int ZMillimeters { get; }
    public short YawMilliradians { get; }

    /// <summary>
    /// Five UInt64 values come first, then three Int32 coordinates, then an Int16 yaw. The
    /// coordinates are signed, so negative positions encode directly.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteUInt64(CharacterId);
        writer.WriteUInt64(LeaseEpoch);
        writer.WriteUInt64(WorldInstanceId);
        writer.WriteUInt64(EntityId);
        writer.WriteUInt64(ZoneTick);
        // A signed Int32 holds −2,147,483,648 to 2,147,483,647 per axis, about ±2,147 km if the
        // unit is the millimetre in the property names.
        writer.WriteInt32(XMillimeters);
        writer.WriteInt32(YMillimeters);
        writer.WriteInt32(ZMillimeters);
        // A short holds −32,768 to 32,767, so a yaw of ±3,142 milliradians (about ±π) fits with
        // room to spare.
        writer.WriteInt16(YawMilliradians);
    }

    /// <summary>
    /// The widths here must match Encode exactly: UInt64 for the five ids and tick, Int32 for x, y
    /// and z, and Int16 for yaw.
    /// </summary>
    internal static CharacterActivated Decode(ref WireReader reader)
    {
        var characterId = reader.ReadUInt64(nameof(CharacterId));
        var leaseEpoch = reader.ReadUInt64(nameof(LeaseEpoch));
        var worldInstanceId = reader.ReadUInt64(nameof(WorldInstanceId));
        var entityId = reader.ReadUInt64(nameof(EntityId));
        var zoneTick = reader.ReadUInt64(nameof(ZoneTick));
        var x = reader.ReadInt32(nameof(XMillimeters));
        var y = reader.ReadInt32(nameof(YMillimeters));
        var z = reader.ReadInt32(nameof(ZMillimeters));
        var yaw = reader.ReadInt16(nameof(YawMilliradians));
        return new CharacterActivated(
            characterId,
            leaseEpoch,
            worldInstanceId,
            entityId,
            zoneTick,
            x,
            y,
            z,
            yaw);
    }
}

public sealed class CharacterReleaseRequest
{
    public CharacterReleaseRequest(
        Guid zoneSessionId,
        ulong characterId)
    {
        ZoneSessionId = zoneSessionId;
        CharacterId = characterId;
    }
    public Guid ZoneSessionId { get; }
    public ulong CharacterId { get; }

    /// <summary>
    /// This layout is identical to CharacterSelectRequest, so only the message kind, not the
    /// payload, distinguishes select from release.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteGuid(ZoneSessionId);
        writer.WriteUInt64(CharacterId);
    }

    internal static CharacterReleaseRequest Decode(ref WireReader reader)
    {
        var zoneSessionId = reader.ReadGuid(nameof(ZoneSessionId));
        var characterId = reader.ReadUInt64(nameof(CharacterId));
        return new CharacterReleaseRequest(zoneSessionId, characterId);
    }
}

public sealed class CharacterReleased
{
    public CharacterReleased(
        ulong characterId,
        ulong releasedLeaseEpoch)
    {
        CharacterId = characterId;
        ReleasedLeaseEpoch = releasedLeaseEpoch;
    }
    public ulong CharacterId { get; }
    public ulong ReleasedLeaseEpoch { get; }

    /// <summary>
    /// Two UInt64 values: the character id, then the released lease epoch. It shares its name with
    /// CharacterActivated.LeaseEpoch, but nothing here compares the two.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteUInt64(CharacterId);
        writer.WriteUInt64(ReleasedLeaseEpoch);
    }

    internal static CharacterReleased Decode(ref WireReader reader)
    {
        var characterId = reader.ReadUInt64(nameof(CharacterId));
        var releasedLeaseEpoch = reader.ReadUInt64(
            nameof(ReleasedLeaseEpoch));
        return new CharacterReleased(characterId, releasedLeaseEpoch);
    }
}

public sealed class GatherRequest
{
    public GatherRequest(
        Guid zoneSessionId,
        ulong characterId,
        ulong interactionRequestId,
        ulong nodeId)
    {
        ZoneSessionId = zoneSessionId;
        CharacterId = characterId;
        InteractionRequestId = interactionRequestId;
        NodeId = nodeId;
    }
    public Guid ZoneSessionId { get; }
    public ulong CharacterId { get; }
    public ulong InteractionRequestId { get; }
    public ulong NodeId { get; }

    /// <summary>
    /// This prefix is shared with DialogueChoiceRequest, QuestClaimRequest and
    /// VendorTransactionRequest: ZoneSessionId, CharacterId, InteractionRequestId, then the fields
    /// specific to each request.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteGuid(ZoneSessionId);
        writer.WriteUInt64(CharacterId);
        writer.WriteUInt64(InteractionRequestId);
        writer.WriteUInt64(NodeId);
    }

    internal static GatherRequest Decode(ref WireReader reader)
    {
        var zoneSessionId = reader.ReadGuid(nameof(ZoneSessionId));
        var characterId = reader.ReadUInt64(nameof(CharacterId));
        var requestId = reader.ReadUInt64(nameof(InteractionRequestId));
        var nodeId = reader.ReadUInt64(nameof(NodeId));
        return new GatherRequest(zoneSessionId, characterId, requestId, nodeId);
    }
}

public sealed class DialogueChoiceRequest
{
    public DialogueChoiceRequest(
        Guid zoneSessionId,
        ulong characterId,
        ulong interactionRequestId,
        ulong dialogueId,
        ulong nodeId,
        ulong choiceId)
    {
        ZoneSessionId = zoneSessionId;
        CharacterId = characterId;
        InteractionRequestId = interactionRequestId;
        DialogueId = dialogueId;
        NodeId = nodeId;
        ChoiceId = choiceId;
    }
    public Guid ZoneSessionId { get; }
    public ulong CharacterId { get; }
    public ulong InteractionRequestId { get; }
    public ulong DialogueId { get; }
    public ulong NodeId { get; }
    public ulong ChoiceId { get; }

    /// <summary>
    /// DialogueId, NodeId and ChoiceId follow the shared prefix. DialogueChoiceAccepted writes the
    /// same three in the same order, after its two leading ids.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteGuid(ZoneSessionId);
        writer.WriteUInt64(CharacterId);
        writer.WriteUInt64(InteractionRequestId);
        writer.WriteUInt64(DialogueId);
        writer.WriteUInt64(NodeId);
        writer.WriteUInt64(ChoiceId);
    }

    internal static DialogueChoiceRequest Decode(ref WireReader reader)
    {
        var zoneSessionId = reader.ReadGuid(nameof(ZoneSessionId));
        var characterId = reader.ReadUInt64(nameof(CharacterId));
        var requestId = reader.ReadUInt64(nameof(InteractionRequestId));
        var dialogueId = reader.ReadUInt64(nameof(DialogueId));
        var nodeId = reader.ReadUInt64(nameof(NodeId));
        var choiceId = reader.ReadUInt64(nameof(ChoiceId));
        return new DialogueChoiceRequest(
            zoneSessionId,
            characterId,
            requestId,
            dialogueId,
            nodeId,
            choiceId);
    }
}

public sealed class DialogueChoiceAccepted
{
    public DialogueChoiceAccepted(
        ulong characterId,
        ulong interactionRequestId,
        ulong dialogueId,
        ulong nodeId,
        ulong choiceId,
        ulong contentRevision)
    {
        CharacterId = characterId;
        InteractionRequestId = interactionRequestId;
        DialogueId = dialogueId;
        NodeId = nodeId;
        ChoiceId = choiceId;
        ContentRevision = contentRevision;
    }
    public ulong CharacterId { get; }
    public ulong InteractionRequestId { get; }
    public ulong DialogueId { get; }
    public ulong NodeId { get; }
    public ulong ChoiceId { get; }
    public ulong ContentRevision { get; }

    /// <summary>
    /// Unlike the request, this reply has no ZoneSessionId. It starts at CharacterId and appends
    /// ContentRevision as its last field.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteUInt64(CharacterId);
        writer.WriteUInt64(InteractionRequestId);
        writer.WriteUInt64(DialogueId);
        writer.WriteUInt64(NodeId);
        writer.WriteUInt64(ChoiceId);
        writer.WriteUInt64(ContentRevision);
    }

    /// <summary>
    /// Six UInt64 reads in Encode's order. This reply holds no Guid, so its first value is the
    /// character id rather than a session id.
    /// </summary>
    internal static DialogueChoiceAccepted Decode(ref WireReader reader)
    {
        var characterId = reader.ReadUInt64(nameof(CharacterId));
        var requestId = reader.ReadUInt64(nameof(InteractionRequestId));
        var dialogueId = reader.ReadUInt64(nameof(DialogueId));
        var nodeId = reader.ReadUInt64(nameof(NodeId));
        var choiceId = reader.ReadUInt64(nameof(ChoiceId));
        var contentRevision = reader.ReadUInt64(nameof(ContentRevision));
        return new DialogueChoiceAccepted(
            characterId,
            requestId,
            dialogueId,
            nodeId,
            choiceId,
            contentRevision);
    }
}

public sealed class QuestClaimRequest
{
    public QuestClaimRequest(
        Guid zoneSessionId,
        ulong characterId,
        ulong interactionRequestId,
        ulong questId)
    {
        ZoneSessionId = zoneSessionId;
        CharacterId = characterId;
        InteractionRequestId = interactionRequestId;
        QuestId = questId;
    }
    public Guid ZoneSessionId { get; }
    public ulong CharacterId { get; }
    public ulong InteractionRequestId { get; }
    public ulong QuestId { get; }

    internal void Encode(ref WireWriter writer)
    {
        // Same prefix as GatherRequest, with QuestId where NodeId sits. The two layouts have the
        // same shape, so only the message kind tells them apart.
        writer.WriteGuid(ZoneSessionId);
        writer.WriteUInt64(CharacterId);
        writer.WriteUInt64(InteractionRequestId);
        writer.WriteUInt64(QuestId);
    }

    internal static QuestClaimRequest Decode(ref WireReader reader)
    {
        var zoneSessionId = reader.ReadGuid(nameof(ZoneSessionId));
        var characterId = reader.ReadUInt64(nameof(CharacterId));
        var requestId = reader.ReadUInt64(nameof(InteractionRequestId));
        var questId = reader.ReadUInt64(nameof(QuestId));
        return new QuestClaimRequest(
            zoneSessionId,
            characterId,
            requestId,
            questId);
    }
}

public sealed class QuestRewarded
{
    public QuestRewarded(
        ulong characterId,
        ulong interactionRequestId,
        ulong questId,
        ulong contentRevision)
    {
        CharacterId = characterId;
        InteractionRequestId = interactionRequestId;
        QuestId = questId;
        ContentRevision = contentRevision;
    }
    public ulong CharacterId { get; }
    public ulong InteractionRequestId { get; }
    public ulong QuestId { get; }
    public ulong ContentRevision { get; }

    /// <summary>
    /// Four UInt64 values: character, request id, quest, and ContentRevision.
    /// DialogueChoiceAccepted and VendorTransactionAccepted also end with ContentRevision.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteUInt64(CharacterId);
        writer.WriteUInt64(InteractionRequestId);
        writer.WriteUInt64(QuestId);
        writer.WriteUInt64(ContentRevision);
    }

    internal static QuestRewarded Decode(ref WireReader reader)
    {
        var characterId = reader.ReadUInt64(nameof(CharacterId));
        var requestId = reader.ReadUInt64(nameof(InteractionRequestId));
        var questId = reader.ReadUInt64(nameof(QuestId));
        var contentRevision = reader.ReadUInt64(nameof(ContentRevision));
        return new QuestRewarded(
            characterId,
            requestId,
            questId,
            contentRevision);
    }
}

public sealed class VendorTransactionRequest
{
    public VendorTransactionRequest(
        Guid zoneSessionId,
        ulong characterId,
        ulong interactionRequestId,
        ulong vendorId,
        ulong itemDefinitionId,
        uint quantity,
        VendorTransactionSide side)
    {
        ZoneSessionId = zoneSessionId;
        CharacterId = characterId;
        InteractionRequestId = interactionRequestId;
        VendorId = vendorId;
        ItemDefinitionId = itemDefinitionId;
        Quantity = quantity;
        Side = side;
    }
    public Guid ZoneSessionId { get; }
    public ulong CharacterId { get; }
    public ulong InteractionRequestId { get; }
    public ulong VendorId { get; }
    public ulong ItemDefinitionId { get; }
    public uint Quantity { get; }
    public VendorTransactionSide Side { get; }

    /// <summary>
    /// Side is the last field here, written as one byte, so every VendorTransactionSide value must
    /// fit in 0 to 255 to round-trip through the cast.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteGuid(ZoneSessionId);
        writer.WriteUInt64(CharacterId);
        writer.WriteUInt64(InteractionRequestId);
        writer.WriteUInt64(VendorId);
        writer.WriteUInt64(ItemDefinitionId);
        // Quantity is a UInt32 here and in the accepted reply, so both cap it at 4,294,967,295.
        // Nothing in this type rejects 0.
        writer.WriteUInt32(Quantity);
        writer.WriteByte((byte)Side);
    }

    internal static VendorTransactionRequest Decode(ref WireReader reader)
    {
        var zoneSessionId = reader.ReadGuid(nameof(ZoneSessionId));
        var characterId = reader.ReadUInt64(nameof(CharacterId));
        var requestId = reader.ReadUInt64(nameof(InteractionRequestId));
        var vendorId = reader.ReadUInt64(nameof(VendorId));
        var itemDefinitionId = reader.ReadUInt64(nameof(ItemDefinitionId));
        var quantity = reader.ReadUInt32(nameof(Quantity));
        // The side byte is read through ProtocolValidation rather than by a direct cast. It is the
        // final read, matching Encode.
        var side = ProtocolValidation.ReadVendorTransactionSide(
            ref reader,
            nameof(Side));
        return new VendorTransactionRequest(
            zoneSessionId,
            characterId,
            requestId,
            vendorId,
            itemDefinitionId,
            quantity,
            side);
    }
}

public sealed class VendorTransactionAccepted
{
    public VendorTransactionAccepted(
        ulong characterId,
        ulong interactionRequestId,
        ulong vendorId,
        ulong itemDefinitionId,
        uint quantity,
        VendorTransactionSide side,
        ulong unitPrice,
        ulong contentRevision)
    {
        CharacterId = characterId;
        InteractionRequestId = interactionRequestId;
        VendorId = vendorId;
        ItemDefinitionId = itemDefinitionId;
        Quantity = quantity;
        Side = side;
        UnitPrice = unitPrice;
        ContentRevision = contentRevision;
    }
    public ulong CharacterId { get; }
    public ulong InteractionRequestId { get; }
    public ulong VendorId { get; }
    public ulong ItemDefinitionId { get; }
    public uint Quantity { get; }
    public VendorTransactionSide Side { get; }
    public ulong UnitPrice { get; }
    public ulong ContentRevision { get; }

    /// <summary>
    /// The accepted reply drops ZoneSessionId and moves Side between Quantity and UnitPrice. Its
    /// layout is therefore not the request's layout with fields appended.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteUInt64(CharacterId);
        writer.WriteUInt64(InteractionRequestId);
        writer.WriteUInt64(VendorId);
        writer.WriteUInt64(ItemDefinitionId);
        writer.WriteUInt32(Quantity);
        writer.WriteByte((byte)Side);
        writer.WriteUInt64(UnitPrice);
        writer.WriteUInt64(ContentRevision);
    }

    internal static VendorTransactionAccepted Decode(ref WireReader reader)
    {
        var characterId = reader.ReadUInt64(nameof(CharacterId));
        var requestId = reader.ReadUInt64(nameof(InteractionRequestId));
        var vendorId = reader.ReadUInt64(nameof(VendorId));
        var itemDefinitionId = reader.ReadUInt64(nameof(ItemDefinitionId));
        var quantity = reader.ReadUInt32(nameof(Quantity));
        // Side is read between Quantity and UnitPrice here, not last as in
        // VendorTransactionRequest.Decode. Copying that request's read order would misplace the
        // price and revision.
        var side = ProtocolValidation.ReadVendorTransactionSide(
            ref reader,
            nameof(Side));
        var unitPrice = reader.ReadUInt64(nameof(UnitPrice));
        var contentRevision = reader.ReadUInt64(nameof(ContentRevision));
        return new VendorTransactionAccepted(
            characterId,
            requestId,
            vendorId,
            itemDefinitionId,
            quantity,
            side,
            unitPrice,
            contentRevision);
    }
}
