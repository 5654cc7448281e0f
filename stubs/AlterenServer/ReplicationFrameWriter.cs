// Stands in for the game's server: encodes replication batches into LRPL frames, the payload that
// ReplicationCodec decodes on the client.
using System.Buffers.Binary;
using Alteren.Protocol;

namespace AlterenServer;

/// <summary>One replicated entity as the server holds it: world position in mm, yaw in mrad.</summary>
public readonly record struct EntityPose(ulong EntityId, long X, long Y, long Z, short YawMilliradians, AuthoritativeMovementMode Mode);

/// <summary>
/// Units shared with the native registry and the client runtime: a transform is a cell of
/// 65 536 mm (65.536 m) per axis plus a signed 16-bit local offset in mm, so
/// world = cell × 65536 + local; yaw is u16 × 360/65536 degrees. Frames carry cells inline
/// (cell count 0) and are split so each datagram stays within 1200 bytes.
/// </summary>
public static class ReplicationFrameWriter
{
    public const int CellEdgeMillimeters = 65536;
    private const int HeaderBytes = 28;
    private const int MaxPayloadBytes = 1150;
    private const uint AllComponents = 0x7F;
    private const uint DeltaComponents = (uint)(ChangeMask.Transform | ChangeMask.MovementMode);
    private const uint FullHealth = 100;
    private const uint FullStamina = 100;

    /// <summary>Payloads of one batch, in frame order; the header RequestId of each is the batch id.</summary>
    public static List<byte[]> EncodeBatch(ulong replicationEpoch, ulong tick, IReadOnlyList<(ReplicationOpKind Kind, EntityPose Pose)> operations)
    {
        var records = operations.Select(op => EncodeRecord(op.Kind, op.Pose)).ToList();
        var frames = new List<List<byte[]>> { new() };
        int used = HeaderBytes;
        foreach (var record in records)
        {
            if (used + record.Length > MaxPayloadBytes)
            {
                frames.Add(new List<byte[]>());
                used = HeaderBytes;
            }
            frames[^1].Add(record);
            used += record.Length;
        }

        var payloads = new List<byte[]>(frames.Count);
        for (int index = 0; index < frames.Count; index++)
        {
            var body = frames[index];
            var payload = new byte[HeaderBytes + body.Sum(r => r.Length)];
            "LRPL"u8.CopyTo(payload);
            payload[4] = 4;
            BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(5), replicationEpoch);
            BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(13), tick);
            BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(21), (ushort)index);
            BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(23), (ushort)frames.Count);
            BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(25), (ushort)body.Count);
            payload[27] = 0;
            int offset = HeaderBytes;
            foreach (var record in body)
            {
                record.CopyTo(payload, offset);
                offset += record.Length;
            }
            payloads.Add(payload);
        }
        return payloads;
    }

    /// <summary>u8 kind, u64 entity, u32 mask, then the masked components in bit order.</summary>
    private static byte[] EncodeRecord(ReplicationOpKind kind, EntityPose pose)
    {
        uint mask = kind switch
        {
            ReplicationOpKind.Enter => AllComponents,
            ReplicationOpKind.Delta => DeltaComponents,
            _ => 0,
        };
        var bytes = new List<byte>(48) { (byte)kind };
        Put(bytes, pose.EntityId, 8);
        Put(bytes, mask, 4);
        if (mask == 0) return bytes.ToArray();

        foreach (long axis in new[] { pose.X, pose.Y, pose.Z })
            Put(bytes, (ulong)(int)CellOf(axis), 4);
        foreach (long axis in new[] { pose.X, pose.Y, pose.Z })
            Put(bytes, (ulong)(ushort)(short)(axis - CellOf(axis) * CellEdgeMillimeters), 2);
        Put(bytes, YawToWire(pose.YawMilliradians), 2);
        if (kind == ReplicationOpKind.Enter)
        {
            Put(bytes, FullHealth, 4);
            Put(bytes, FullStamina, 4);
            bytes.Add((byte)RelativeLifeStateKind.Alive);
            bytes.Add(0); // no status effects
            bytes.Add((byte)ReplicatedKind.Player);
        }
        bytes.Add((byte)pose.Mode);
        return bytes.ToArray();
    }

    /// <summary>Cell index whose span [-32768, 32767] mm around cell × 65536 holds the coordinate.</summary>
    private static long CellOf(long millimeters) => (long)Math.Floor((millimeters + CellEdgeMillimeters / 2) / (double)CellEdgeMillimeters);

    private static ushort YawToWire(short yawMilliradians)
    {
        long units = (long)Math.Round(yawMilliradians / 1000.0 / (2 * Math.PI) * 65536.0);
        return (ushort)(((units % 65536) + 65536) % 65536);
    }

    private static void Put(List<byte> bytes, ulong value, int size)
    {
        for (int shift = (size - 1) * 8; shift >= 0; shift -= 8)
            bytes.Add((byte)(value >> shift));
    }
}
