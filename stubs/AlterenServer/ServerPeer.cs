// Stands in for the game's server: the transport side of one client endpoint (header sequence and
// acknowledgement fields, reliable resends, duplicate requests).
using System.Net;
using System.Net.Sockets;
using Alteren.Protocol;

namespace AlterenServer;

/// <summary>
/// Header rules toward the client: PacketSeq counts every datagram sent to this endpoint from 1;
/// AckSeq is the highest PacketSeq received from it and AckBits bit i marks AckSeq − 1 − i as
/// received; ChannelSeq counts per channel; SessionEpoch is the zone's TransportEpoch (0 before
/// ZoneAccepted). Replies to reliable requests go ReliableUnordered and are sent again every
/// 200 ms until the client acknowledges their PacketSeq (at most 10 times). A reliable request
/// seen again (same RequestId) is not run twice. A handshake request (login, register, zone
/// connect) starts the counters afresh, as the client does when it connects.
/// </summary>
public sealed class ServerPeer
{
    private static readonly TimeSpan ResendInterval = TimeSpan.FromMilliseconds(200);
    private const int MaxSends = 10;

    private readonly Socket _socket;
    private readonly uint[] _channelSeq = new uint[4];
    private readonly HashSet<ulong> _reliableSeen = new();
    private readonly List<(uint Seq, byte[] Datagram, DateTime SentAt, int Sends)> _unacked = new();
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

    /// <summary>Takes the transport fields of an inbound header; false for a reliable request already run.</summary>
    public bool Receive(DatagramHeader header, DateTime now)
    {
        LastHeard = now;
        if (header.Kind is MessageKind.AuthLogin or MessageKind.AuthRegister or MessageKind.ZoneConnect) Restart();
        TransportMeta meta = header.Transport;
        NoteReceived(meta.PacketSeq);
        _unacked.RemoveAll(p => p.Seq == meta.AckSeq || (p.Seq < meta.AckSeq && meta.AckSeq - p.Seq <= 64 && (meta.AckBits >> (int)(meta.AckSeq - p.Seq - 1) & 1) != 0));
        if (meta.DeliveryClass is not (DeliveryClass.ReliableOrdered or DeliveryClass.ReliableUnordered)) return true;
        return _reliableSeen.Add(header.RequestId);
    }

    public void Send(MessageKind kind, DeliveryClass delivery, TransportChannel channel, ulong requestId, byte[] payload)
    {
        uint seq = ++_txSeq;
        var meta = new TransportMeta(0, delivery, channel, Player?.Accepted.TransportEpoch ?? 0, seq, ++_channelSeq[(int)channel], _rxHighest, _rxBits);
        byte[] datagram = DatagramCodec.EncodeWithTransport(kind, meta, requestId, payload);
        _socket.SendTo(datagram, EndPoint);
        if (delivery is DeliveryClass.ReliableOrdered or DeliveryClass.ReliableUnordered) _unacked.Add((seq, datagram, DateTime.UtcNow, 1));
    }

    /// <summary>Answers a request on its channel with its RequestId: reliable requests reliably, others with their own class.</summary>
    public void Reply(DatagramHeader request, MessageKind kind, byte[] payload)
    {
        DeliveryClass delivery = request.Transport.DeliveryClass is DeliveryClass.ReliableOrdered or DeliveryClass.ReliableUnordered
            ? DeliveryClass.ReliableUnordered
            : request.Transport.DeliveryClass;
        Send(kind, delivery, request.Transport.Channel, request.RequestId, payload);
    }

    public void Reject(DatagramHeader request, MessageKind kind, RejectCode code) =>
        Reply(request, kind, PayloadCodec.Encode(new Rejected(code)));

    /// <summary>Sends again what the client has not acknowledged.</summary>
    public void ResendDue(DateTime now)
    {
        for (int i = _unacked.Count - 1; i >= 0; i--)
        {
            var pending = _unacked[i];
            if (now - pending.SentAt < ResendInterval) continue;
            if (pending.Sends >= MaxSends) { _unacked.RemoveAt(i); continue; }
            _socket.SendTo(pending.Datagram, EndPoint);
            _unacked[i] = (pending.Seq, pending.Datagram, now, pending.Sends + 1);
        }
    }

    private void NoteReceived(uint seq)
    {
        if (seq == 0) return;
        if (seq > _rxHighest)
        {
            uint gap = seq - _rxHighest;
            _rxBits = _rxHighest == 0 || gap > 64 ? 0 : (gap == 64 ? 0 : _rxBits << (int)gap) | (1UL << (int)(gap - 1));
            _rxHighest = seq;
        }
        else if (seq < _rxHighest && _rxHighest - seq <= 64)
        {
            _rxBits |= 1UL << (int)(_rxHighest - seq - 1);
        }
    }

    private void Restart()
    {
        _txSeq = 0; _rxHighest = 0; _rxBits = 0;
        Array.Clear(_channelSeq);
        _reliableSeen.Clear();
        _unacked.Clear();
    }
}
