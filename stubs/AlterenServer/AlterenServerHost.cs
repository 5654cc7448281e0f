// Stands in for the game's server: one UDP endpoint on 127.0.0.1 for auth and zone traffic (their
// message kinds do not collide), the zone tick, and the HTTP content server beside it.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Alteren.Protocol;

namespace AlterenServer;

/// <summary>
/// Start(port, httpPort, contentDirectory) binds both listeners (port 0 = a free port; see
/// <see cref="Port"/> and <see cref="HttpPort"/>) and runs the endpoint on one thread, so all
/// state is touched by that thread alone; Stop ends it. Everything is held in memory.
/// </summary>
public sealed class AlterenServerHost : IDisposable
{
    private const ushort ProtocolVersion = 19;
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(ZoneWorld.StepMillis);
    private static readonly TimeSpan PeerTimeout = TimeSpan.FromSeconds(30);

    private readonly AccountStore _accounts = new();
    private readonly ZoneWorld _world = new();
    private readonly Dictionary<IPEndPoint, ServerPeer> _peers = new();
    private Socket _socket;
    private StaticFileServer _http;
    private Thread _thread;
    private volatile bool _running;
    /// <summary>What ZoneAccepted names: the published resources manifest's version and the map's world checksum.</summary>
    private string _contentChecksum;
    private string _worldChecksum;

    public int Port { get; private set; }
    public int HttpPort => _http?.Port ?? 0;

