// Stands in for the game's server: the transport side of one client endpoint (the header's
// sequence, acknowledgement and session fields).
using System.Net;
using System.Net.Sockets;
using Alteren.Protocol;

namespace AlterenServer;

/// <summary>
/// Header rules toward the client, the same as the native transport keeps: PacketSeq counts every
/// datagram sent to this endpoint from 1; ChannelSeq counts per channel; AckSeq is the highest
/// PacketSeq received from it and AckBits bit i marks AckSeq − 1 − i as received; SessionEpoch is
/// the zone's TransportEpoch (0 before ZoneAccepted). Each message is sent once: loopback does not
/// lose datagrams, and the client drops a PacketSeq it has seen.
/// </summary>
public sealed class ServerPeer
{
    private readonly Socket _socket;
    private readonly uint[] _channelSeq = new uint[4];
    private uint _txSeq;
    private uint _rxHighest;
    private ulong _rxBits;

    public ServerPeer(Socket socket, IPEndPoint endPoint)
    {
        _socket = socket;
        EndPoint = endPoint;
    }

    public IPEndPoint EndPoint { get; }
    public DateTime LastHeard { get; private set; }
    /// <summary>The zone session admitted on this endpoint; null before ZoneAccepted.</summary>
    public ZonePlayer Player { get; set; }

    /// <summary>Takes the transport fields of an inbound header.</summary>
    public void Receive(DatagramHeader header, DateTime now)
    {
        LastHeard = now;
        uint seq = header.Transport.PacketSeq;
        if (seq > _rxHighest)
        {
            uint gap = seq - _rxHighest;
            _rxBits = _rxHighest == 0 || gap > 64 ? 0 : (gap == 64 ? 0 : _rxBits << (int)gap) | (1UL << (int)(gap - 1));
            _rxHighest = seq;
        }
        else if (seq != 0 && seq < _rxHighest && _rxHighest - seq <= 64)
        {
            _rxBits |= 1UL << (int)(_rxHighest - seq - 1);
        }
    }

    public void Send(MessageKind kind, DeliveryClass delivery, TransportChannel channel, ulong requestId, byte[] payload)
    {
        var meta = new TransportMeta(0, delivery, channel, Player?.Accepted.TransportEpoch ?? 0, ++_txSeq, ++_channelSeq[(int)channel], _rxHighest, _rxBits);
        _socket.SendTo(DatagramCodec.EncodeWithTransport(kind, meta, requestId, payload), EndPoint);
    }

    /// <summary>Answers a request on its channel with its RequestId: reliable requests as ReliableUnordered, others in their own class.</summary>
    public void Reply(DatagramHeader request, MessageKind kind, byte[] payload)
    {
        DeliveryClass delivery = request.Transport.DeliveryClass is DeliveryClass.ReliableOrdered or DeliveryClass.ReliableUnordered
            ? DeliveryClass.ReliableUnordered
            : request.Transport.DeliveryClass;
        Send(kind, delivery, request.Transport.Channel, request.RequestId, payload);
    }

    public void Reject(DatagramHeader request, MessageKind kind, RejectCode code) =>
        Reply(request, kind, PayloadCodec.Encode(new Rejected(code)));
}
