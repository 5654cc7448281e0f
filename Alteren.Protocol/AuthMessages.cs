/*
 * Defines two immutable payloads, an authenticated principal and a host/port endpoint. Each has an
 * Encode that appends its fields to a WireWriter and a static Decode that reads them back from a
 * WireReader in the same order. Neither writes a tag or a length of its own, so AuthGranted and
 * ZoneAccepted embed them by position and must decode them exactly where they were encoded.
 */
using System;

namespace Alteren.Protocol;

public sealed class VerifiedAuthPrincipal
{
    public VerifiedAuthPrincipal(
        Guid accountId,
        Guid sessionId,
        ulong authEpoch,
        ulong expiresAtUnix)
    {
        AccountId = accountId;
        SessionId = sessionId;
        AuthEpoch = authEpoch;
        ExpiresAtUnix = expiresAtUnix;
    }
    public Guid AccountId { get; }
    public Guid SessionId { get; }
    public ulong AuthEpoch { get; }
    public ulong ExpiresAtUnix { get; }

    /// <summary>
    /// Field order here is the wire layout. Decode reads AccountId, SessionId, AuthEpoch and
    /// ExpiresAtUnix in this same sequence, so the two methods must change together.
    /// </summary>
    internal void Encode(ref WireWriter writer)
    {
        writer.WriteGuid(AccountId);
        writer.WriteGuid(SessionId);
        writer.WriteUInt64(AuthEpoch);
        writer.WriteUInt64(ExpiresAtUnix);
    }

    internal static VerifiedAuthPrincipal Decode(ref WireReader reader)
    {
        var accountId = reader.ReadGuid(nameof(AccountId));
        var sessionId = reader.ReadGuid(nameof(SessionId));
        var authEpoch = reader.ReadUInt64(nameof(AuthEpoch));
        var expiresAt = reader.ReadUInt64(nameof(ExpiresAtUnix));
        return new VerifiedAuthPrincipal(
            accountId,
            sessionId,
            authEpoch,
            expiresAt);
    }
}

public sealed class ZoneEndpoint
{
    public ZoneEndpoint(string host, ushort port)
    {
        Host = host;
        Port = port;
    }
    public string Host { get; }
    public ushort Port { get; }

    internal void Encode(ref WireWriter writer)
    {
        // Decode passes the same limit of 255, and it must stay equal to this one.
        writer.WriteString(Host, 255, nameof(Host));
        writer.WriteUInt16(Port);
    }

    internal static ZoneEndpoint Decode(ref WireReader reader)
    {
        var host = reader.ReadString(255, nameof(Host));
        var port = reader.ReadUInt16(nameof(Port));
        return new ZoneEndpoint(host, port);
    }
}
