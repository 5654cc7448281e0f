/*
 * Builds the four port adapters around one AlterenClientRuntime and hands them out together.
 * ClientRuntimePortFactory.Create is the public entry point, because the bundle's constructor is
 * internal and code outside this assembly cannot construct a bundle directly. Every port in a
 * bundle wraps the same runtime, so they share its state and events.
 */
using System;
using Garrovan.Game.Client.Developer.Ports;
using Garrovan.Game.Client.Inventory.Ports;
using Garrovan.Game.Client.Session.Ports;
using Garrovan.Game.Client.World.Ports;
using Alteren.Game.Client;
using Alteren.Game.Client.Replication;

namespace Garrovan.Game.Client.Networking
{
    public sealed class ClientRuntimePortBundle
    {
        /// <summary>
        /// Rejects any null port up front, so the four properties are never null once the bundle
        /// exists.
        /// </summary>
        internal ClientRuntimePortBundle(
            IClientSessionPort session,
            IInventoryNetworkPort inventory,
            IWorldLifecyclePort world,
            IDeveloperToolsPort developer)
        {
            Session = session ?? throw new ArgumentNullException(nameof(session));
            Inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
            World = world ?? throw new ArgumentNullException(nameof(world));
            Developer = developer ?? throw new ArgumentNullException(nameof(developer));
        }

        public IClientSessionPort Session { get; }

        public IInventoryNetworkPort Inventory { get; }

        public IWorldLifecyclePort World { get; }

        public IDeveloperToolsPort Developer { get; }
    }

    public static class ClientRuntimePortFactory
    {
        public static ClientRuntimePortBundle Create(AlterenClientRuntime runtime)
        {
            // Checked before any adapter is created, so a null runtime fails here and no adapters
            // are built.
            if (runtime == null) throw new ArgumentNullException(nameof(runtime));

            return new ClientRuntimePortBundle(
                new AlterenClientSessionAdapter(runtime),
                new AlterenInventoryNetworkAdapter(runtime),
                new AlterenWorldLifecycleAdapter(runtime),
                new AlterenDeveloperToolsAdapter(runtime));
        }
    }
}