    public void Start(int port, int httpPort, string contentDirectory)
    {
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
        Port = ((IPEndPoint)_socket.LocalEndPoint).Port;
        Directory.CreateDirectory(contentDirectory);
        GeoWorld.Publish(contentDirectory);
        _contentChecksum = ContentPublisher.Publish(contentDirectory);
        _worldChecksum = MapPackage.WorldChecksum;
        _http = new StaticFileServer(contentDirectory);
        _http.Start(httpPort);
        _running = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "zone-endpoint" };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        _thread?.Join();
        _socket?.Dispose();
        _http?.Stop();
        _thread = null;
    }

    public void Dispose() => Stop();

    /// <summary>Datagrams and zone ticks on one thread; a fault in one request is reported and the endpoint keeps serving.</summary>
    private void Run()
    {
        var buffer = new byte[2048];
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        DateTime nextTick = DateTime.UtcNow + TickInterval;
        while (_running)
        {
            try
            {
                double wait = Math.Clamp((nextTick - DateTime.UtcNow).TotalMicroseconds, 0, TickInterval.TotalMicroseconds);
                if (_socket.Poll((int)wait, SelectMode.SelectRead))
                {
                    int length = _socket.ReceiveFrom(buffer, ref from);
                    Handle(buffer.AsSpan(0, length), (IPEndPoint)from, DateTime.UtcNow);
                }
                if (DateTime.UtcNow < nextTick) continue;
                nextTick += TickInterval;
                Tick(DateTime.UtcNow);
            }
            catch (SocketException) { }
            catch (Exception error) when (error is not OutOfMemoryException) { Console.Error.WriteLine($"[server] {error}"); }
        }
    }

    private void Tick(DateTime now)
    {
        _world.Step();
        foreach (var peer in _peers.Values.ToList())
        {
            if (now - peer.LastHeard < PeerTimeout) continue;
            if (peer.Player != null) _world.Leave(peer.Player);
            _peers.Remove(peer.EndPoint);
        }
    }

    private void Handle(ReadOnlySpan<byte> datagram, IPEndPoint from, DateTime now)
    {
        DatagramHeader header;
        ReadOnlySpan<byte> payload;
        try { header = DatagramCodec.DecodeHeader(datagram, out payload); }
        catch (WireProtocolException) { return; }
        if (!_peers.TryGetValue(from, out var peer)) _peers[from] = peer = new ServerPeer(_socket, from);
        peer.Receive(header, now);
        try { Dispatch(peer, header, payload, now); }
        catch (WireProtocolException) when (RejectionKind(header.Kind) is MessageKind rejection) { peer.Reject(header, rejection, RejectCode.InvalidRequest); }
    }

    private void Dispatch(ServerPeer peer, DatagramHeader header, ReadOnlySpan<byte> payload, DateTime now)
    {
        switch (header.Kind)
        {
            case MessageKind.AuthRegister:
            {
                var request = PayloadCodec.DecodeAuthRegisterRequest(payload);
                if (_accounts.Register(request.AccountName, request.Password, out var account) is RejectCode code) peer.Reject(header, MessageKind.AuthRejected, code);
                else peer.Reply(header, MessageKind.AuthRegistered, PayloadCodec.Encode(new AuthRegistered(account.Id)));
                break;
            }
            case MessageKind.AuthLogin:
            {
                var request = PayloadCodec.DecodeAuthLoginRequest(payload);
                var account = _accounts.Login(request.AccountName, request.Password);
                if (account == null) { peer.Reject(header, MessageKind.AuthRejected, RejectCode.InvalidCredentials); break; }
                string ticket = _accounts.IssueTicket(account, now, out var principal);
                ulong refreshExpires = (ulong)new DateTimeOffset(now.AddDays(30)).ToUnixTimeSeconds();
                peer.Reply(header, MessageKind.AuthGranted, PayloadCodec.Encode(new AuthGranted(
                    ticket, principal, new ZoneEndpoint("127.0.0.1", (ushort)Port), Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), refreshExpires)));
                break;
            }
            case MessageKind.ZoneConnect:
            {
                // A resent ZoneConnect (same account and nonce) is answered with the same admission.
                var request = PayloadCodec.DecodeZoneConnectRequest(payload);
                if (_accounts.Redeem(request.AdmissionTicket, now, out var account, out var principal) is RejectCode code) { peer.Reject(header, MessageKind.ZoneRejected, code); break; }
                if (peer.Player is not { } player || player.Account != account || player.Accepted.ClientNonce != request.ClientNonce)
                {
                    if (peer.Player != null) _world.Leave(peer.Player);
                    // A new zone session of an account replaces its older one (a client that quit without releasing).
                    foreach (var old in _peers.Values.Where(p => p != peer && p.Player?.Account == account)) { _world.Leave(old.Player); old.Player = null; }
                    player = peer.Player = new ZonePlayer(peer, account, new ZoneAccepted(
                        Guid.NewGuid(), RandomNonZero(), RandomNonZero(), principal, request.ClientNonce, ZoneWorld.TickHz,
                        ZoneWorld.ContentRevision, _contentChecksum, ZoneWorld.WorldRevision, _worldChecksum, 0, string.Empty, string.Empty));
                }
                peer.Reply(header, MessageKind.ZoneAccepted, PayloadCodec.Encode(player.Accepted));
                break;
            }
            case MessageKind.Ping:
                peer.Reply(header, MessageKind.Pong, PayloadCodec.Encode(new Pong(PayloadCodec.DecodePing(payload).Nonce, ProtocolVersion)));
                break;
            case MessageKind.ZoneHeartbeat:
            {
                var request = PayloadCodec.DecodeZoneHeartbeat(payload);
                if (Player(peer, header, request.ZoneSessionId, null) != null)
                    peer.Reply(header, MessageKind.ZoneHeartbeatAck, PayloadCodec.Encode(new ZoneHeartbeatAck(request.ZoneSessionId, (ulong)new DateTimeOffset(now).ToUnixTimeSeconds())));
                break;
            }
            case MessageKind.CharacterList:
            {
                if (Player(peer, header, PayloadCodec.DecodeCharacterListRequest(payload).ZoneSessionId, null) is { } player)
                    peer.Reply(header, MessageKind.CharacterListResult, PayloadCodec.Encode(_accounts.List(player.Account)));
                break;
            }
            case MessageKind.CharacterCreate:
            {
                var request = PayloadCodec.DecodeCharacterCreateRequest(payload);
                if (Player(peer, header, request.ZoneSessionId, null) is not { } player) break;
                if (_accounts.CreateCharacter(player.Account, request, out var character) is RejectCode code) { peer.Reject(header, MessageKind.CharacterCreateRejected, code); break; }
                peer.Reply(header, MessageKind.CharacterCreated, PayloadCodec.Encode(new CharacterCreated(
                    character.ToSummary(), AccountStore.CharacterSlots, (ushort)player.Account.Characters.Count)));
                break;
            }
            case MessageKind.CharacterSelect:
            {
                var request = PayloadCodec.DecodeCharacterSelectRequest(payload);
                if (Player(peer, header, request.ZoneSessionId, null) is { } player) _world.Select(player, header, request.CharacterId);
                break;
            }
            case MessageKind.CharacterRelease:
            {
                var request = PayloadCodec.DecodeCharacterReleaseRequest(payload);
                if (Player(peer, header, request.ZoneSessionId, null) is { } player) _world.Release(player, header, request.CharacterId);
                break;
            }
            case MessageKind.MovementInput:
            {
                var request = PayloadCodec.DecodeMovementInputRequest(payload);
                if (Player(peer, header, request.ZoneSessionId, request.CharacterId) is { } player) _world.Move(player, header, request);
                break;
            }
            case MessageKind.DeveloperTeleport:
            {
                var request = PayloadCodec.DecodeDeveloperTeleportRequest(payload);
                if (Player(peer, header, request.ZoneSessionId, request.CharacterId) is { } player) _world.Teleport(player, header, request);
                break;
            }
            case MessageKind.DeveloperConsoleCommand:
            {
                var request = PayloadCodec.DecodeDeveloperConsoleCommandRequest(payload);
                if (Player(peer, header, request.ZoneSessionId, request.CharacterId) is not { } player) break;
                if (DeveloperConsole.Execute(player, request.Command) is { } output)
                    peer.Reply(header, MessageKind.DeveloperConsoleCommandAccepted, PayloadCodec.Encode(new DeveloperConsoleCommandAccepted(output)));
                else peer.Reject(header, MessageKind.DeveloperConsoleCommandRejected, RejectCode.InvalidRequest);
                break;
            }
            case MessageKind.InventoryGet:
            {
                var request = PayloadCodec.DecodeInventoryGetRequest(payload);
                if (Player(peer, header, request.ZoneSessionId, request.CharacterId) is { } player)
                    peer.Reply(header, MessageKind.InventoryPage, PayloadCodec.Encode(player.Character.Inventory.Page(player.Character.Id, ZoneWorld.ContentRevision, request.Offset)));
                break;
            }
            case MessageKind.InventoryMove:
            {
                var request = PayloadCodec.DecodeInventoryMoveRequest(payload);
                if (Player(peer, header, request.ZoneSessionId, request.CharacterId) is { } player)
                    InventoryChanged(peer, header, player, player.Character.Inventory.Move(request.ExpectedRevision, request.FromSlot, request.ToSlot, request.Mode), 0);
                break;
            }
            case MessageKind.InventorySplit:
            {
                var request = PayloadCodec.DecodeInventorySplitRequest(payload);
                if (Player(peer, header, request.ZoneSessionId, request.CharacterId) is not { } player) break;
                RejectCode? code = player.Character.Inventory.Split(request.ExpectedRevision, request.FromSlot, request.ToSlot, request.Quantity, out ulong newInstanceId);
                InventoryChanged(peer, header, player, code, newInstanceId);
                break;
            }
            case MessageKind.ReplicationResyncRequest:
            {
                var request = PayloadCodec.DecodeReplicationResyncRequest(payload);
                if (Player(peer, header, request.ZoneSessionId, request.CharacterId) is { } player) _world.Resync(player);
                break;
            }
        }
    }

    /// <summary>The new inventory revision after a move or split, or its rejection.</summary>
    private static void InventoryChanged(ServerPeer peer, DatagramHeader header, ZonePlayer player, RejectCode? code, ulong newInstanceId)
    {
        if (code is RejectCode rejected) peer.Reject(header, MessageKind.InventoryRejected, rejected);
        else peer.Reply(header, MessageKind.InventoryChanged, PayloadCodec.Encode(new InventoryChanged(player.Character.Id, player.Character.Inventory.Revision, newInstanceId)));
    }

    /// <summary>
    /// The zone player the request names (its zone session, and its active character when
    /// <paramref name="characterId"/> is given); else the request's rejection, if it has one, and null.
    /// </summary>
    private static ZonePlayer Player(ServerPeer peer, DatagramHeader header, Guid zoneSessionId, ulong? characterId)
    {
        ZonePlayer player = peer.Player;
        RejectCode? code = player == null || player.Accepted.ZoneSessionId != zoneSessionId ? RejectCode.NotAuthenticated
            : characterId != null && player.Character?.Id != characterId ? RejectCode.CharacterNotActive
            : null;
        if (code == null) return player;
        if (RejectionKind(header.Kind) is MessageKind rejection) peer.Reject(header, rejection, code.Value);
        return null;
    }

    private static MessageKind? RejectionKind(MessageKind request) => request switch
    {
        MessageKind.AuthLogin or MessageKind.AuthRegister => MessageKind.AuthRejected,
        MessageKind.ZoneConnect => MessageKind.ZoneRejected,
        MessageKind.CharacterCreate => MessageKind.CharacterCreateRejected,
        MessageKind.CharacterSelect => MessageKind.CharacterRejected,
        MessageKind.CharacterRelease => MessageKind.CharacterReleaseRejected,
        MessageKind.MovementInput => MessageKind.MovementRejected,
        MessageKind.InventoryGet or MessageKind.InventoryMove or MessageKind.InventorySplit => MessageKind.InventoryRejected,
        MessageKind.DeveloperTeleport => MessageKind.DeveloperTeleportRejected,
        MessageKind.DeveloperConsoleCommand => MessageKind.DeveloperConsoleCommandRejected,
        _ => null,
    };

    private static ulong RandomNonZero() => BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8)) | 1UL;
}
