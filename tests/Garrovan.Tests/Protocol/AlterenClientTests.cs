/*
 * Tests AlterenClient and its replication batch assembly over a RecordingTransport that keeps
 * every sent datagram and never receives, so incoming messages are fed by calling Dispatch
 * directly. ActiveClient connects, then dispatches a zone acceptance carrying epoch 5 and a
 * character activation, which leaves the client ready for replication. Frame builds a replication
 * frame datagram with a batch id, tick, frame index and frame count. The tests check that request
 * order is enforced and that batches join in index order. They also check that duplicates and
 * other epochs are dropped, that conflicts, gaps and timeouts send a resync request, and that
 * delivery feedback names the highest completed batch.
 */
using System.Buffers.Binary;
using Alteren.Protocol;

namespace Garrovan.Tests.Protocol;

public class AlterenClientTests
{
    private const ulong ReplicationEpoch = 5;

    /// <summary>Managed transport: keeps what the client sends, delivers nothing.</summary>
    private sealed class RecordingTransport : IAlterenDatagramTransport
    {
        public readonly List<byte[]> Sent = new();
        public void Connect(string endpoint) { }
        public void Send(byte[] datagram) => Sent.Add(datagram);
        public bool TryReceive(byte[] destination, out int length) { length = 0; return false; }
        public void Dispose() { }
    }

    /// <summary>
    /// Each call is made in a state that does not yet allow it; the string only names the case in
    /// the test output.
    /// </summary>
    public static TheoryData<string, Action<AlterenClient>> OutOfOrderCalls => new()
    {
        { "login before connect", c => c.Login("ann", "pw") },
        { "join zone before auth", c => c.JoinZone(1) },
        { "select before zone", c => c.SelectCharacter(7) },
        { "move without a character", c => c.Move(1, 0, 0f) },
    };

    [Theory]
    [MemberData(nameof(OutOfOrderCalls))]
    public void Out_of_order_request_throws_and_sends_nothing(string _, Action<AlterenClient> call)
    {
        var transport = new RecordingTransport();
        using var client = new AlterenClient(transport);

        // The state check comes before anything is sent, so the transport stays empty.
        Assert.Throws<InvalidOperationException>(() => call(client));
        Assert.Empty(transport.Sent);
    }

    [Fact]
    public void Login_after_connect_sends_auth_login()
    {
        var transport = new RecordingTransport();
        using var client = new AlterenClient(transport);
        client.Connect("127.0.0.1:7777");

        // The request id returned by Login must match the one in the sent header, and the client
        // must move to Authenticating.
        ulong id = client.Login("ann", "pw");

        DatagramHeader header = DatagramCodec.DecodeHeader(Assert.Single(transport.Sent), out _);
        Assert.Equal((MessageKind.AuthLogin, id), (header.Kind, header.RequestId));
        Assert.Equal(AlterenClientState.Authenticating, client.State);
    }

    [Fact]
    public void Frames_of_a_batch_join_in_frame_order_whatever_their_arrival()
    {
        var (client, _) = ActiveClient();
        var batches = new List<DecodedReplicationBatch>();
        client.ReplicationBatchReceived += batches.Add;

        // Frames 2 and 0 of three arrive first, and no batch is raised until frame 1 completes it;
        // the operations then come out in index order, 10, 11, 12.
        client.Dispatch(Frame(1, tick: 40, index: 2, count: 3, entity: 12));
        client.Dispatch(Frame(1, tick: 40, index: 0, count: 3, entity: 10));
        Assert.Empty(batches);
        client.Dispatch(Frame(1, tick: 40, index: 1, count: 3, entity: 11));

        DecodedReplicationBatch batch = Assert.Single(batches);
        Assert.Equal(40UL, batch.Tick);
        Assert.Equal(new ulong[] { 10, 11, 12 }, batch.Operations.Select(op => op.EntityId));
    }

    [Fact]
    public void Resent_frame_is_dropped_and_frame_of_another_epoch_ignored()
    {
        var (client, transport) = ActiveClient();
        var batches = new List<DecodedReplicationBatch>();
        client.ReplicationBatchReceived += batches.Add;
        byte[] first = Frame(1, tick: 40, index: 0, count: 2, entity: 10);

        // The repeated first frame is ignored, and frame 1 under epoch 6 is ignored as well, so
        // batch 1 is still incomplete at the Empty check.
        client.Dispatch(first);
        client.Dispatch(first);
        client.Dispatch(Frame(1, tick: 40, index: 1, count: 2, entity: 11, epoch: ReplicationEpoch + 1));
        Assert.Empty(batches);
        client.Dispatch(Frame(1, tick: 40, index: 1, count: 2, entity: 11));
        byte[] single = Frame(2, tick: 41, index: 0, count: 1, entity: 10);
        client.Dispatch(single);
        client.Dispatch(single);

        // Batch 1 completes with the correct frame 1, giving two operations; batch 2 is a single
        // frame and completes at once, and its repeat adds nothing, so the lengths are 2 then 1
        // and no resync is sent.
        Assert.Equal(new[] { 2, 1 }, batches.Select(batch => batch.Operations.Length));
        Assert.Null(SentResync(transport));
    }

