using System.Collections.Generic;
using Alteren.Protocol;
using UnityEngine;

namespace Alteren.Game.Client.Replication
{
    /// <summary>
    /// The entities the zone replicates to this client, kept from completed replication batches.
    /// A transform is a cell of 65536 mm plus a local offset in mm; yaw is u16 × 360/65536 degrees.
    /// </summary>
    public sealed class ReplicatedEntityRegistry
    {
        private const long CellEdgeMillimeters = 65536;
        private readonly Dictionary<ulong, ReplicatedEntityState> entities =
            new Dictionary<ulong, ReplicatedEntityState>();

        public int Count => entities.Count;

        public IEnumerable<ReplicatedEntityState> Entities => entities.Values;

        public bool TryGet(ulong entityId, out ReplicatedEntityState state)
        {
            return entities.TryGetValue(entityId, out state);
        }

        /// <summary>
        /// Applies one operation of a batch: the entered or changed state, or null for a leave and
        /// for a delta of an entity that never entered.
        /// </summary>
        internal ReplicatedEntityState Apply(DecodedEntityOp op, ulong tick)
        {
            if (op.OpKind == ReplicationOpKind.Leave)
            {
                entities.Remove(op.EntityId);
                return null;
            }

            if (op.OpKind == ReplicationOpKind.Enter)
            {
                entities[op.EntityId] = new ReplicatedEntityState(op.EntityId);
            }

            if (!entities.TryGetValue(op.EntityId, out ReplicatedEntityState state)) return null;
            state.LastTick = tick;
            if (op.Components.Transform is QuantizedTransform transform)
            {
                state.HasTransform = true;
                state.Position = new Vector3(
                    Metres(transform.Cell.X, transform.LocalX),
                    Metres(transform.Cell.Y, transform.LocalY),
                    Metres(transform.Cell.Z, transform.LocalZ));
                state.YawDegrees = transform.Yaw * 360f / 65536f;
            }
            return state;
        }

        internal void Clear()
        {
            entities.Clear();
        }

        private static float Metres(int cell, short local)
        {
            return (float)((cell * CellEdgeMillimeters + local) / 1000.0);
        }
    }
}
