using Alteren.Game.Client;
using Alteren.Protocol;
using AlterenServer;
using Garrovan.Game.Client.Bootstrap;
using Garrovan.Game.Client.Bootstrap.Composition;
using Garrovan.Game.Client.Input;
using Garrovan.Game.Client.Loading;
using Garrovan.Game.Localization;
using UnityEngine;
using UnityPlayer;

namespace Garrovan.Tests.Start;

/// <summary>
/// The client as the program starts it (the game assembly's hooks, the scene, frames), with the
/// shipped settings pointed at an in-process server stand-in, played through the host's commands.
/// </summary>
public sealed class StartTests : IDisposable
{
    private readonly string dataPath = Path.Combine(Path.GetTempPath(), "garrovan-start-" + Guid.NewGuid().ToString("N"));
    private readonly AlterenServerHost server = new();
    private readonly DirectoryInfo content = Directory.CreateTempSubdirectory("alteren-content-");
    private AlterenClientRuntime other;

    public StartTests()
    {
        EngineHost.Reset();
        server.Start(0, 0, content.FullName);
        // The shipped settings name this machine's ports 47000 and 47080; this run's server has its own.
        var settings = Settings;
        string http = "127.0.0.1:" + server.HttpPort;
        settings.gatewayPort = server.Port;
        settings.geoBaseUrl = settings.geoBaseUrl.Replace("127.0.0.1:47080", http);
        settings.resourcesManifestUrl = settings.resourcesManifestUrl.Replace("127.0.0.1:47080", http);
        settings.mapManifestUrl = settings.mapManifestUrl.Replace("127.0.0.1:47080", http);
    }

    private static ClientRuntimeSettings Settings => ClientCompositionConfig.Load().RuntimeSettings;

    private void StartClient()
    {
        EngineHost.Start(typeof(ClientCompositionConfig).Assembly, dataPath, false);
        // The startup content check runs over the first frames.
        Until(() => Run("screen").Contains("canvas LoginCanvas"));
    }

    public void Dispose()
    {
        other?.Dispose();
        ClientApplicationComposition.ResetForTests();
        ClientRuntimeComposition.ResetForTests();
        EngineHost.Reset();
        server.Stop();
        content.Delete(true);
        if (Directory.Exists(dataPath)) Directory.Delete(dataPath, true);
    }

    [Fact]
    public void TheLoginScreenAppearsWithTheConfiguredServer()
    {
        StartClient();
        var screen = Run("screen");

        Assert.Contains("field LoginInput", screen);
        Assert.Contains("button LoginButton", screen);
        Assert.Contains("LIOR auth: 127.0.0.1:" + server.Port, screen);
    }

    [Fact]
    public void AnEmptyLoginShowsTheCodesOwnMessage()
    {
        StartClient();
        Run("click LoginButton");

        Assert.Contains(GameLocalization.Get("auth.enter_login"), Run("screen"));
    }

    [Fact]
    public void AWrongPasswordShowsTheServersRejection()
    {
        StartClient();
        Run("type LoginInput nobody");
        Run("type PasswordInput wrong-password");
        Run("click LoginButton");

        Until(() => Run("screen").Contains(nameof(RejectCode.InvalidCredentials)));
        Assert.False(GameLoadingScreen.IsVisible);
    }

    [Fact]
    public void RegisteringOpensCharacterSelectionWithNoCharacters()
    {
        StartClient();
        Register("ayla");

        var screen = Run("screen");
        Assert.DoesNotContain("canvas LoginCanvas", screen);
        Assert.DoesNotContain("button Character_", screen);
        Assert.Contains("field CharacterName", screen);
    }

    [Fact]
    public void ACreatedCharacterIsListed()
    {
        StartClient();
        Register("brin");
        Run("type CharacterName Brin");
        Run("click SubmitCreate");

        Until(() => Run("screen").Contains("button Character_"));
        Assert.Contains(GameLocalization.Format("character.selected", "Brin"), Run("screen"));
    }

