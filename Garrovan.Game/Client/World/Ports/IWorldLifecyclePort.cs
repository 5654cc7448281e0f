/*
 * Exposes only the in-world flag plus world-reset and character-release events.
 */
using System;
using Alteren.Protocol;

namespace Garrovan.Game.Client.World.Ports
{
    public interface IWorldLifecyclePort
    {
        bool IsInWorld { get; }

        event Action WorldReset;
        event Action<CharacterReleased> CharacterReleased;
    }
}
