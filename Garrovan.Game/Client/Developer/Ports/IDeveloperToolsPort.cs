/*
 * Defines what a developer-tools layer can read and request from the client network side. It reads
 * session state, zone revision and checksum, transport diagnostics and the replicated entity set.
 * It can request a teleport, a console command or a full replication resync. Results come back
 * later through the accepted and rejection events, not through the calls.
 */
using System;
using System.Collections.Generic;
using Alteren.Game.Client.Replication;
using Alteren.Protocol;

namespace Garrovan.Game.Client.Developer.Ports
{
    public interface IDeveloperToolsPort
    {
        bool IsInWorld { get; }
        AlterenClientState State { get; }
        ulong ActiveEntityId { get; }
        ulong ZoneContentRevision { get; }
        string ZoneContentChecksum { get; }
        string AuthEndpoint { get; }
        string NetworkStage { get; }
        string TransportDiagnostics { get; }
        int ReplicatedEntityCount { get; }
        IEnumerable<ReplicatedEntityState> Entities { get; }

        event Action<string> StatusChanged;
        event Action<DeveloperTeleportAccepted> DeveloperTeleportAccepted;
        event Action<DeveloperConsoleCommandAccepted> DeveloperConsoleCommandAccepted;
        event Action<AlterenRejection> RequestRejected;

        /// <summary>
        /// Yaw is in radians and defaults to 0 when omitted.
        /// </summary>
        ulong RequestDeveloperTeleport(float x, float y, float z, float yawRadians = 0f);
        ulong RequestDeveloperConsoleCommand(string command);
        void RequestFullReplicationResync();
    }
}
