/*
 * Gives world code a narrow view of the shared AlterenClientRuntime: the in-world flag plus the
 * WorldReset and CharacterReleased events, each forwarded directly to the runtime.
 */
using System;
using Garrovan.Game.Client.World.Ports;
using Alteren.Game.Client;
using Alteren.Protocol;

namespace Garrovan.Game.Client.Networking
{
    internal sealed class AlterenWorldLifecycleAdapter : IWorldLifecyclePort
    {
        private readonly AlterenClientRuntime runtime;

        public AlterenWorldLifecycleAdapter(AlterenClientRuntime runtime)
        {
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        public bool IsInWorld => runtime.IsInWorld;

        /// <summary>
        /// A handler subscribed here and also through another adapter on the same runtime is
        /// registered twice on one event.
        /// </summary>
        public event Action WorldReset
        {
            add => runtime.WorldReset += value;
            remove => runtime.WorldReset -= value;
        }

        public event Action<CharacterReleased> CharacterReleased
        {
            add => runtime.CharacterReleased += value;
            remove => runtime.CharacterReleased -= value;
        }
    }
}
