/*
 * Defines what local player input and movement code needs from the network layer. It reads world
 * and entity status and listens for events when replicated entities enter, change or leave. It
 * also hears about authoritative relocations and movement acknowledgements. Its methods send
 * movement input, look up entities and reconcile a locally predicted position against
 * authoritative state.
 */
using System;
using Alteren.Game.Client;
using Alteren.Game.Client.Replication;
using Alteren.Protocol;
using UnityEngine;

namespace Garrovan.Game.Client.Input.Ports
{
    public interface ILocalPlayerNetworkPort
    {
        bool IsInWorld { get; }
        ulong ActiveEntityId { get; }
        int EntityCount { get; }
        string StateName { get; }
        string NetworkStage { get; }

        event Action<ReplicatedEntityState> EntityEntered;
        event Action<ReplicatedEntityState, ChangeMask> EntityChanged;
        event Action<ulong> EntityLeft;
        event Action<AuthoritativeRelocation> AuthoritativeRelocated;
        event Action<MovementAccepted> MovementAccepted;
        event Action<OwnerMovementCommitted> OwnerMovementCommitted;

        /// <summary>
        /// Forward and strafe are signed bytes, so each axis holds a direction and magnitude in the
        /// range -128 to 127; yaw here is in radians.
        /// </summary>
        void Move(sbyte forward, sbyte strafe, float yawRadians, bool run, bool jump);
        bool TryGetLastAuthoritativeRelocation(out AuthoritativeRelocation relocation);
        bool TryGetEntity(ulong entityId, out ReplicatedEntityState state);
        /// <summary>
        /// Yaw is given in degrees here but in radians in Move, so callers must convert between the
        /// two.
        /// </summary>
        bool TryReconcileLocalMovement(Vector3 position, float yawDegrees, float deltaTime, out Vector3 correctedPosition, out float correctedYaw, out uint mode, out float authoritativeVerticalVelocity, out bool authoritativeGrounded, out bool authoritativeJumpLatched);
        void RequestFullReplicationResync();
    }
}
