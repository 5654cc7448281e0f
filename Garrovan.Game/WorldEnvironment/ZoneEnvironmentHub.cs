/*
 * Holds the latest published environment state in a static field and notifies subscribers on each
 * Publish. Current is never null, because publishing null stores a fresh empty state.
 */
using System;

namespace Garrovan.Game.WorldEnvironment
{
    /// <summary>Единая подписочная шина состояния окружения.</summary>
    public static class ZoneEnvironmentHub
    {
        private static ZoneEnvironmentState current = new ZoneEnvironmentState();

        public static ZoneEnvironmentState Current => current;
        public static event Action<ZoneEnvironmentState> Published;

        public static void Publish(ZoneEnvironmentState state)
        {
            current = state ?? new ZoneEnvironmentState();
            // Subscribers receive the same instance that Current returns, not a copy.
            Published?.Invoke(current);
        }
    }
}
