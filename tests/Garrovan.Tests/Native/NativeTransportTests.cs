using System.Net;
using System.Net.Sockets;
using Alteren.Protocol;

namespace Garrovan.Tests.Native;

/// <summary>
/// AlterenClient over NativeUdpTransport to a bracketed IPv6 endpoint, with a plain UDP socket of
/// the test playing the server.
/// </summary>
public sealed class NativeTransportTests
{
    private static byte[] Datagram(MessageKind kind, ulong requestId, byte[] payload) =>
        DatagramCodec.EncodeWithTransport(kind, new TransportMeta(0, DeliveryClass.ReliableOrdered, TransportChannel.SessionControl, 0, 0, 0, 0, 0), requestId, payload);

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
}
