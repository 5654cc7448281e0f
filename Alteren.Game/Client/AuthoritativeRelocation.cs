/*
 * Immutable value pairing an entity id and zone tick with a position, yaw and kind; the
 * constructor sets every field once and get-only properties expose them.
 */
using UnityEngine;

namespace Alteren.Game.Client
{
    public readonly struct AuthoritativeRelocation
    {
        public AuthoritativeRelocation(
            ulong entityId,
            ulong zoneTick,
            Vector3 position,
            float yawDegrees,
            AuthoritativeRelocationKind kind)
        {
            EntityId = entityId;
            ZoneTick = zoneTick;
            Position = position;
            YawDegrees = yawDegrees;
            Kind = kind;
        }

        public ulong EntityId { get; }
        public ulong ZoneTick { get; }
        public Vector3 Position { get; }
        /// <summary>
        /// Stored exactly as passed, with no wrapping or clamping to any degree range.
        /// </summary>
        public float YawDegrees { get; }
        public AuthoritativeRelocationKind Kind { get; }
    }
}
