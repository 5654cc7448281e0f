/*
 * Starts the whole client against a local server and drives it through Run text commands: "screen"
 * returns a text dump of the visible UI, while the others type, click and press keys. Until polls
 * a condition while the client runs, so checks of asynchronous server replies wait instead of
 * failing at once. Helpers such as Register, Enter and EnterWorld carry a named account through
 * the flow, and each test starts from login and checks the UI text and the runtime state.
 */
using System.Net;
using System.Net.Sockets;
using Alteren.Protocol;
using AlterenServer;
using Garrovan.Game.Client.Bootstrap;
using Garrovan.Game.Client.Bootstrap.Composition;
using Garrovan.Game.Client.Input;
using Garrovan.Game.Client.Loading;
using Garrovan.Game.Localization;
using UnityEngine;

namespace Garrovan.Tests.Start;

/// <summary>The client as the program starts it, from the login screen into the world and back.</summary>
public sealed class StartTests : ClientScope
{
    [Fact]
    public void TheLoginScreenAppearsWithTheConfiguredServer()
    {
        StartClient();
        var screen = Run("screen");

        Assert.Contains("field LoginInput", screen);
        Assert.Contains("button LoginButton", screen);
        // The dump has to show the auth address, built from the port the test server is listening
        // on.
        Assert.Contains("LIOR auth: 127.0.0.1:" + Server.Port, screen);
    }

    [Fact]
    public void AnEmptyLoginShowsTheCodesOwnMessage()
    {
        StartClient();
        Run("click LoginButton");

        // An empty login is refused on the client with the localized auth.enter_login text.
        Assert.Contains(GameLocalization.Get("auth.enter_login"), Run("screen"));
    }

    [Fact]
    public void AWrongPasswordSubmittedWithEnterShowsTheServersRejection()
    {
        StartClient();
        Run("type LoginInput nobody");
        Run("type PasswordInput wrong-password");
        Run("key Enter press");

        // The rejection code's name must appear on screen, and the loading screen must not have
        // been shown.
        Until(() => Run("screen").Contains(nameof(RejectCode.InvalidCredentials)));
        Assert.False(GameLoadingScreen.IsVisible);
    }

    [Fact]
    public void AnUnansweredLoginIsResentUntilTheServerAnswers()
    {
        int port;
        // Binds a socket to port 0 to get a free port and releases it at once, so the late server
        // can take that port.
        using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)socket.Client.LocalEndPoint).Port;
        Settings.gatewayPort = port;
        StartClient();
        using var late = new AlterenServerHost();
        // The server only starts after half a second, so the first login attempts go unanswered.
        // Register can succeed only if the client sends again.
        _ = Task.Delay(500).ContinueWith(_ => late.Start(port, 0, Path.Combine(ContentPath, "late")));

        Register("cato");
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
    public void ARememberedLoginIsFilledAfterARestartAndItsPasswordIsNotKept()
    {
        StartClient();
        Register("finn");
        RestartClient();

        Assert.Contains("field LoginInput \"finn\"", Run("screen"));
        // The saved prefs file must not contain the password text.
        Assert.DoesNotContain("secret-pass", File.ReadAllText(Path.Combine(DataPath, "PlayerPrefs.json")));
    }

    [Fact]
    public void ACreatedCharacterIsListed()
    {
        StartClient();
        Register("brin");
        Run("type CharacterName Brin");
        Run("click SubmitCreate");

        // A Character_ button only appears once the server confirms that the character was
        // created.
        Until(() => Run("screen").Contains("button Character_"));
        Assert.Contains(GameLocalization.Format("character.selected", "Brin"), Run("screen"));
    }

    [Fact]
    public void EnteringShowsTheLoadingScreenAndBuildsTheWorldAtTheServersSpawn()
    {
        StartClient();
        Enter("cato");

        Until(() => Player != null);
        Assert.True(GameLoadingScreen.IsVisible);
        Assert.DoesNotContain("canvas CharacterSelectionScreen", Run("screen"));
        // The player's position must match the last authoritative relocation the runtime received.
        Assert.True(ClientRuntimeComposition.Runtime.TryGetLastAuthoritativeRelocation(out var spawn));
        Assert.Equal(spawn.Position, Player.position);
        Assert.NotNull(GameObject.Find("MainCamera"));
        Assert.NotNull(GameObject.Find("PlayerFollowCamera"));
        Assert.True(RuntimeWorldComposition.TerrainLoader.IsLoading);
    }

    [Fact]
    public void ALoadedWorldTurnsControlOnAndLocksTheCursor()
    {
        StartClient();
        EnterWorld("dara");

        Assert.False(GameLoadingScreen.IsVisible);
        Assert.True(Player.GetComponent<LocalPlayerInputBridge>().enabled);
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
        // Subscribed before Enter so the activation event cannot be missed; the failure path is
        // only meaningful after the character became active.
        Ports.Session.CharacterActivated += _ => entered = true;
        Enter("hale");
        Until(() => entered);

        // Waits with a longer limit of 30. The trailing newline requires the button label to be
        // exactly the enter-world text.
        Until(() => Run("screen").Contains("button EnterButton \"" + GameLocalization.Get("character.enter_world") + "\"\n"), 30);
        Assert.Contains("HTTP 404", Run("screen"));
        Assert.False(GameLoadingScreen.IsVisible);
        // The runtime may leave the world after the UI has already returned, so this check polls
        // too.
        Until(() => !ClientRuntimeComposition.Runtime.IsInWorld);
    }

    [Fact]
    public void ReturningToTheMenuReleasesTheCharacterAndShowsLogin()
    {
        StartClient();
        EnterWorld("gale");
        Run("key Escape press");
        Run("click pause.return_to_menuButton");
        // Return to menu asks for confirmation first, so Confirm has to be clicked before the
        // login canvas appears.
        Run("click Confirm");

        Until(() => Run("screen").Contains("canvas LoginCanvas"));
        Assert.False(ClientRuntimeComposition.Runtime.IsInWorld);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
    }
}
