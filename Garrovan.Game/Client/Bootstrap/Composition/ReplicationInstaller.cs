/*
 * Finds or creates one RemotePlayerPresenter in the scene and binds it to a replication port built
 * on the client runtime, along with the remote player prefab from the config. The presenter keeps
 * one spawned instance per replicated entity id. It adds and removes them from the port's enter,
 * change, leave, clear and reset events, and skips the active local entity and any entity without
 * a transform. Each Update asks the port for smoothed render transforms, and when none come back
 * it uses every entity's last replicated pose instead. Both paths end in Apply, which moves the
 * instance and feeds its motion source. Nothing appears until Configure has run, because Update
 * returns while no port is set.
 */
using System.Collections.Generic;
using Alteren.Game.Client.Replication;
using Alteren.Protocol;
using Garrovan.Game.Client.Networking;
using Garrovan.Game.Client.Player;
using Garrovan.Game.Client.Replication.Ports;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Garrovan.Game.Client.Bootstrap.Composition
{
    /// <summary>
    /// Shows the other players the server replicates: one presenter in the scene, fed by the
    /// replication port.
    /// </summary>
    public sealed class ReplicationInstaller
    {
        public void Install(WorldCompositionContext context)
        {
            // An existing presenter is reused, so calling Install again rebinds that presenter and
            // does not add a second set of remote players.
            var presenter = Object.FindAnyObjectByType<RemotePlayerPresenter>();
            if (presenter == null)
            {
                presenter = new GameObject("RemotePlayers").AddComponent<RemotePlayerPresenter>();
            }

            // Configure drops the previous subscriptions and instances before binding the new
            // port, so each Install starts from an empty set.
            presenter.Configure(
                new AlterenReplicationNetworkAdapter(context.Runtime),
                context.Config.RemotePlayerPrefab);
        }
    }

    /// <summary>
    /// One remote player per replicated entity other than the local one, made from the remote
    /// player prefab. Each frame it takes the smoothed render transforms when the transport gives
    /// them, else the last replicated pose, and feeds each player's RemotePlayerMotionSource.
    /// </summary>
    public sealed class RemotePlayerPresenter : MonoBehaviour
    {
        /// <summary>
        /// Keyed by replicated entity id, with at most one instance per id; Remove and Clear
        /// destroy the instance and its entry together.
        /// </summary>
        private readonly Dictionary<ulong, RemotePlayerMotionSource> players =
            new Dictionary<ulong, RemotePlayerMotionSource>();
        /// <summary>
        /// These two buffers start with 64 entries and are passed by ref to the port, so the
        /// sampler may replace either array; the fields keep whatever it leaves.
        /// </summary>
        private NativeUdpTransport.ReplicationRenderTransform[] renderTransforms =
            new NativeUdpTransport.ReplicationRenderTransform[64];
        private NativeUdpTransport.ReplicationInterpolationState[] interpolationStates =
            new NativeUdpTransport.ReplicationInterpolationState[64];
        private IReplicationNetworkPort replication;
        private GameObject prefab;

        /// <summary>
        /// The order matters: the old port's handlers are removed before the field is replaced,
        /// because after that they could no longer be reached. The final loop replays entities the
        /// port already holds, since the new handlers were not subscribed when those entities
        /// entered.
        /// </summary>
        public void Configure(IReplicationNetworkPort port, GameObject remotePlayerPrefab)
        {
            Unsubscribe();
            Clear();
            replication = port;
            prefab = remotePlayerPrefab;
            replication.EntityEntered += OnEntityEntered;
            replication.EntityChanged += OnEntityChanged;
            replication.EntityLeft += Remove;
            replication.Cleared += Clear;
            replication.WorldReset += Clear;
            foreach (var state in replication.Entities) OnEntityEntered(state);
        }

        /// <summary>
        /// The ContainsKey check means a repeated enter for the same id never creates a second
        /// instance.
        /// </summary>
        private void OnEntityEntered(ReplicatedEntityState state)
        {
            // The local player is not shown here; an entity without a transform yet enters with the
            // change that brings one.
            if (state == null ||
                state.EntityId == replication.ActiveEntityId ||
                !state.HasTransform ||
                players.ContainsKey(state.EntityId))
            {
                return;
            }

            // The instance is parented under the presenter with local values kept, and then placed
            // at the replicated position with yaw only.
            var player = Instantiate(prefab);
            player.name = "RemotePlayer_" + state.EntityId;
            player.transform.SetParent(transform, false);
            player.transform.SetPositionAndRotation(state.Position, Quaternion.Euler(0f, state.YawDegrees, 0f));
            // Every entry gets a motion source, even when the prefab has none; ResetFromTransform
            // runs after the pose is set.
            var motion = player.GetComponent<RemotePlayerMotionSource>();
            if (motion == null) motion = player.AddComponent<RemotePlayerMotionSource>();
            motion.ResetFromTransform();
            players[state.EntityId] = motion;
        }

        /// <summary>
        /// A change for an entity that is not shown yet goes through the enter checks, so an entity
        /// that later gains a transform appears then. Changes for entities already shown do nothing
        /// here, because their poses come from Update.
        /// </summary>
        private void OnEntityChanged(ReplicatedEntityState state, ChangeMask changes)
        {
            if (!players.ContainsKey(state.EntityId)) OnEntityEntered(state);
        }

        private void Update()
        {
            if (replication == null) return;
            // Samples arrive as integers and are scaled by 1000: WorldXMillimeters 2500 gives 2.5
            // units, and YawMillidegrees 90000 gives 90 degrees.
            int count = replication.SampleRenderTransforms(ref renderTransforms, ref interpolationStates);
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    var sample = renderTransforms[i];
                    var position = new Vector3(
                        sample.WorldXMillimeters,
                        sample.WorldYMillimeters,
                        sample.WorldZMillimeters) / 1000f;
                    Apply(sample.EntityId, position, sample.YawMillidegrees / 1000f);
                }
                // With at least one sample the fallback is skipped, so an entity missing from the
                // samples keeps the pose it already has that frame.
                return;
            }
            // Without smoothed samples the players follow the last replicated pose.
            foreach (var state in replication.Entities)
            {
                if (state != null && state.HasTransform) Apply(state.EntityId, state.Position, state.YawDegrees);
            }
        }

        /// <summary>
        /// Ids with no instance, such as the local player or entities that have not entered, are
        /// ignored; the movement mode passed is always Ground.
        /// </summary>
        private void Apply(ulong entityId, Vector3 position, float yawDegrees)
        {
            if (!players.TryGetValue(entityId, out var motion) || motion == null) return;
            motion.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yawDegrees, 0f));
            motion.ObserveRenderSample(position, yawDegrees, AuthoritativeMovementMode.Ground);
        }

        private void Remove(ulong entityId)
        {
            // The entry is removed even when its object is already destroyed, and Destroy runs
            // only on a live object.
            if (!players.TryGetValue(entityId, out var motion)) return;
            players.Remove(entityId);
            if (motion != null) Destroy(motion.gameObject);
        }

        /// <summary>
        /// One handler serves Cleared, WorldReset and Configure, and it empties the map after
        /// destroying every live instance.
        /// </summary>
        private void Clear()
        {
            foreach (var motion in players.Values) if (motion != null) Destroy(motion.gameObject);
            players.Clear();
        }

        private void Unsubscribe()
        {
            if (replication == null) return;
            replication.EntityEntered -= OnEntityEntered;
            replication.EntityChanged -= OnEntityChanged;
            replication.EntityLeft -= Remove;
            replication.Cleared -= Clear;
            replication.WorldReset -= Clear;
        }

        /// <summary>
        /// Unsubscribing here stops the port from calling into a destroyed component.
        /// </summary>
        private void OnDestroy() => Unsubscribe();
    }
}
