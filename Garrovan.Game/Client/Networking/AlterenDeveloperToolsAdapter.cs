/*
 * Gives developer tooling a read-only view of the shared AlterenClientRuntime, plus a few debug
 * requests, all forwarded through IDeveloperToolsPort. Besides the diagnostic strings and zone
 * revision data, it exposes the replicated entity set and guards against the runtime having no
 * entity collection.
 */
using System;
using System.Collections.Generic;
using Garrovan.Game.Client.Developer.Ports;
using Alteren.Game.Client;
using Alteren.Game.Client.Replication;
using Alteren.Protocol;

namespace Garrovan.Game.Client.Networking
{
    internal sealed class AlterenDeveloperToolsAdapter : IDeveloperToolsPort
    {
        private readonly AlterenClientRuntime runtime;

        public AlterenDeveloperToolsAdapter(AlterenClientRuntime runtime)
        {
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        public bool IsInWorld => runtime.IsInWorld;

        public AlterenClientState State => runtime.State;

        public ulong ActiveEntityId => runtime.ActiveEntityId;

        public ulong ZoneContentRevision => runtime.ZoneContentRevision;

        public string ZoneContentChecksum => runtime.ZoneContentChecksum;

        public string AuthEndpoint => runtime.AuthEndpoint;

        public string NetworkStage => runtime.NetworkStage;

        public string TransportDiagnostics => runtime.TransportDiagnostics;

        /// <summary>
        /// Reports 0 when runtime.Entities is null, so callers still get a count before any
        /// replication collection exists.
        /// </summary>
        public int ReplicatedEntityCount => runtime.Entities?.Count ?? 0;

        /// <summary>
        /// Falls back to an empty array when there is no entity collection, so callers can
        /// enumerate without a null check. Otherwise the sequence is passed through as the runtime
        /// supplies it.
        /// </summary>
        public IEnumerable<ReplicatedEntityState> Entities =>
            runtime.Entities?.Entities ?? Array.Empty<ReplicatedEntityState>();

        public event Action<string> StatusChanged
        {
            add => runtime.StatusChanged += value;
            remove => runtime.StatusChanged -= value;
        }

        /// <summary>
        /// Handlers attach to the runtime's own event. If the same handler is also subscribed
        /// through another port that wraps this runtime, it is invoked once for each subscription.
        /// </summary>
        public event Action<DeveloperTeleportAccepted> DeveloperTeleportAccepted
        {
            add => runtime.DeveloperTeleportAccepted += value;
            remove => runtime.DeveloperTeleportAccepted -= value;
        }

        public event Action<DeveloperConsoleCommandAccepted> DeveloperConsoleCommandAccepted
        {
            add => runtime.DeveloperConsoleCommandAccepted += value;
            remove => runtime.DeveloperConsoleCommandAccepted -= value;
        }

        public event Action<AlterenRejection> RequestRejected
        {
            add => runtime.RequestRejected += value;
            remove => runtime.RequestRejected -= value;
        }

        /// <summary>
        /// The ulong result is returned from the runtime unchanged, and yaw defaults to 0 radians
        /// when omitted.
        /// </summary>
        public ulong RequestDeveloperTeleport(float x, float y, float z, float yawRadians = 0)
        {
            return runtime.RequestDeveloperTeleport(x, y, z, yawRadians);
        }

        public ulong RequestDeveloperConsoleCommand(string command)
        {
            return runtime.RequestDeveloperConsoleCommand(command);
        }

        public void RequestFullReplicationResync()
        {
            runtime.RequestFullReplicationResync();
        }
    }
}
