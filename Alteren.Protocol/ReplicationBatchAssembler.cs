namespace Alteren.Protocol;

/// <summary>All frames of one replication batch joined in frame order.</summary>
public sealed class DecodedReplicationBatch
{
    public DecodedReplicationBatch(ulong tick, DecodedEntityOp[] operations)
    {
        Tick = tick;
        Operations = operations;
    }

    public ulong Tick { get; }
    public DecodedEntityOp[] Operations { get; }
}

/// <summary>
/// Joins the frames of each batch (same BatchId, epoch, tick and frame count; any arrival order)
/// and hands out a batch once every frame is in. Batch ids of one session rise by one per batch.
/// A resend of a frame already held (same fingerprint) is dropped; a different frame under the
/// same index, or one that disagrees with its batch, is a conflict. Conflicts, batches left
/// incomplete past the timeout, pending bytes past the budget and skipped batch ids each arm a
/// resync reason that the client takes once.
/// </summary>
public sealed class ReplicationBatchAssembler
{
    private static readonly TimeSpan PendingTimeout = TimeSpan.FromSeconds(2);
    private const int PendingByteBudget = 64 * 1024;

    private readonly Dictionary<ulong, PendingBatch> _pending = new Dictionary<ulong, PendingBatch>();
    private int _pendingBytes;
    private ReplicationResyncReason? _resyncReason;

    /// <summary>Id and tick of the batch completed last in time.</summary>
    public ulong LastCompletedBatchId { get; private set; }
    public ulong LastCompletedTick { get; private set; }
    /// <summary>Highest completed batch id and that batch's tick.</summary>
    public ulong HighestCompletedBatchId { get; private set; }
    public ulong HighestCompletedBatchTick { get; private set; }
    /// <summary>Bit i set: batch HighestCompletedBatchId - i has completed (bit 0 is the highest).</summary>
    public ulong RecentCompletedBitmap { get; private set; }

    public void Clear()
    {
        _pending.Clear();
        _pendingBytes = 0;
        _resyncReason = null;
        LastCompletedBatchId = 0;
        LastCompletedTick = 0;
        HighestCompletedBatchId = 0;
        HighestCompletedBatchTick = 0;
        RecentCompletedBitmap = 0;
    }

    /// <summary>Drops batches still incomplete after the timeout.</summary>
    public void Sweep(DateTime utcNow)
    {
        List<ulong> expired = null;
        foreach (KeyValuePair<ulong, PendingBatch> entry in _pending)
        {
            if (utcNow - entry.Value.FirstSeenUtc >= PendingTimeout)
                (expired ??= new List<ulong>()).Add(entry.Key);
        }
        if (expired == null) return;
        foreach (ulong batchId in expired) Drop(batchId);
        Arm(ReplicationResyncReason.BatchTimeout);
    }

    public bool TryAdd(
        DecodedReplicationFrame frame,
        int datagramLength,
        ulong fingerprint,
        DateTime utcNow,
        out DecodedReplicationBatch completed)
    {
        if (frame == null) throw new ArgumentNullException(nameof(frame));
        completed = null;
        if (IsCompleted(frame.BatchId)) return false;

        if (!_pending.TryGetValue(frame.BatchId, out PendingBatch batch))
        {
            batch = new PendingBatch(frame, utcNow);
            _pending.Add(frame.BatchId, batch);
        }
        else if (batch.ReplicationEpoch != frame.ReplicationEpoch ||
                 batch.Tick != frame.Tick ||
                 batch.Frames.Length != frame.FrameCount)
        {
            Drop(frame.BatchId);
            Arm(ReplicationResyncReason.BatchConflict);
            return false;
        }

        DecodedReplicationFrame held = batch.Frames[frame.FrameIndex];
        if (held != null)
        {
            if (batch.Fingerprints[frame.FrameIndex] == fingerprint) return false;
            Drop(frame.BatchId);
            Arm(ReplicationResyncReason.BatchConflict);
            return false;
        }

        batch.Frames[frame.FrameIndex] = frame;
        batch.Fingerprints[frame.FrameIndex] = fingerprint;
        batch.Received++;
        batch.Bytes += datagramLength;
        _pendingBytes += datagramLength;

        if (batch.Received == batch.Frames.Length)
        {
            Drop(frame.BatchId);
            completed = Join(batch);
            Complete(frame.BatchId, batch.Tick);
            return true;
        }

        if (_pendingBytes > PendingByteBudget)
        {
            // Keep the newest batch; the older partial ones are lost.
            foreach (ulong batchId in new List<ulong>(_pending.Keys))
            {
                if (batchId != frame.BatchId) Drop(batchId);
            }
            if (_pendingBytes > PendingByteBudget) Drop(frame.BatchId);
            Arm(ReplicationResyncReason.BatchGap);
        }
        return false;
    }

