/*
 * Static hooks that runtime systems fill with callbacks for developer-only commands. Every
 * property stays null until assigned, so callers must null-check before invoking. Reset clears
 * them all at once.
 */
using System;

namespace Garrovan.Game.Diagnostics
{
    /// <summary>Closures registered by runtime owners for developer-only commands.</summary>
    public static class DeveloperCommands
    {
        /// <summary>
        /// Each Can predicate pairs with the action of the same name. ClearGeoCache has no
        /// predicate.
        /// </summary>
        public static Func<bool> CanReconnect { get; set; }
        public static Func<bool> CanRequestSnapshot { get; set; }
        public static Func<bool> CanReloadGeo { get; set; }
        public static Action Reconnect { get; set; }
        public static Action RequestSnapshot { get; set; }
        public static Action ReloadGeo { get; set; }
        public static Action ClearGeoCache { get; set; }

        public static void Reset()
        {
            CanReconnect = null;
            CanRequestSnapshot = null;
            CanReloadGeo = null;
            Reconnect = null;
            RequestSnapshot = null;
            ReloadGeo = null;
            ClearGeoCache = null;
        }
    }
}
