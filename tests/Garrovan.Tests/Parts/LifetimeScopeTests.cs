/*
 * Tests ClientLifetimeCoordinator and ClientLifetimeScope: nested scopes for the application, the
 * authenticated session, the world session and the scene, each of which runs its registered
 * callbacks when it ends. Ports raises session events on demand, so a test drives login,
 * activation, release and connection loss directly, and records callback order in log.
 * Coordinator() resets the engine host and builds the coordinator before starting it, so the
 * coordinator sees the first scene load. Later scene changes are made with SceneManager.LoadScene
 * followed by one engine frame.
 */
using Alteren.Protocol;
using Garrovan.Game.Client.Application.Lifetime;
using Garrovan.Game.Client.Bootstrap.Composition;
using Garrovan.Game.Client.Session.Ports;
using Garrovan.Game.Client.World.Ports;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Garrovan.Tests.Parts;

public sealed class LifetimeScopeTests : EngineScope
{
    /// <summary>
    /// Implements the session and world ports with no network behind them; only the four helpers at
    /// the end raise events, with null payloads for activation and release and "lost" for the
    /// failure.
    /// </summary>
    private sealed class Ports : IClientSessionPort, IWorldLifecyclePort
    {
        public bool IsInWorld => false;
        public AlterenClientState State => AlterenClientState.Disconnected;
        public string AuthEndpoint => "";
        public string NetworkStage => "";
        public event Action<string> StatusChanged;
        public event Action Authenticated;
        public event Action<CharacterListResult> CharactersReceived;
        public event Action<CharacterCreated> CharacterCreated;
        public event Action<CharacterActivated> CharacterActivated;
        public event Action<CharacterReleased> CharacterReleased;
        public event Action<AlterenRejection> RequestRejected;
        public event Action<string> ConnectionFailed;
        public event Action WorldReset;
        public void ConfigureAuthEndpoint(string host, int port) { }
        public void ConnectAndLogin(string login, string password, bool registerFirst, Action completed, Action<string> failed) { }
        public void SelectCharacter(ulong characterId) { }
        public void CreateCharacter(string name, ushort raceId = 1, ushort classId = 1) { }
        public void ReleaseCharacter() { }
        public void Authenticate() => Authenticated?.Invoke();
        public void Activate() => CharacterActivated?.Invoke(null);
        public void Release() => CharacterReleased?.Invoke(null);
        public void Fail() => ConnectionFailed?.Invoke("lost");
    }

    private readonly Ports ports = new Ports();
    private readonly List<string> log = new List<string>();

    private ClientLifetimeCoordinator Coordinator()
    {
        EngineHost.Reset();
        // Built before the scene opens, as the BeforeSceneLoad hook does.
        var coordinator = new ClientLifetimeCoordinator(ports, ports);
        EngineHost.Start(typeof(EngineScope).Assembly, DataPath, false);
        return coordinator;
    }

    [Fact]
    public void Scene_load_renews_the_scene_scope_and_disposes_what_the_old_scene_registered()
    {
        var lifetimes = Coordinator();
        Assert.True(lifetimes.Application.IsActive);
        // The first scene, opened by the engine start, is generation 1; loading GameScene runs the
        // old scene's callbacks and begins generation 2.
        Assert.Equal(1u, lifetimes.Scene.Generation);
        lifetimes.Scene.Register(() => log.Add("scene 1"));

        SceneManager.LoadScene("GameScene");
        EngineHost.Frame(0.02f);

        Assert.Equal(new[] { "scene 1" }, log);
        Assert.Equal(2u, lifetimes.Scene.Generation);
        Assert.True(lifetimes.Scene.IsActive);
    }

    [Fact]
    public void Connection_failure_ends_the_world_before_the_login_and_each_in_reverse_order()
    {
        var lifetimes = Coordinator();
        ports.Authenticate();
        ports.Activate();
        lifetimes.AuthenticatedSession.Register(() => log.Add("auth"));
        lifetimes.WorldSession.Register(() => log.Add("world first"));
        lifetimes.WorldSession.Register(() => log.Add("world second"));

        // With both login and world active, the failure ends the world scope first, running its
        // callbacks newest first, and then the login scope, while the application scope stays
        // active.
        ports.Fail();

        Assert.Equal(new[] { "world second", "world first", "auth" }, log);
        Assert.False(lifetimes.WorldSession.IsActive);
        Assert.False(lifetimes.AuthenticatedSession.IsActive);
        Assert.True(lifetimes.Application.IsActive);
    }

    [Fact]
    public void Activation_without_login_opens_the_login_scope_and_a_second_activation_renews_the_world()
    {
        var lifetimes = Coordinator();
        lifetimes.WorldSessionStarted += scope => log.Add("started " + scope.Generation);

        // Activation with no login first opens the authenticated scope and starts world generation
        // 1. A second activation ends world 1 and starts generation 2, and the release then ends
        // world 2 without ending the login. Only "ended 1" shows because nothing was registered on
        // generation 2.
        ports.Activate();
        Assert.True(lifetimes.AuthenticatedSession.IsActive);
        lifetimes.WorldSession.Register(() => log.Add("ended 1"));
        ports.Activate();
        ports.Release();

        Assert.Equal(new[] { "started 1", "ended 1", "started 2" }, log);
        Assert.False(lifetimes.WorldSession.IsActive);
        Assert.True(lifetimes.AuthenticatedSession.IsActive);
    }

    [Fact]
    public void Dispose_ends_scopes_innermost_first_and_stops_listening()
    {
        var lifetimes = Coordinator();
        ports.Activate();
        lifetimes.Application.Register(() => log.Add("application"));
        lifetimes.AuthenticatedSession.Register(() => log.Add("auth"));
        lifetimes.WorldSession.Register(() => log.Add("world"));
        lifetimes.Scene.Register(() => log.Add("scene"));

        // The second Dispose adds nothing to the log. After disposal, neither an activation nor a
        // scene load starts a scope, and the scopes have ended in the order scene, world, login,
        // application.
        lifetimes.Dispose();
        lifetimes.Dispose();
        ports.Activate();
        SceneManager.LoadScene("GameScene");
        EngineHost.Frame(0.02f);

        Assert.Equal(new[] { "scene", "world", "auth", "application" }, log);
        Assert.False(lifetimes.Scene.IsActive || lifetimes.WorldSession.IsActive);
    }

    [Fact]
    public void Scope_reentry_rules_hold_across_begin_and_end()
    {
        var scope = new ClientLifetimeScope("Test");
        // A callback registered while the scope is inactive is not kept for the end; it appears in
        // the log ahead of everything else.
        scope.Register(() => log.Add("while inactive"));
        scope.Begin();
        // Begin on a scope that is already active throws.
        Assert.Throws<InvalidOperationException>(scope.Begin);

        var early = scope.Register(() => log.Add("early"));
        // A throwing callback neither stops the others at End nor lets its exception leave End.
        scope.Register(() => throw new InvalidOperationException("broken"));
        scope.Register(() => log.Add("kept"));
        // A callback registered from the Ending handler still runs in the same End, ahead of
        // "kept", because callbacks run newest first.
        scope.Ending += _ => scope.Register(() => log.Add("from ending"));
        // Disposing a registration runs its callback right away, only once even if disposed twice,
        // and removes it from what End will run.
        early.Dispose();
        early.Dispose();
        scope.End();
        scope.Begin();

        Assert.Equal(new[] { "while inactive", "early", "from ending", "kept" }, log);
        // Beginning again gives generation 2, with no registrations carried over.
        Assert.Equal(2u, scope.Generation);
        Assert.Equal(0, scope.RegistrationCount);
    }
}
