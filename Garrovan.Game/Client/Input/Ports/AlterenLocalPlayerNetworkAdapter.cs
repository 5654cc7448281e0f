/*
 * Presents an AlterenClientRuntime through the ILocalPlayerNetworkPort interface by passing every
 * property, event and call straight to that runtime. The adapter keeps no state of its own beyond
 * the runtime reference. As a result, every value read reflects the runtime at the moment of the
 * call. Event handlers are subscribed on the runtime itself.
 */
using Garrovan.Game.Client.Player;
using Alteren.Game.Client;
using Alteren.Game.Client.Replication;
using Alteren.Protocol;
using System;
using UnityEngine;

namespace Garrovan.Game.Client.Input.Ports
{
    public sealed class AlterenLocalPlayerNetworkAdapter : ILocalPlayerNetworkPort
    {
        private readonly AlterenClientRuntime runtime;

        public AlterenLocalPlayerNetworkAdapter(AlterenClientRuntime runtime)
        {
            // A null runtime fails here at construction instead of on the first forwarded call.
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        public bool IsInWorld => runtime.IsInWorld;
        public ulong ActiveEntityId => runtime.ActiveEntityId;
        /// <summary>
        /// Reads the size of the runtime's replicated entity collection at each access.
        /// </summary>
        public int EntityCount => runtime.Entities.Count;
        /// <summary>
        /// The runtime state enum is rendered through ToString, so it yields the enum member name.
        /// </summary>
        public string StateName => runtime.State.ToString();
        public string NetworkStage => runtime.NetworkStage;

        public event Action<ReplicatedEntityState> EntityEntered
        {
            // The handler is attached to the runtime's own event, so it is invoked by the runtime
            // directly. Removing the same delegate through the adapter detaches it again.
            add { runtime.EntityEntered += value; }
            remove { runtime.EntityEntered -= value; }
        }

        public event Action<ReplicatedEntityState, ChangeMask> EntityChanged
        {
            add { runtime.EntityChanged += value; }
            remove { runtime.EntityChanged -= value; }
        }

        public event Action<ulong> EntityLeft
        {
            add { runtime.EntityLeft += value; }
            remove { runtime.EntityLeft -= value; }
        }

        public event Action<AuthoritativeRelocation> AuthoritativeRelocated
        {
            add { runtime.AuthoritativeRelocated += value; }
            remove { runtime.AuthoritativeRelocated -= value; }
        }

        public event Action<MovementAccepted> MovementAccepted
        {
            add { runtime.MovementAccepted += value; }
            remove { runtime.MovementAccepted -= value; }
        }

        public event Action<OwnerMovementCommitted> OwnerMovementCommitted
        {
            add { runtime.OwnerMovementCommitted += value; }
            remove { runtime.OwnerMovementCommitted -= value; }
        }

        /// <summary>
        /// Yaw is passed in radians, whereas TryReconcileLocalMovement takes degrees, so callers
        /// must convert to the unit each method expects.
        /// </summary>
        public void Move(sbyte forward, sbyte strafe, float yawRadians, bool run, bool jump)
            => runtime.Move(forward, strafe, yawRadians, run, jump);

        public bool TryGetLastAuthoritativeRelocation(out AuthoritativeRelocation relocation)
            => runtime.TryGetLastAuthoritativeRelocation(out relocation);

        /// <summary>
        /// Looks up the entity id in the runtime's replicated entity collection.
        /// </summary>
        public bool TryGetEntity(ulong entityId, out ReplicatedEntityState state)
            => runtime.Entities.TryGet(entityId, out state);

        /// <summary>
        /// All nine outputs and the success flag come directly from the runtime's reconciliation,
        /// with no adjustment here.
        /// </summary>
        public bool TryReconcileLocalMovement(
            Vector3 position,
            float yawDegrees,
            float deltaTime,
            out Vector3 correctedPosition,
            out float correctedYaw,
            out uint mode,
            out float authoritativeVerticalVelocity,
            out bool authoritativeGrounded,
            out bool authoritativeJumpLatched)
            => runtime.TryReconcileLocalMovement(
                position,
                yawDegrees,
                deltaTime,
                out correctedPosition,
                out correctedYaw,
                out mode,
                out authoritativeVerticalVelocity,
                out authoritativeGrounded,
                out authoritativeJumpLatched);

        /// <summary>
        /// The request is passed to the runtime as is.
        /// </summary>
        public void RequestFullReplicationResync()
        {
            runtime.RequestFullReplicationResync();
        }
    }
}
