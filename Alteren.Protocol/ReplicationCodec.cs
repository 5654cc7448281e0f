/*
 * Decodes a replication-frame datagram into a list of entity operations. DatagramCodec first
 * splits off the outer header, whose kind must be ReplicationFrame; the payload must then start
 * with the bytes L, R, P, L and wire version 4, followed by epoch, tick, frame index and count,
 * record count and an optional table of cell coordinates. Each record holds a kind, an entity id
 * and a change mask that must agree with each other, and each set mask bit pulls in its component
 * fields in the fixed order DecodeComponents reads them. Every malformed value throws
 * WireProtocolException.
 */
using System;

namespace Alteren.Protocol
{
    public static class ReplicationCodec
    {
        /// <summary>
        /// The seven low bits match the seven ChangeMask flags that DecodeComponents tests; an
        /// Enter record must set all of them.
        /// </summary>
        private const uint AllMask = 0x7F;

        public static DecodedReplicationFrame Decode(ReadOnlySpan<byte> datagram)
        {
            DatagramHeader datagramHeader = DatagramCodec.DecodeHeader(datagram, out ReadOnlySpan<byte> payload);
            if (datagramHeader.Kind != MessageKind.ReplicationFrame) throw new WireProtocolException("Datagram is not a replication frame.");
            var reader = new WireReader(payload);
            // The || chain short-circuits, so reading stops at the first magic byte that does not
            // match.
            if (reader.ReadByte("replication.magic") != (byte)'L' || reader.ReadByte("replication.magic") != (byte)'R' ||
                reader.ReadByte("replication.magic") != (byte)'P' || reader.ReadByte("replication.magic") != (byte)'L')
                throw new WireProtocolException("Invalid LRPL magic.");
            byte version = reader.ReadByte("replication.version");
            if (version != 4) throw new WireProtocolException($"Unsupported replication wire version {version}.");
            ulong epoch = reader.ReadUInt64("replication.epoch");
            ulong tick = reader.ReadUInt64("replication.tick");
            ushort frameIndex = reader.ReadUInt16("replication.frame_index");
            ushort frameCount = reader.ReadUInt16("replication.frame_count");
            ushort recordCount = reader.ReadUInt16("replication.record_count");
            byte cellCount = reader.ReadByte("replication.cell_count");
            // For example, frame index 2 with frame count 2 is rejected, because indices run from
            // 0 to count minus 1.
            if (frameCount == 0 || frameIndex >= frameCount) throw new WireProtocolException("Invalid replication frame index/count.");
            // A cell count of zero means there is no table, and each transform then carries its
            // own coordinates inline.
            var cells = new CellCoord[cellCount];
            for (int i = 0; i < cells.Length; i++)
                cells[i] = new CellCoord(reader.ReadInt32("cell.x"), reader.ReadInt32("cell.y"), reader.ReadInt32("cell.z"));
            // Thirteen bytes is the smallest possible record: 1 kind byte, 8 entity bytes and 4
            // mask bytes, as in a Leave. With 40 bytes left, at most 3 records can fit, so a
            // larger count is refused before the array is allocated.
            const int minimumRecordBytes = 13;
            if (recordCount > reader.Remaining / minimumRecordBytes) throw new WireProtocolException("Replication record count exceeds remaining payload.");
            var operations = new DecodedEntityOp[recordCount];
            for (int record = 0; record < operations.Length; record++)
            {
                byte rawKind = reader.ReadByte("record.kind");
                ulong entity = reader.ReadUInt64("record.entity");
                uint rawMask = reader.ReadUInt32("record.mask");
                /// <summary>
                /// Any bit above 0x7F, such as 0x80, is rejected rather than ignored.
                /// </summary>
                if ((rawMask & ~AllMask) != 0) throw new WireProtocolException($"Unknown change-mask bits 0x{rawMask:X8}.");
                var mask = (ChangeMask)rawMask;
                ReplicationOpKind kind;
                /// <summary>
                /// Leave requires mask 0, Enter requires the full mask 0x7F, and Delta accepts any
                /// nonzero mask. Kind 1 with mask 0x03, for example, throws.
                /// </summary>
                if (rawKind == 0 && rawMask == 0) kind = ReplicationOpKind.Leave;
                else if (rawKind == 1 && rawMask == AllMask) kind = ReplicationOpKind.Enter;
                else if (rawKind == 2 && rawMask != 0) kind = ReplicationOpKind.Delta;
                else throw new WireProtocolException("Invalid replication record kind/mask combination.");
                var components = new DecodedComponents();
                /// <summary>
                /// Leave records carry no component bytes, so their components stay empty.
                /// </summary>
                if (kind != ReplicationOpKind.Leave) DecodeComponents(ref reader, cells, entity, mask, components);
                operations[record] = new DecodedEntityOp(kind, entity, mask, components);
            }
            reader.Finish();
            return new DecodedReplicationFrame(datagramHeader.RequestId, epoch, tick, frameIndex, frameCount, operations);
        }

