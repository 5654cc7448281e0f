using System;
using System.Collections.Generic;
using Garrovan.Game.Client.Application.Lifetime;
using Garrovan.Game.Client.Application.Memory;
using Garrovan.Game.Client.Application.UI.Flow;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Garrovan.Game.Client.Bootstrap.Composition
{
    /// <summary>
    /// One primary screen at a time: attaching the next one ends the previous lease, which destroys
    /// its root. Transition overlays are kept by id beside it.
    /// </summary>
    internal sealed class ClientPrimaryScreenHost : IClientScreenHost, IDisposable
    {
        private readonly IClientMemoryCleanupService memory;
        private readonly Dictionary<string, ScreenLease> overlays =
            new Dictionary<string, ScreenLease>(StringComparer.Ordinal);
        private ScreenLease primary;

        public ClientPrimaryScreenHost(IClientMemoryCleanupService memory)
        {
            this.memory = memory;
        }

        public ClientPrimaryScreenState State { get; private set; } = ClientPrimaryScreenState.Startup;

        /// <summary>
        /// The flow moves forward one step at a time (Startup, Login, CharacterSelection,
        /// WorldLoading, InWorld) and may go back to any earlier screen.
        /// </summary>
        public bool CanPresent(ClientPrimaryScreenState state)
        {
            return (int)state <= (int)State + 1;
        }

        public IClientScreenLease AttachPrimary(ClientPrimaryScreenState state, GameObject root)
        {
            var previous = primary;
            primary = new ScreenLease("Screen." + state, root);
            State = state;
            previous?.Dispose();
            memory?.Request(ClientMemoryCleanupReason.ScreenTransition);
            return primary;
        }

        public IClientScreenLease AttachTransitionOverlay(string id, GameObject root)
        {
            if (overlays.TryGetValue(id, out var previous)) previous.Dispose();
            var lease = new ScreenLease("Overlay." + id, root);
            overlays[id] = lease;
            return lease;
        }

        public void Dispose()
        {
            primary?.Dispose();
            primary = null;
            foreach (var overlay in overlays.Values) overlay.Dispose();
            overlays.Clear();
        }

        /// <summary>
        /// Ending the lease releases what was registered on it, newest first, and then destroys the
        /// root.
        /// </summary>
        private sealed class ScreenLease : IClientScreenLease
        {
            private readonly ClientLifetimeScope scope;

            public ScreenLease(string name, GameObject root)
            {
                scope = new ClientLifetimeScope(name);
                scope.Begin();
                if (root != null) scope.Register(() => { if (root != null) Object.Destroy(root); });
            }

            public bool IsAlive => scope.IsActive;
            public void Register(IDisposable resource) => scope.Register(resource);
            public void Register(Action release) => scope.Register(release);
            public void Dispose() => scope.End();
        }
    }
}