    public bool TryTakeResyncReason(out ReplicationResyncReason reason)
    {
        reason = _resyncReason ?? ReplicationResyncReason.Manual;
        if (_resyncReason == null) return false;
        _resyncReason = null;
        return true;
    }

    private bool IsCompleted(ulong batchId)
    {
        if (HighestCompletedBatchId == 0 || batchId > HighestCompletedBatchId) return false;
        ulong age = HighestCompletedBatchId - batchId;
        // Older than the recent window: long settled, treated as done.
        return age >= 64 || (RecentCompletedBitmap & (1UL << (int)age)) != 0;
    }

    private void Complete(ulong batchId, ulong tick)
    {
        LastCompletedBatchId = batchId;
        LastCompletedTick = tick;
        if (HighestCompletedBatchId == 0)
        {
            RecentCompletedBitmap = 1;
        }
        else if (batchId > HighestCompletedBatchId)
        {
            ulong advance = batchId - HighestCompletedBatchId;
            // A skipped id that is not even pending is a lost batch.
            bool gap = advance > 64;
            for (ulong skipped = HighestCompletedBatchId + 1; !gap && skipped < batchId; skipped++)
                gap = !_pending.ContainsKey(skipped);
            if (gap) Arm(ReplicationResyncReason.BatchGap);
            RecentCompletedBitmap = (advance >= 64 ? 0 : RecentCompletedBitmap << (int)advance) | 1;
        }
        else
        {
            RecentCompletedBitmap |= 1UL << (int)(HighestCompletedBatchId - batchId);
            return;
        }
        HighestCompletedBatchId = batchId;
        HighestCompletedBatchTick = tick;
    }

    private static DecodedReplicationBatch Join(PendingBatch batch)
    {
        var operations = new List<DecodedEntityOp>();
        foreach (DecodedReplicationFrame frame in batch.Frames) operations.AddRange(frame.Operations);
        return new DecodedReplicationBatch(batch.Tick, operations.ToArray());
    }

    private void Drop(ulong batchId)
    {
        if (!_pending.Remove(batchId, out PendingBatch batch)) return;
        _pendingBytes -= batch.Bytes;
    }

    private void Arm(ReplicationResyncReason reason)
    {
        if (_resyncReason == null) _resyncReason = reason;
    }

    private sealed class PendingBatch
    {
        public PendingBatch(DecodedReplicationFrame first, DateTime utcNow)
        {
            ReplicationEpoch = first.ReplicationEpoch;
            Tick = first.Tick;
            Frames = new DecodedReplicationFrame[first.FrameCount];
            Fingerprints = new ulong[first.FrameCount];
            FirstSeenUtc = utcNow;
        }

        public ulong ReplicationEpoch { get; }
        public ulong Tick { get; }
        public DecodedReplicationFrame[] Frames { get; }
        public ulong[] Fingerprints { get; }
        public DateTime FirstSeenUtc { get; }
        public int Received { get; set; }
        public int Bytes { get; set; }
    }
}
