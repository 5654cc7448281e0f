/*
 * Static composition root driven by Unity's RuntimeInitializeOnLoadMethod stages.
 * SubsystemRegistration clears all statics. AfterAssembliesLoaded creates the configuration
 * providers and the world port. BeforeSceneLoad builds the memory, screen, flow, startup and
 * lifetime coordinators and hands ports to UI, input and audio singletons, and AfterSceneLoad
 * composes the first scene. Each stage calls the earlier one and is guarded by a flag, so repeated
 * calls are no-ops. Later scene loads arrive through sceneLoaded, and each distinct scene handle
 * is composed once.
 */
using Garrovan.Game.Audio;
using Garrovan.Game.Client.Application;
using Garrovan.Game.Client.Player.Composition;
using Garrovan.Game.Client.Application.Composition;
using Garrovan.Game.Client.Application.Lifetime;
using Garrovan.Game.Client.Application.Memory;
using Garrovan.Game.Client.Building;
using Garrovan.Game.Client.Input;
using Garrovan.Game.Client.Auth;
using Garrovan.Game.Client.Loading;
using Garrovan.Game.Client.Networking;
using Garrovan.Game.Client.Session.Ports;
using Garrovan.Game.Client.World.Ports;
using Garrovan.Game.UI;
using Garrovan.Game.UI.Settings;
using Garrovan.Game.UI.Desktop.Inventory;
using Alteren.Protocol;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Garrovan.Game.Client.Bootstrap.Composition
{
    internal static class ClientApplicationComposition
    {
        private static IClientConfigurationProvider configuration;
        private static RuntimeWorldApplicationPort runtimeWorld;
        private static IContentUpdateConfigurationProvider contentUpdates;
        private static ClientLifetimeCoordinator lifetimes;
        private static ClientStartupCoordinator startup;
        private static ClientMemoryCleanupCoordinator memory;
        private static ClientPrimaryScreenHost screens;
        private static ClientScreenFlowCoordinator screenFlow;
        /// <summary>
        /// Guards for the two one-time stages; only ResetForTests clears them.
        /// </summary>
        private static bool graphConfigured;
        private static bool runtimeFeaturesInstalled;
        /// <summary>
        /// Raw handle of the last composed scene. It is meaningful only while hasComposedScene is
        /// true, because 0 is also its reset value.
        /// </summary>
        private static ulong composedSceneHandle;
        private static bool hasComposedScene;

        /// <summary>
        /// Runs first at each start of play and clears static state left from a previous run,
        /// including ClientRuntimeComposition's.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            ResetForTests();
            ClientRuntimeComposition.ResetForTests();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void ConfigureGraph()
        {
            if (graphConfigured) return;
            configuration = new CompositionClientConfigurationProvider();
            runtimeWorld = new RuntimeWorldApplicationPort();
            contentUpdates = new CompositionContentUpdateConfigurationProvider();
            graphConfigured = true;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void InstallRuntimeFeatures()
        {
            // Called here so that this stage still works if it runs before the
            // AfterAssembliesLoaded callback has.
            ConfigureGraph();
            if (runtimeFeaturesInstalled) return;
            ClientRuntimeComposition.EnsureInstalled();
            var ports = ClientRuntimeComposition.Ports;
            memory = new ClientMemoryCleanupCoordinator();
            screens = new ClientPrimaryScreenHost(memory);
            // Construction follows the dependencies: memory feeds screens, both feed the screen
            // flow, and the flow feeds startup.
            screenFlow = new ClientScreenFlowCoordinator(ports.Session, runtimeWorld, screens, memory);
            startup = new ClientStartupCoordinator(screenFlow);
            lifetimes = new ClientLifetimeCoordinator(ports.Session, ports.World);
            lifetimes.WorldSessionStarted += OnWorldSessionStarted;
            DesktopInputContextState.SetWorldState(ports.World);
            GameLoadingScreen.ConfigureDependencies(ports.Session, runtimeWorld, screens);
            LoginScreenBootstrap.Configure(ports.World, ports.Session, configuration, screens);
            GameSettingsApplier.EnsureCreated(runtimeWorld);
            // Startup begins only after the loading screen, login screen and settings applier have
            // their dependencies.
            startup.Begin(contentUpdates);
            GameAudioManager.EnsureCreated(ports.World);
            RuntimeDeveloperUiController.EnsureCreated(ports.Developer);
            // Removing the handler first keeps a single subscription if this runs again after a
            // reset.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            runtimeFeaturesInstalled = true;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InstallInitialSceneFeatures()
        {
            // If sceneLoaded has already composed the active scene, the handle check in
            // InstallSceneDependencies makes this call a no-op.
            InstallRuntimeFeatures();
            InstallSceneDependencies(SceneManager.GetActiveScene());
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            InstallSceneDependencies(scene);
        }

        /// <summary>
        /// Invalid scenes and an already composed handle are skipped. Moving from one composed
        /// scene to another requests SceneTransition cleanup first, and the very first scene
        /// requests none. The build system's release is registered on the Scene scope only when
        /// lifetimes exists and that scope is active.
        /// </summary>
        private static void InstallSceneDependencies(Scene scene)
        {
            if (!scene.IsValid()) return;
            var handle = scene.handle.GetRawData();
            if (hasComposedScene && composedSceneHandle == handle) return;
            if (hasComposedScene) {
                memory?.Request(ClientMemoryCleanupReason.SceneTransition);
            }
            composedSceneHandle = handle;
            hasComposedScene = true;

            InventoryController.EnsureCreated(ClientRuntimeComposition.Ports.Inventory);
            var build = BuildRuntimeSystem.EnsureCreated(runtimeWorld);
            if (build != null && lifetimes != null && lifetimes.Scene.IsActive) {
                lifetimes.Scene.Register(() => BuildRuntimeSystem.Release(build));
            }
            startup?.ObserveScene(scene);
        }

        /// <summary>
        /// Attaches two actions to each new world session scope: disabling player control and
        /// requesting WorldEnded memory cleanup.
        /// </summary>
        private static void OnWorldSessionStarted(ClientLifetimeScope scope)
        {
            scope.Register(() => RuntimeWorldComposition.SetPlayerControlEnabled(false));
            scope.Register(() => memory?.Request(ClientMemoryCleanupReason.WorldEnded));
        }

        /// <summary>
        /// Unhooks scene loading and disposes startup, screen flow, screens and lifetimes,
        /// detaching the world-session handler first. It then clears the flags and scene handle and
        /// disposes the world port and memory coordinator, so both stages rebuild fully on the next
        /// call. ClientRuntimeComposition is not reset here; ResetStatics does that separately.
        /// </summary>
        public static void ResetForTests()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            startup?.Dispose();
            startup = null;
            screenFlow?.Dispose();
            screenFlow = null;
            screens?.Dispose();
            screens = null;
            if (lifetimes != null) { lifetimes.WorldSessionStarted -= OnWorldSessionStarted; lifetimes.Dispose(); }
            lifetimes = null;
            runtimeFeaturesInstalled = false;
            composedSceneHandle = 0; hasComposedScene = false;
            graphConfigured = false; configuration = null; runtimeWorld?.Dispose(); runtimeWorld = null; contentUpdates = null; memory?.Dispose(); memory = null;
        }
    }
}
