using System;
using System.Collections.Generic;
using Garrovan.Game.Client.Application.Memory;
using UnityEngine;

namespace Garrovan.Game.Client.Bootstrap.Composition
{
    /// <summary>
    /// Passes each cleanup request to every registered participant; one failing participant does
    /// not stop the others.
    /// </summary>
    internal sealed class ClientMemoryCleanupCoordinator : IClientMemoryCleanupService, IDisposable
    {
        private readonly List<IClientMemoryCleanupParticipant> participants =
            new List<IClientMemoryCleanupParticipant>();

        public IDisposable Register(IClientMemoryCleanupParticipant participant)
        {
            if (participant == null) throw new ArgumentNullException(nameof(participant));
            participants.Add(participant);
            return new Registration(this, participant);
        }

        public void Request(ClientMemoryCleanupReason reason)
        {
            // A copy, so a participant may unregister itself while being called.
            foreach (var participant in participants.ToArray())
            {
                try { participant.Cleanup(reason); }
                catch (Exception exception) { Debug.LogException(exception); }
            }
        }

        public void Dispose()
        {
            participants.Clear();
        }

        /// <summary>Unregisters its participant on the first Dispose; later ones do nothing.</summary>
        private sealed class Registration : IDisposable
        {
            private ClientMemoryCleanupCoordinator owner;
            private readonly IClientMemoryCleanupParticipant participant;

            public Registration(
                ClientMemoryCleanupCoordinator owner,
                IClientMemoryCleanupParticipant participant)
            {
                this.owner = owner;
                this.participant = participant;
            }

            public void Dispose()
            {
                owner?.participants.Remove(participant);
                owner = null;
            }
        }
    }
}
