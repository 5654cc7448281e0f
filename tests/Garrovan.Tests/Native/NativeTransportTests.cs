using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Alteren.Protocol;

namespace Garrovan.Tests.Native;

/// <summary>
/// AlterenClient over NativeUdpTransport (the C library under stubs/alteren_network), with a
/// plain UDP socket of the test playing the server.
/// </summary>
public sealed class NativeTransportTests
{
    private static readonly VerifiedAuthPrincipal Principal = new(Guid.NewGuid(), Guid.NewGuid(), 1, 0);

    private static byte[] Datagram(MessageKind kind, ulong requestId, byte[] payload, ulong epoch = 0) =>
        DatagramCodec.EncodeWithTransport(kind, new TransportMeta(0, DeliveryClass.ReliableOrdered, TransportChannel.SessionControl, epoch, 0, 0, 0, 0), requestId, payload);

    private static ZoneAccepted Zone(ulong transportEpoch) =>
        new(Guid.NewGuid(), transportEpoch, 5, Principal, 1, 20, 1, "c", 1, "w", 1, "", "m");

    private static UdpClient Server(IPAddress address) => new(new IPEndPoint(address, 0)) { Client = { ReceiveTimeout = 2000 } };

    private static int Port(UdpClient server) => ((IPEndPoint)server.Client.LocalEndPoint!).Port;

    private static DatagramHeader Receive(UdpClient server, out IPEndPoint from, out byte[] payload)
    {
        from = null!;
        byte[] datagram = server.Receive(ref from);
        DatagramHeader header = DatagramCodec.DecodeHeader(datagram, out ReadOnlySpan<byte> body);
        payload = body.ToArray();
        return header;
    }

