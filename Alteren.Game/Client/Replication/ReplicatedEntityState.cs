using UnityEngine;

namespace Alteren.Game.Client.Replication
{
    /// <summary>
    /// Latest replicated state of one entity, in engine units: position in metres, yaw in degrees.
    /// </summary>
    public sealed class ReplicatedEntityState
    {
        internal ReplicatedEntityState(ulong entityId)
        {
            EntityId = entityId;
        }

        public ulong EntityId { get; }
        public ulong LastTick { get; internal set; }
        public bool HasTransform { get; internal set; }
        public Vector3 Position { get; internal set; }
        public float YawDegrees { get; internal set; }
    }
}
