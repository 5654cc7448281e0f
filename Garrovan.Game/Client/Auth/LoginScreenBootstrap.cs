using Garrovan.Game.Client.Application.Composition;
using Garrovan.Game.Client.Application.UI.Flow;
using Garrovan.Game.Client.Session.Ports;
using Garrovan.Game.Client.World.Ports;
using Garrovan.Game.UI.Navigation;
using UnityEngine;

namespace Garrovan.Game.Client.Auth
{
    /// <summary>
    /// Creates the login screen: a LoginController on its own object in the current scene,
    /// initialized with the session, the client settings and the screen host.
    /// </summary>
    public static class LoginScreenBootstrap
    {
        private static IWorldLifecyclePort world;
        private static IClientSessionPort session;
        private static IClientConfigurationProvider configuration;
        private static IClientScreenHost screens;
        private static LoginController current;

        public static void Configure(
            IWorldLifecyclePort worldLifecycle,
            IClientSessionPort clientSession,
            IClientConfigurationProvider clientConfiguration,
            IClientScreenHost screenHost)
        {
            world = worldLifecycle;
            session = clientSession;
            configuration = clientConfiguration;
            screens = screenHost;
        }

        /// <summary>
        /// Shows the login screen unless the session is in the world; an open one is kept. The
        /// cursor is freed for it.
        /// </summary>
        public static LoginController Show()
        {
            if (world != null && world.IsInWorld) return null;
            if (current == null)
            {
                current = new GameObject("LoginScreen").AddComponent<LoginController>();
                current.Initialize(session, configuration, screens);
            }
            UiScreenRouter.SetGameplayCursorState(CursorLockMode.None, true);
            return current;
        }
    }
}