    private static void PumpUntil(AlterenClient client, Func<bool> done)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(2);
        while (!done() && DateTime.UtcNow < end)
        {
            client.Pump();
            Thread.Sleep(1);
        }
        Assert.True(done());
    }

    [Fact]
    public void Login_to_a_bracketed_IPv6_endpoint_is_framed_and_its_rejection_rolls_the_stage_back()
    {
        using UdpClient server = Server(IPAddress.IPv6Loopback);
        using var client = new AlterenClient();
        client.Connect($"[::1]:{Port(server)}");
        ulong id = client.Login("ann", "secret");
        Assert.Equal(AlterenClientState.Authenticating, client.State);

        DatagramHeader header = Receive(server, out IPEndPoint from, out byte[] payload);
        Assert.Equal((MessageKind.AuthLogin, id), (header.Kind, header.RequestId));
        Assert.Equal("ann", PayloadCodec.DecodeAuthLoginRequest(payload).AccountName);

        AlterenRejection? rejection = null;
        client.RequestRejected += value => rejection = value;
        server.Send(Datagram(MessageKind.AuthRejected, id, PayloadCodec.Encode(new Rejected(RejectCode.InvalidCredentials))), from);
        PumpUntil(client, () => rejection != null);
        Assert.Equal(AlterenClientState.EndpointConnected, client.State);
    }

    [Fact]
    public void Zone_traffic_carries_the_accepted_epoch_and_datagrams_of_another_session_are_dropped()
    {
        using UdpClient server = Server(IPAddress.Loopback);
        using var client = new AlterenClient();
        client.Connect($"127.0.0.1:{Port(server)}");
        ulong login = client.Login("ann", "secret");
        Receive(server, out IPEndPoint from, out _);
        server.Send(Datagram(MessageKind.AuthGranted, login, PayloadCodec.Encode(new AuthGranted("ticket", Principal, new ZoneEndpoint("127.0.0.1", (ushort)Port(server)), "refresh", 0))), from);
        PumpUntil(client, () => client.State == AlterenClientState.Authenticated);

        ulong join = client.JoinZone(7);
        Assert.Equal(MessageKind.ZoneConnect, Receive(server, out from, out _).Kind);
        server.Send(Datagram(MessageKind.ZoneAccepted, join, PayloadCodec.Encode(Zone(9)), epoch: 9), from);
        PumpUntil(client, () => client.State == AlterenClientState.ZoneConnected);

        client.Heartbeat();
        Assert.Equal(9UL, Receive(server, out from, out _).Transport.SessionEpoch);
        var nonces = new List<ulong>();
        client.PongReceived += pong => nonces.Add(pong.Value.Nonce);
        server.Send(Datagram(MessageKind.Pong, 1, PayloadCodec.Encode(new Pong(1, 19)), epoch: 8), from);
        server.Send(Datagram(MessageKind.Pong, 2, PayloadCodec.Encode(new Pong(2, 19)), epoch: 9), from);
        PumpUntil(client, () => nonces.Count > 0);
        Assert.Equal(new ulong[] { 2 }, nonces);
    }

    [Fact]
    public void Reconcile_snaps_after_a_rebase_and_pulls_the_prediction_toward_a_divergent_commit()
    {
        using UdpClient server = Server(IPAddress.Loopback);
        using var client = new AlterenClient();
        client.Connect($"127.0.0.1:{Port(server)}");
        client.Dispatch(Datagram(MessageKind.ZoneAccepted, 1, PayloadCodec.Encode(Zone(0))));
        client.Dispatch(Datagram(MessageKind.CharacterActivated, 2, PayloadCodec.Encode(new CharacterActivated(3, 1, 1, 7, 10, 0, 0, 0, 0))));
        client.SetLocalMovementEntity(7);
        client.RebaseLocalMovement(7, 10, 0, 0, 0, 0);

        client.Move(127, 0, 0f);
        Assert.Equal(MessageKind.MovementInput, Receive(server, out _, out byte[] payload).Kind);
        MovementInputRequest sent = PayloadCodec.DecodeMovementInputRequest(payload);
        Assert.Equal((1UL, (sbyte)127), (sent.Sequence, sent.Forward));

        // First input: 50 ms forward (+Z at yaw 0) at walking speed 2.7 m/s; the rebase forces a hard snap.
        Assert.True(client.TryReconcileLocalMovement(7, 0, 0, 0, 0, 16, out NativeUdpTransport.LocalMovementCorrection snap));
        Assert.Equal((2u, 0L, 135L), (snap.Mode, snap.WorldXMillimeters, snap.WorldZMillimeters));
        Assert.True(client.TryReconcileLocalMovement(7, 0, 0, 135, 0, 16, out NativeUdpTransport.LocalMovementCorrection none));
        Assert.Equal(0u, none.Mode);

        // The server applied input 1 but ended 1 m further: the prediction follows softly.
        client.Dispatch(Datagram(MessageKind.OwnerMovementCommitted, 3, PayloadCodec.Encode(new OwnerMovementCommitted(
            3, 1, 0, MovementDiscontinuityReason.None, 1, 11, 0, 0, 1135, 0, 0, 2700, AuthoritativeMovementMode.Ground, true, 0, false, 0))));
        Assert.True(client.TryReconcileLocalMovement(7, 0, 0, 135, 0, 50, out NativeUdpTransport.LocalMovementCorrection soft));
        Assert.Equal((1u, 1000u, 500u), (soft.Mode, soft.ErrorMillimeters, soft.BlendPermille));
        Assert.Equal(635L, soft.WorldZMillimeters);
        Assert.False(client.TryReconcileLocalMovement(8, 0, 0, 0, 0, 16, out _));
    }

    [Fact]
    public void Inventory_mirror_takes_a_page_is_invalidated_by_a_newer_change_and_ignores_a_stale_page()
    {
        using var client = new AlterenClient();
        InventoryItemEntry Item(ushort slot, uint quantity) => new(slot, 100UL + slot, 5, quantity, 20, 10, 0, 0, InventoryBinding.Unbound, InventoryItemKind.Resource);
        void Page(ulong revision, params InventoryItemEntry[] items) =>
            client.Dispatch(Datagram(MessageKind.InventoryPage, 1, PayloadCodec.Encode(new InventoryPage(3, revision, 1, 30, 0, items))));

        Page(4, Item(0, 5), Item(2, 1));
        Assert.Equal((3UL, 4UL, true, 2), (client.InventoryState.CharacterId, client.InventoryState.Revision, client.InventoryState.Valid, client.InventoryState.CachedItems));
        Assert.True(client.TryGetInventoryItem(2, out InventoryItemEntry item) && item.Quantity == 1);

        client.Dispatch(Datagram(MessageKind.InventoryChanged, 2, PayloadCodec.Encode(new InventoryChanged(3, 5, 0))));
        Assert.False(client.InventoryState.Valid);

        Page(5, Item(1, 5));
        Page(4, Item(0, 5), Item(2, 1));
        Assert.Equal((5UL, true), (client.InventoryState.Revision, client.InventoryState.Valid));
        Assert.Equal(new ushort[] { 1 }, client.GetInventoryItems(0, 24).Select(entry => entry.Slot));
    }

    [Fact]
    public void Replication_registry_places_entities_from_cell_and_local_millimetres_and_forgets_a_leaver()
    {
        using var client = new AlterenClient();
        client.Dispatch(Datagram(MessageKind.ZoneAccepted, 1, PayloadCodec.Encode(Zone(0))));
        client.ReplicationBatchReceived += client.ApplyNativeReplicationBatch;

        // Enter of entity 42 at cell (1, 0, -1), local (100, 50, -200) mm, yaw a quarter turn.
        var enter = new byte[13 + 12 + 8 + 4 + 4 + 1 + 1 + 1 + 1];
        enter[0] = 1;
        BinaryPrimitives.WriteUInt64BigEndian(enter.AsSpan(1), 42);
        BinaryPrimitives.WriteUInt32BigEndian(enter.AsSpan(9), 0x7F);
        BinaryPrimitives.WriteInt32BigEndian(enter.AsSpan(13), 1);
        BinaryPrimitives.WriteInt32BigEndian(enter.AsSpan(21), -1);
        BinaryPrimitives.WriteInt16BigEndian(enter.AsSpan(25), 100);
        BinaryPrimitives.WriteInt16BigEndian(enter.AsSpan(27), 50);
        BinaryPrimitives.WriteInt16BigEndian(enter.AsSpan(29), -200);
        BinaryPrimitives.WriteUInt16BigEndian(enter.AsSpan(31), 16384);
        BinaryPrimitives.WriteUInt32BigEndian(enter.AsSpan(33), 90);
        BinaryPrimitives.WriteUInt32BigEndian(enter.AsSpan(37), uint.MaxValue);
        client.Dispatch(Frame(1, 10, enter));
        Assert.True(client.TryGetNativeReplicationEntity(42, out NativeUdpTransport.ReplicationEntitySnapshot entity));
        Assert.Equal((65636L, 50L, -65736L, 90000u), (entity.WorldXMillimeters, entity.WorldYMillimeters, entity.WorldZMillimeters, entity.YawMillidegrees));
        Assert.Equal((90u, (uint?)null), (entity.Health, entity.Stamina));

        var leave = new byte[13];
        BinaryPrimitives.WriteUInt64BigEndian(leave.AsSpan(1), 42);
        client.Dispatch(Frame(2, 11, leave));
        Assert.Equal(0, client.NativeReplicationEntityCount);
    }

    private static byte[] Frame(ulong batch, ulong tick, byte[] record)
    {
        var payload = new byte[28 + record.Length];
        "LRPL"u8.CopyTo(payload);
        payload[4] = 4;
        BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(5), 5);
        BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(13), tick);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(23), 1);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(25), 1);
        record.CopyTo(payload, 28);
        return DatagramCodec.EncodeWithTransport(MessageKind.ReplicationFrame, TransportMeta.Bootstrap, batch, payload);
    }
}