    [Fact]
    public void EnteringShowsTheLoadingScreenAndBuildsTheWorldAtTheServersSpawn()
    {
        StartClient();
        EnterWorld("cato");

        Until(() => RuntimeWorldComposition.Player != null);
        Assert.True(GameLoadingScreen.IsVisible);
        Assert.DoesNotContain("canvas CharacterSelectionScreen", Run("screen"));
        Assert.True(ClientRuntimeComposition.Runtime.TryGetLastAuthoritativeRelocation(out var spawn));
        Assert.Equal(spawn.Position, RuntimeWorldComposition.Player.position);
        Assert.NotNull(GameObject.Find("MainCamera"));
        Assert.NotNull(GameObject.Find("PlayerFollowCamera"));
        Assert.True(RuntimeWorldComposition.TerrainLoader.IsLoading);
    }

    [Fact]
    public void ALoadedWorldTurnsControlOnAndLocksTheCursor()
    {
        StartClient();
        EnterWorld("dara");

        Until(() => RuntimeWorldComposition.TerrainLoader != null && RuntimeWorldComposition.TerrainLoader.IsLoaded, 30);
        HostCommands.RunFrames(1);
        Assert.False(GameLoadingScreen.IsVisible);
        Assert.True(RuntimeWorldComposition.Player.GetComponent<LocalPlayerInputBridge>().enabled);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void AFailedWorldLoadReleasesTheCharacterAndReturnsToCharacterSelection()
    {
        // No installed map, and no geo package at that address.
        Settings.contentUpdatesEnabled = false;
        Settings.geoBaseUrl = Settings.geoBaseUrl.Replace("/geo", "/missing");
        StartClient();
        var entered = false;
        ClientRuntimeComposition.Ports.Session.CharacterActivated += _ => entered = true;
        EnterWorld("hale");
        Until(() => entered);

        Until(() => Run("screen").Contains("button EnterButton \"" + GameLocalization.Get("character.enter_world") + "\"\n"), 30);
        Assert.Contains("HTTP 404", Run("screen"));
        Assert.False(GameLoadingScreen.IsVisible);
        Until(() => !ClientRuntimeComposition.Runtime.IsInWorld);
    }

    [Fact]
    public void AnotherPlayerInTheWorldAppearsAsARemotePlayer()
    {
        StartClient();
        EnterWorld("eryn");
        Until(() => RuntimeWorldComposition.Player != null);

        other = new AlterenClientRuntime();
        other.ConfigureAuthEndpoint("127.0.0.1", server.Port);
        other.CharactersReceived += _ => other.CreateCharacter("Fenn", 1, 1);
        other.CharacterCreated += created => other.SelectCharacter(created.Character.CharacterId);
        other.ConnectAndLogin("fenn", "secret-pass", true, null, Assert.Fail);

        Until(() => { other.Pump(); return other.IsInWorld && GameObject.Find("RemotePlayer_" + other.ActiveEntityId) != null; });
    }

    [Fact]
    public void ReturningToTheMenuReleasesTheCharacterAndShowsLogin()
    {
        StartClient();
        EnterWorld("gale");
        Until(() => RuntimeWorldComposition.TerrainLoader != null && RuntimeWorldComposition.TerrainLoader.IsLoaded, 30);
        Run("key Escape press");
        Run("click pause.return_to_menuButton");
        Run("click Confirm");

        Until(() => Run("screen").Contains("canvas LoginCanvas"));
        Assert.False(ClientRuntimeComposition.Runtime.IsInWorld);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
    }

    private static string Run(string command) => HostCommands.Execute(command);

    private static void Register(string login)
    {
        Run("click RegisterButton");
        Run("type RegistrationLoginInput " + login);
        Run("type RegistrationPasswordInput secret-pass");
        Run("type PasswordConfirmInput secret-pass");
        Run("click SubmitButton");
        Until(() => Run("screen").Contains("canvas CharacterSelectionScreen"));
    }

    private static void EnterWorld(string name)
    {
        Register(name);
        Run("type CharacterName " + name);
        Run("click SubmitCreate");
        Until(() => Run("screen").Contains("button Character_"));
        Run("click EnterButton");
    }

    /// <summary>Runs frames until the condition holds, at most the given seconds.</summary>
    private static void Until(Func<bool> condition, int seconds = 5)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "not reached in time");
            HostCommands.RunFrames(1);
            Thread.Sleep(2);
        }
    }
}
