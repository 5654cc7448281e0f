/*
 * Keeps one scene-bound host object for the build tools. EnsureCreated returns null outside
 * GameScene; otherwise it creates the host if none exists and passes the runtime world port to it.
 * Awake runs inside AddComponent, before EnsureCreated's Initialize call. It loads the object
 * catalog, adds a placement controller backed by a local gateway, and creates the player window,
 * admin editor window and placement HUD as children sharing this instance. Update toggles the two
 * windows from the keyboard only while the controller is in Hub mode. The static instance is
 * cleared on destroy so a later call can build a fresh host.
 */
namespace Garrovan.Game.Client.Building
{
    using System;
    using Garrovan.Game.Client.Application.Composition;
    using Garrovan.Game.Client.Building.UI;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.SceneManagement;

    /// <summary>
    /// Builds the build UI + placement controller during <c>GameScene</c> startup.
    /// </summary>
    [DefaultExecutionOrder(-9000)]
    public sealed class BuildRuntimeSystem : MonoBehaviour
    {
        private const string GameSceneName = "GameScene";

        /// <summary>
        /// Single live host; set in Awake and cleared in OnDestroy.
        /// </summary>
        private static BuildRuntimeSystem instance;

        private PlayerBuildWindow playerWindow;
        private AdminObjectEditorWindow adminWindow;
        private IRuntimeWorldApplicationPort runtimeWorld;

        public BuildObjectCatalog Catalog { get; private set; }

        public BuildPlacementController Controller { get; private set; }

        /// <summary>
        /// Creates (if needed) and initializes runtime build utilities for the active game scene.
        /// </summary>
        /// <param name="world">Canonical runtime world port used for build placement execution.</param>
        /// <returns>Active build runtime; <c>null</c> when called outside <c>GameScene</c>.</returns>
        public static BuildRuntimeSystem EnsureCreated(IRuntimeWorldApplicationPort world)
        {
            if (!string.Equals(SceneManager.GetActiveScene().name, GameSceneName, StringComparison.Ordinal))
            {
                return null;
            }

            // Unity's overloaded null check also reports a destroyed host as null, so a new one is
            // created in that case.
            if (instance == null)
            {
                var host = new GameObject(nameof(BuildRuntimeSystem));
                instance = host.AddComponent<BuildRuntimeSystem>();
            }

            // Runs on every call, so a repeat call rewires the existing controller with the new
            // port instead of creating a second host.
            instance.Initialize(world);
            return instance;
        }

        /// <summary>
        /// Wires runtime world dependency into the build placement controller.
        /// </summary>
        /// <param name="world">Canonical runtime world used by build placement execution.</param>
        public void Initialize(IRuntimeWorldApplicationPort world)
        {
            this.runtimeWorld = world;
            // Controller is null before Awake. Awake forwards the port stored at that moment,
            // which is null on first creation, so this call brings the controller up to date.
            this.Controller?.Initialize(this.runtimeWorld);
        }

        /// <summary>
        /// Destroys the runtime singleton host when this instance is active.
        /// </summary>
        /// <param name="expectedInstance">Expected active instance to release.</param>
        public static void Release(BuildRuntimeSystem expectedInstance)
        {
            // Only the current singleton is destroyed; null or a stale reference is ignored.
            if (expectedInstance == null || instance != expectedInstance)
            {
                return;
            }

            Destroy(expectedInstance.gameObject);
        }

        private void Awake()
        {
            // A second component destroys its own GameObject and builds nothing, so only one set
            // of windows and one controller exist.
            if (instance != null && instance != this)
            {
                Destroy(this.gameObject);
                return;
            }

            instance = this;

            this.Catalog = BuildObjectCatalog.LoadOrCreateRuntime();

            var placedRoot = new GameObject("LocalPlacedWorldObjects");
            placedRoot.transform.SetParent(this.transform, false);

            this.Controller = this.gameObject.AddComponent<BuildPlacementController>();
            this.Controller.Configure(new LocalBuildPlacementGateway(placedRoot.transform));
            this.Controller.Initialize(this.runtimeWorld);

            var playerWindowHost = new GameObject("PlayerBuildWindow");
            playerWindowHost.transform.SetParent(this.transform, false);
            this.playerWindow = playerWindowHost.AddComponent<PlayerBuildWindow>();
            this.playerWindow.Configure(this);

            var adminWindowHost = new GameObject("AdminObjectEditorWindow");
            adminWindowHost.transform.SetParent(this.transform, false);
            this.adminWindow = adminWindowHost.AddComponent<AdminObjectEditorWindow>();
            this.adminWindow.Configure(this);

            var hudHost = new GameObject("BuildPlacementHud");
            hudHost.transform.SetParent(this.transform, false);
            var hud = hudHost.AddComponent<BuildPlacementHud>();
            hud.Configure(this.Controller);
        }

        private void Update()
        {
            // Keyboard.current is null when no keyboard is connected; no window toggles happen
            // then.
            var keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            // Both shortcuts are ignored whenever the controller is in any mode other than
            // BuildMode.Hub.
            if (keyboard.bKey.wasPressedThisFrame && this.Controller.Mode == BuildMode.Hub)
            {
                this.playerWindow.Toggle();
            }

            if (keyboard.f8Key.wasPressedThisFrame && this.Controller.Mode == BuildMode.Hub)
            {
                this.adminWindow.Toggle();
            }
        }

        private void OnDestroy()
        {
            // This guard stops a duplicate destroyed in Awake from clearing the live instance.
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
