/*
 * Defines what client replication code reads from the network. It reads the active entity and the
 * current entity set. It gets events for single entities and for the whole set being cleared or
 * the world reset. It also samples render and interpolation data into caller-held arrays.
 */
using System;
using System.Collections.Generic;
using Alteren.Game.Client.Replication;
using Alteren.Protocol;

namespace Garrovan.Game.Client.Replication.Ports
{
    public interface IReplicationNetworkPort
    {
        ulong ActiveEntityId { get; }
        IEnumerable<ReplicatedEntityState> Entities { get; }

        event Action<ReplicatedEntityState> EntityEntered;
        event Action<ReplicatedEntityState, ChangeMask> EntityChanged;
        event Action<ulong> EntityLeft;
        event Action Cleared;
        event Action WorldReset;

        /// <summary>
        /// Both arrays are passed by ref, so an implementation can assign new arrays to the
        /// caller's variables.
        /// </summary>
        int SampleRenderTransforms(ref NativeUdpTransport.ReplicationRenderTransform[] renderTransforms, ref NativeUdpTransport.ReplicationInterpolationState[] interpolationStates);
    }
}
