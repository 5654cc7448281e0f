/*
 * Implements the replication port by forwarding everything to the client runtime. Properties read
 * it live. Each event's add and remove attach the handler directly to the runtime's matching
 * event, so removing needs the same delegate that was added. Cleared maps to the runtime's
 * EntitiesCleared. Apart from the runtime reference, the adapter holds no state.
 */
using System;
using System.Collections.Generic;
using Garrovan.Game.Client.Replication.Ports;
using Alteren.Game.Client;
using Alteren.Game.Client.Replication;
using Alteren.Protocol;

namespace Garrovan.Game.Client.Networking
{
    /// <summary>
    /// Replicated entities and their interpolated render transforms, read from the runtime.
    /// </summary>
    internal sealed class AlterenReplicationNetworkAdapter : IReplicationNetworkPort
    {
        private readonly AlterenClientRuntime runtime;

        public AlterenReplicationNetworkAdapter(AlterenClientRuntime runtime)
        {
            // A null runtime is refused at construction, so no member has to check it.
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        public ulong ActiveEntityId => runtime.ActiveEntityId;

        /// <summary>
        /// Evaluated on every access, so callers see the runtime's current entity set.
        /// </summary>
        public IEnumerable<ReplicatedEntityState> Entities => runtime.Entities.Entities;

        public event Action<ReplicatedEntityState> EntityEntered
        {
            add => runtime.EntityEntered += value;
            remove => runtime.EntityEntered -= value;
        }

        public event Action<ReplicatedEntityState, ChangeMask> EntityChanged
        {
            add => runtime.EntityChanged += value;
            remove => runtime.EntityChanged -= value;
        }

        public event Action<ulong> EntityLeft
        {
            add => runtime.EntityLeft += value;
            remove => runtime.EntityLeft -= value;
        }

        public event Action Cleared
        {
            add => runtime.EntitiesCleared += value;
            remove => runtime.EntitiesCleared -= value;
        }

        public event Action WorldReset
        {
            add => runtime.WorldReset += value;
            remove => runtime.WorldReset -= value;
        }

        /// <summary>
        /// The arrays pass straight through by ref, so any array the runtime substitutes reaches
        /// the caller's fields; the return value is how many entries are filled.
        /// </summary>
        public int SampleRenderTransforms(
            ref NativeUdpTransport.ReplicationRenderTransform[] renderTransforms,
            ref NativeUdpTransport.ReplicationInterpolationState[] interpolationStates)
        {
            return runtime.SampleRenderTransforms(ref renderTransforms, ref interpolationStates);
        }
    }
}
