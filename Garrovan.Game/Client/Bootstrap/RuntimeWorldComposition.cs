/*
 * Composes the in-world client once the runtime session is in the world. It loads and validates
 * the composition config, then runs the player, camera, world and replication installers in that
 * order against a fresh context. The context is stored only when every step succeeds. Player and
 * TerrainLoader read that stored context, and player-control changes fall back to a scene search
 * when no context exists.
 */
using Garrovan.Game.Client.Building;
using Garrovan.Game.Client.Player.Camera;
using Garrovan.Game.Client.Player.Composition;
using Garrovan.Game.Client.Bootstrap.Composition;
using Garrovan.Game.Geo;
using System;
using Alteren.Game.Client;
using Garrovan.Game.Client.Player;
using UnityEngine;
using Application = UnityEngine.Application;
using Object = UnityEngine.Object;

namespace Garrovan.Game.Client.Bootstrap
{
    public static class RuntimeWorldComposition
    {
        private static WorldCompositionContext context;

        public static Transform Player => context?.Player;
        public static GeoTerrainLoader TerrainLoader => context?.TerrainLoader;

        /// <summary>
        /// The installers are shared across calls, and each call builds its own context.
        /// </summary>
        private static readonly LocalPlayerInstaller PlayerInstaller = new LocalPlayerInstaller();
        private static readonly CameraInstaller CameraInstaller = new CameraInstaller();
        private static readonly WorldInstaller WorldInstaller = new WorldInstaller();
        private static readonly ReplicationInstaller ReplicationInstaller = new ReplicationInstaller();

        /// <summary>
        /// On any failure this returns false with a message and leaves the previously stored
        /// context unchanged. Exceptions from loading or installing are caught: error gets the base
        /// exception's message and the full exception is logged. Replication install reports no
        /// failure of its own.
        /// </summary>
        public static bool EnsureForAuthenticatedWorld(out string error)
        {
            error = string.Empty;
            ClientRuntimeComposition.EnsureInstalled();
            var runtime = ClientRuntimeComposition.Runtime;
            if (runtime == null || !runtime.IsInWorld) { error = "Игровая сессия ещё не вошла в мир."; return false; }

            try
            {
                var config = ClientCompositionConfig.Load();
                if (config == null) { error = "Resources/ClientCompositionConfig.asset is missing."; return false; }
                if (!config.Validate(out error)) return false;

                var worldContext = new WorldCompositionContext(runtime, config);
                if (!PlayerInstaller.Install(worldContext, out error)) return false;
                if (!CameraInstaller.Install(worldContext, out error)) return false;
                if (!WorldInstaller.Install(worldContext, out error)) return false;
                ReplicationInstaller.Install(worldContext);
                context = worldContext;
                Debug.Log("Runtime world composition ready via explicit installers: local player, camera, world.");
                return true;
            }
            catch (Exception exception)
            {
                error = exception.GetBaseException().Message;
                Debug.LogError("Runtime world composition failed:\n" + exception);
                return false;
            }
        }

        /// <summary>
        /// Uses the composed player, or otherwise the object found by SafeFindPlayer. A
        /// LocalPlayerControlScope is added if the player has none. When no player is found,
        /// nothing changes.
        /// </summary>
        public static void SetPlayerControlEnabled(bool enabled)
        {
            var player = context?.Player;
            if (player == null)
            {
                var found = SafeFindPlayer();
                player = found != null ? found.transform : null;
            }
            if (player == null) return;

            var controlScope = player.GetComponent<LocalPlayerControlScope>();
            if (controlScope == null) controlScope = player.gameObject.AddComponent<LocalPlayerControlScope>();
            controlScope.SetEnabled(enabled);
        }

        public static void SetPlayerLoadingState(bool loading)
        {
        }

        /// <summary>
        /// Player and TerrainLoader return null until the next successful composition.
        /// </summary>
        public static void ClearCachedReferences()
        {
            context = null;
        }

        /// <summary>
        /// FindGameObjectWithTag throws when the Player tag is not defined, and the fallback then
        /// searches by object name.
        /// </summary>
        private static GameObject SafeFindPlayer()
        {
            try { return GameObject.FindGameObjectWithTag("Player"); } catch { return GameObject.Find("PlayerCapsule"); }
        }
    }

    [DefaultExecutionOrder(-8500)]
    [Obsolete("Migration-only component. ClientLifetimeCoordinator owns lifecycle behavior.")]
    public sealed class RuntimeWorldLifecycleBridge : MonoBehaviour
    {
    }
}