    /// <summary>
    /// A different frame under an index already held, or a frame with a different tick, conflicts;
    /// batch 3 arriving right after batch 1 skips batch 2 and counts as a gap.
    /// </summary>
    public static TheoryData<string, byte[][], ReplicationResyncReason> BrokenSequences => new()
    {
        { "other frame under a held index", new[] { Frame(1, 40, 0, 2, 10), Frame(1, 40, 0, 2, 99) }, ReplicationResyncReason.BatchConflict },
        { "frame disagreeing on the tick", new[] { Frame(1, 40, 0, 2, 10), Frame(1, 41, 1, 2, 11) }, ReplicationResyncReason.BatchConflict },
        { "skipped batch id", new[] { Frame(1, 40, 0, 1, 10), Frame(3, 42, 0, 1, 10) }, ReplicationResyncReason.BatchGap },
    };

    [Theory]
    [MemberData(nameof(BrokenSequences))]
    public void Broken_batch_sequence_requests_a_resync(string _, byte[][] frames, ReplicationResyncReason reason)
    {
        var (client, transport) = ActiveClient();

        foreach (byte[] frame in frames) client.Dispatch(frame);

        // SentResync reads only the first resync request sent, so each case reports the reason for
        // the first break.
        Assert.Equal(reason, SentResync(transport)?.Reason);
    }

    [Fact]
    public void Incomplete_batch_times_out_into_one_resync_reason()
    {
        var assembler = new ReplicationBatchAssembler();
        DateTime start = DateTime.UtcNow;
        assembler.TryAdd(ReplicationCodec.Decode(Frame(1, 40, 0, 2, 10)), 80, 1, start, out _);

        // Sweeping one minute after an incomplete batch was added yields a timeout reason, and
        // that reason can be taken only once.
        assembler.Sweep(start.AddMinutes(1));

        Assert.True(assembler.TryTakeResyncReason(out ReplicationResyncReason reason));
        Assert.Equal(ReplicationResyncReason.BatchTimeout, reason);
        Assert.False(assembler.TryTakeResyncReason(out _));
    }

    [Fact]
    public void Delivery_feedback_names_the_highest_batch_with_its_tick()
    {
        var (client, transport) = ActiveClient();
        // Batch 2 completes before batch 1 does. Feedback still names batch 2 at tick 41, with a
        // recent bitmap of 0b11 once both have completed.
        client.Dispatch(Frame(1, 40, 0, 2, 10));
        client.Dispatch(Frame(2, 41, 0, 1, 10));
        client.Dispatch(Frame(1, 40, 1, 2, 11));

        client.SendReplicationDeliveryFeedback();

        // The feedback is the last datagram sent.
        DatagramCodec.DecodeHeader(transport.Sent[^1], out ReadOnlySpan<byte> payload);
        ReplicationDeliveryFeedback feedback = PayloadCodec.DecodeReplicationDeliveryFeedback(payload);
        Assert.Equal((2UL, 41UL, 0b11UL), (feedback.HighestCompletedBatchId, feedback.HighestCompletedTick, feedback.RecentCompletedBitmap));
    }

    private static (AlterenClient, RecordingTransport) ActiveClient()
    {
        var transport = new RecordingTransport();
        var client = new AlterenClient(transport);
        client.Connect("127.0.0.1:7777");
        var principal = new VerifiedAuthPrincipal(Guid.NewGuid(), Guid.NewGuid(), 1, 0);
        // The zone acceptance carries ReplicationEpoch, which is the epoch Frame writes by
        // default; the activation follows it as request 2.
        client.Dispatch(DatagramCodec.Encode(MessageKind.ZoneAccepted, 1, PayloadCodec.Encode(new ZoneAccepted(
            Guid.NewGuid(), 3, ReplicationEpoch, principal, 1, 20, 0, "", 0, "", 0, "", ""))));
        client.Dispatch(DatagramCodec.Encode(MessageKind.CharacterActivated, 2, PayloadCodec.Encode(new CharacterActivated(
            7, 1, 1, 10, 0, 0, 0, 0, 0))));
        return (client, transport);
    }

    private static ReplicationResyncRequest SentResync(RecordingTransport transport)
    {
        // Scans the sent datagrams in order and returns the first resync request, or null if none
        // was sent.
        foreach (byte[] datagram in transport.Sent)
        {
            if (DatagramCodec.DecodeHeader(datagram, out ReadOnlySpan<byte> payload).Kind == MessageKind.ReplicationResyncRequest)
                return PayloadCodec.DecodeReplicationResyncRequest(payload);
        }
        return null;
    }

    /// <summary>A replication frame datagram holding one Leave record for the entity.</summary>
    private static byte[] Frame(ulong batchId, ulong tick, ushort index, ushort count, ulong entity, ulong epoch = ReplicationEpoch)
    {
        // The payload is a 28-byte header plus a 13-byte record. Multi-byte fields are big-endian:
        // epoch at offset 5, tick at 13, frame index at 21, frame count at 23 and the entity id at
        // 29. Bytes 27 and 28 stay zero.
        var payload = new byte[28 + 13];
        "LRPL"u8.CopyTo(payload);
        payload[4] = 4;
        BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(5), epoch);
        BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(13), tick);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(21), index);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(23), count);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(25), 1);
        BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(29), entity);
        // The batch id travels as the datagram's request id.
        return DatagramCodec.Encode(MessageKind.ReplicationFrame, batchId, payload);
    }
}