        private static void DecodeComponents(ref WireReader r, CellCoord[] cells, ulong entity, ChangeMask mask, DecodedComponents c)
        {
            if ((mask & ChangeMask.Transform) != 0)
            {
                CellCoord cell;
                // Without a cell table the coordinates take 12 inline bytes; with a table they
                // take a single index byte that must be smaller than the table size.
                if (cells.Length == 0) cell = new CellCoord(r.ReadInt32("transform.cell.x"), r.ReadInt32("transform.cell.y"), r.ReadInt32("transform.cell.z"));
                else
                {
                    byte index = r.ReadByte("transform.cell_index");
                    if (index >= cells.Length) throw new WireProtocolException($"Invalid cell index {index}.");
                    cell = cells[index];
                }
                c.Transform = new QuantizedTransform(cell, r.ReadInt16("transform.x"), r.ReadInt16("transform.y"),
                    r.ReadInt16("transform.z"), r.ReadUInt16("transform.yaw"));
            }
            if ((mask & ChangeMask.Health) != 0)
            {
                c.HasHealth = true;
                uint raw = r.ReadUInt32("health");
                // The value uint.MaxValue encodes an absent value as null, while HasHealth still
                // records that the field was present in this record.
                c.Health = raw == uint.MaxValue ? (uint?)null : raw;
            }
            if ((mask & ChangeMask.Stamina) != 0)
            {
                c.HasStamina = true;
                uint raw = r.ReadUInt32("stamina");
                c.Stamina = raw == uint.MaxValue ? (uint?)null : raw;
            }
            if ((mask & ChangeMask.LifeState) != 0)
            {
                byte raw = r.ReadByte("life_state");
                // Only Downed and Respawning carry a 4-byte tick count; Alive and Dead read no
                // further bytes and store zero.
                if (raw == 0) c.LifeState = new RelativeLifeState(RelativeLifeStateKind.Alive, 0);
                else if (raw == 1) c.LifeState = new RelativeLifeState(RelativeLifeStateKind.Downed, r.ReadUInt32("recover_in_ticks"));
                else if (raw == 2) c.LifeState = new RelativeLifeState(RelativeLifeStateKind.Dead, 0);
                else if (raw == 3) c.LifeState = new RelativeLifeState(RelativeLifeStateKind.Respawning, r.ReadUInt32("complete_in_ticks"));
                else throw new WireProtocolException($"Invalid life state {raw}.");
            }
            if ((mask & ChangeMask.Statuses) != 0)
            {
                byte count = r.ReadByte("status_count");
                // At most 8 statuses are accepted, and each one takes 13 bytes.
                if (count > 8) throw new WireProtocolException($"Status count {count} exceeds bound for entity {entity}.");
                var statuses = new QuantizedStatusEffect[count];
                for (int i = 0; i < count; i++)
                    statuses[i] = new QuantizedStatusEffect(r.ReadUInt64("status.definition"), r.ReadByte("status.stacks"), r.ReadUInt32("status.expires_in_ticks"));
                c.Statuses = statuses;
            }
            if ((mask & ChangeMask.Kind) != 0)
            {
                byte raw = r.ReadByte("kind");
                // Replicated kinds run from 0 to 2 and movement modes from 0 to 3; any value
                // outside those ranges throws before the cast.
                if (raw > 2) throw new WireProtocolException($"Invalid replicated kind {raw}.");
                c.Kind = (ReplicatedKind)raw;
            }
            if ((mask & ChangeMask.MovementMode) != 0)
            {
                byte raw = r.ReadByte("movement_mode");
                if (raw > 3) throw new WireProtocolException($"Invalid movement mode {raw}.");
                c.MovementMode = (AuthoritativeMovementMode)raw;
            }
        }
    }
}
