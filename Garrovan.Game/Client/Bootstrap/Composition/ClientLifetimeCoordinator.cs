/*
 * Keeps four lifetime scopes (application, authenticated session, world session and scene) in step
 * with session, world-reset and scene-loading events. The constructor begins the application scope
 * and subscribes to every event. Handlers renew or end scopes and, when renewing, raise the
 * matching started event with the scope. Every handler and BeginCurrentScene is a no-op after
 * Dispose, which unsubscribes and then ends the scopes from scene outward to application.
 */
using Garrovan.Game.Client.Application.Lifetime;
using Garrovan.Game.Client.Session.Ports;
using Garrovan.Game.Client.World.Ports;
using Alteren.Protocol;
using UnityEngine.SceneManagement;

namespace Garrovan.Game.Client.Bootstrap.Composition
{
    internal sealed class ClientLifetimeCoordinator : IClientLifetimeContext, System.IDisposable
    {
        private readonly IClientSessionPort session;
        private readonly IWorldLifecyclePort world;
        private bool disposed;

        public ClientLifetimeCoordinator(IClientSessionPort session, IWorldLifecyclePort world)
        {
            this.session = session ?? throw new System.ArgumentNullException(nameof(session));
            this.world = world ?? throw new System.ArgumentNullException(nameof(world));
            // Each scope is named after its own property through nameof.
            Application = new ClientLifetimeScope(nameof(Application));
            AuthenticatedSession = new ClientLifetimeScope(nameof(AuthenticatedSession));
            WorldSession = new ClientLifetimeScope(nameof(WorldSession));
            Scene = new ClientLifetimeScope(nameof(Scene));
            Application.Begin();
            session.Authenticated += OnAuthenticated;
            session.CharacterActivated += OnCharacterActivated;
            session.CharacterReleased += OnCharacterReleased;
            session.ConnectionFailed += OnConnectionFailed;
            world.WorldReset += OnWorldReset;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        public ClientLifetimeScope Application { get; }
        public ClientLifetimeScope AuthenticatedSession { get; }
        public ClientLifetimeScope WorldSession { get; }
        public ClientLifetimeScope Scene { get; }
        public event System.Action<ClientLifetimeScope> AuthenticatedSessionStarted;
        public event System.Action<ClientLifetimeScope> WorldSessionStarted;
        public event System.Action<ClientLifetimeScope> SceneStarted;

        /// <summary>
        /// Renews the scene scope for a scene that is already loaded; construction only listens for
        /// later loads.
        /// </summary>
        public void BeginCurrentScene()
        {
            if (disposed) return;
            RenewScene();
        }

        /// <summary>
        /// Each authentication renews the authenticated scope and announces it; the world session
        /// scope is left as it is.
        /// </summary>
        private void OnAuthenticated()
        {
            if (disposed) return;
            AuthenticatedSession.Renew();
            AuthenticatedSessionStarted?.Invoke(AuthenticatedSession);
        }

        /// <summary>
        /// An activation that arrives while no authenticated scope is active begins that scope and
        /// announces it first, so subscribers see the authenticated session before the world
        /// session. Every activation then renews the world session.
        /// </summary>
        private void OnCharacterActivated(CharacterActivated _)
        {
            if (disposed) return;
            if (!AuthenticatedSession.IsActive) { AuthenticatedSession.Begin(); AuthenticatedSessionStarted?.Invoke(AuthenticatedSession); }
            WorldSession.Renew();
            WorldSessionStarted?.Invoke(WorldSession);
        }

        /// <summary>
        /// Releasing the character ends only the world session; the authenticated scope stays
        /// active.
        /// </summary>
        private void OnCharacterReleased(CharacterReleased _)
        {
            if (disposed) return;
            WorldSession.End();
        }

        private void OnWorldReset()
        {
            if (disposed) return;
            WorldSession.End();
        }

        /// <summary>
        /// Ends both session scopes, world session before authenticated session.
        /// </summary>
        private void OnConnectionFailed(string _)
        {
            if (disposed) return;
            WorldSession.End();
            AuthenticatedSession.End();
        }

        /// <summary>
        /// Runs for every scene load, additive ones included, because the load mode is ignored.
        /// </summary>
        private void OnSceneLoaded(Scene _, LoadSceneMode __)
        {
            if (disposed) return;
            RenewScene();
        }

        private void RenewScene()
        {
            Scene.Renew();
            SceneStarted?.Invoke(Scene);
        }

        /// <summary>
        /// Handlers are detached before the scopes end, so no event can renew a scope during
        /// teardown. A second call returns immediately.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            world.WorldReset -= OnWorldReset;
            session.ConnectionFailed -= OnConnectionFailed;
            session.CharacterReleased -= OnCharacterReleased;
            session.CharacterActivated -= OnCharacterActivated;
            session.Authenticated -= OnAuthenticated;
            Scene.End();
            WorldSession.End();
            AuthenticatedSession.End();
            Application.End();
        }
    }
}
