/*
 * A single static loading overlay shared by every screen. It is created on the first Show, kept
 * across scene loads and handed to the screen host as the "loading" transition overlay.
 * ConfigureDependencies swaps the session, world and screen host, moving event subscriptions from
 * the old ports to the new ones. Show records whether the overlay is in world mode. Terrain
 * progress and status reach the overlay only in that mode and only while it is visible. Hide
 * leaves world mode, and a failed session connection calls Hide.
 */
using Garrovan.Game.Client.Application.Composition;
using Garrovan.Game.Client.Application.UI.Flow;
using Garrovan.Game.Client.Session.Ports;
using Garrovan.Game.Localization;
using Garrovan.Game.UI.Components;
using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.Client.Loading
{
    /// <summary>
    /// The loading overlay over every screen: client startup, sign-in and world loading. While the
    /// world loads it follows the terrain progress; a lost connection takes it down.
    /// </summary>
    public static class GameLoadingScreen
    {
        /// <summary>
        /// The id under which the screen host receives the overlay.
        /// </summary>
        private const string OverlayId = "loading";
        private static IClientSessionPort session;
        private static IRuntimeWorldApplicationPort world;
        private static IClientScreenHost screens;
        private static GarrovanLoadingOverlay overlay;
        private static bool showingWorld;
        /// <summary>
        /// The last terrain progress, kept so that a status change can redraw the bar at the same
        /// value.
        /// </summary>
        private static float worldProgress;

        public static bool IsVisible => overlay != null && overlay.gameObject.activeSelf;

        public static void ConfigureDependencies(
            IClientSessionPort clientSession,
            IRuntimeWorldApplicationPort runtimeWorld,
            IClientScreenHost screenHost)
        {
            // Handlers come off the old ports before the fields change, so reconfiguring never
            // delivers events twice or keeps an old port calling in; any argument may be null.
            if (world != null)
            {
                world.TerrainProgressChanged -= OnTerrainProgress;
                world.TerrainStatusChanged -= OnTerrainStatus;
            }

            if (session != null) session.ConnectionFailed -= OnConnectionFailed;
            session = clientSession;
            world = runtimeWorld;
            screens = screenHost;
            if (world != null)
            {
                world.TerrainProgressChanged += OnTerrainProgress;
                world.TerrainStatusChanged += OnTerrainStatus;
            }

            if (session != null) session.ConnectionFailed += OnConnectionFailed;
        }

        /// <summary>
        /// Startup and sign-in pass -1 and get no bar, while the world load starts at 0 and turns
        /// on world mode.
        /// </summary>
        public static void ShowForStartup() => Show(GameLocalization.Get("loading.startup"), -1f, false);

        public static void ShowForAuthentication(string message) => Show(message, -1f, false);

        public static void ShowForWorld() => Show(GameLocalization.Get("loading.world"), 0f, true);

        public static void ReportStartupFailure(string message)
        {
            Debug.LogWarning("Loading failed: " + message);
            // A failure keeps the overlay up and appends the message after the localized prefix.
            Show(GameLocalization.Get("loading.failed") + ": " + message, -1f, false);
        }

        public static void HideForCharacterSelection() => Hide();

        public static void Hide()
        {
            showingWorld = false;
            if (overlay != null) overlay.Hide();
        }

        /// <summary>A negative progress shows the overlay without a bar.</summary>
        private static void Show(string message, float progress, bool forWorld)
        {
            showingWorld = forWorld;
            // The stored value is clamped while the overlay gets the raw one, so -1 shows no bar
            // but is stored as 0.
            worldProgress = Mathf.Max(0f, progress);
            EnsureOverlay().Show(message, progress);
        }

        private static void OnTerrainProgress(float progress)
        {
            // Both checks keep terrain events from adding a bar to a startup or sign-in overlay,
            // or from touching it after Hide.
            if (!showingWorld || !IsVisible) return;
            worldProgress = progress;
            overlay.SetProgress(progress);
        }

        private static void OnTerrainStatus(string status)
        {
            // A status change keeps the bar where the last progress event left it.
            if (showingWorld && IsVisible) overlay.SetProgress(worldProgress, status);
        }

        /// <summary>
        /// The failure message is ignored; the overlay simply goes away.
        /// </summary>
        private static void OnConnectionFailed(string _) => Hide();

        /// <summary>
        /// The overlay has its own canvas above the screens and lives across scene loads; the
        /// screen host owns it as the "loading" transition overlay.
        /// </summary>
        private static GarrovanLoadingOverlay EnsureOverlay()
        {
            // The overlay is made once and reused for every later Show.
            if (overlay != null) return overlay;
            var root = new GameObject("GameLoadingScreen");
            // DontDestroyOnLoad keeps the root alive across scene loads.
            Object.DontDestroyOnLoad(root);
            RuntimeMenuKit.CreateCanvas(root, 32000);
            var view = new GameObject(
                "LoadingOverlay",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(GarrovanLoadingOverlay));
            view.transform.SetParent(root.transform, false);
            overlay = view.GetComponent<GarrovanLoadingOverlay>();
            // Attachment happens only here, at creation, and only if a screen host is configured
            // at that moment.
            screens?.AttachTransitionOverlay(OverlayId, root);
            return overlay;
        }
    }
}
