/*
 * End-to-end tests that drive a started client through its command channel against a running
 * server, each test first calling StartClient and then EnterWorld with its own login before it
 * reads Player or the world. Movement is checked both on the local transform and in the developer
 * port's replicated entity list. A second AlterenClientRuntime in the same process plays another
 * player. Teleport types a /tp command into the developer console and waits for the position
 * before closing it. Until waits for state that arrives over later frames, so each step proceeds
 * only once the world has caught up.
 */
using Alteren.Game.Client;
using Garrovan.Game.Geo;
using UnityEngine;

namespace Garrovan.Tests.InWorld;

/// <summary>The player in the loaded world: keys and touch controls, other players, the coordinates panel and water.</summary>
public sealed class PlayTests : ClientScope
{
    [Fact]
    public void AHeldForwardKeyMovesThePlayerAndTheServerAgrees()
    {
        StartClient();
        EnterWorld("mara");
        var start = Player.position;

        Run("key W down");
        // Waits for more than 2 units of travel while W is held, so the key is released only after
        // real movement and not after a single frame.
        Until(() => (Player.position - start).magnitude > 2f);
        Run("key W up");

        // After the key is released, the server's copy of the local entity must come within 0.05
        // of the client position; waiting instead of asserting once allows for replication delay.
        ulong self = Ports.Developer.ActiveEntityId;
        Until(() => Ports.Developer.Entities.Any(e => e.EntityId == self && (e.Position - Player.position).magnitude < 0.05f));
    }

    [Fact]
    public void AnotherPlayerAppearsAsARemotePlayerAndIsSeenMoving()
    {
        StartClient();
        EnterWorld("eryn");

        // A second runtime logs in with another account, registering first. It creates a character
        // when the list arrives and selects it once it is created, and any connection failure
        // fails the test through Assert.Fail.
        using var other = new AlterenClientRuntime();
        other.ConfigureAuthEndpoint("127.0.0.1", Server.Port);
        other.CharactersReceived += _ => other.CreateCharacter("Fenn", 1, 1);
        other.CharacterCreated += created => other.SelectCharacter(created.Character.CharacterId);
        other.ConnectAndLogin("fenn", "secret-pass", true, null, Assert.Fail);
        GameObject remote = null;
        // The other runtime is pumped inside the wait so its messages are processed; its avatar on
        // this client is found by the RemotePlayer_ prefix plus its entity id.
        Until(() => { other.Pump(); return (remote = GameObject.Find("RemotePlayer_" + other.ActiveEntityId)) != null; });

        var start = remote.transform.position;
        // Each poll sends a full forward move (127) for the other player and pumps it, until its
        // remote copy here has moved more than 1 unit.
        Until(() => { other.Move(127, 0, 0f, false, false); other.Pump(); return (remote.transform.position - start).magnitude > 1f; });
    }

    [Fact]
    public void TheCoordinatesPanelShowsThePositionAfterATeleportAndF4TogglesIt()
    {
        StartClient();
        EnterWorld("tess");
        Teleport(100f, 50f);

        // Y is read back from the player because the teleport sets only X and Z; invariant
        // formatting keeps the decimal point a dot, e.g. "X: 100.0".
        Assert.Contains(FormattableString.Invariant($"label \"X: 100.0   Y: {Player.position.y:F1}   Z: 50.0"), Run("screen"));
        Run("key F4 press");
        Assert.DoesNotContain("X: 100.0", Run("screen"));
        Run("key F4 press");
        Assert.Contains("X: 100.0", Run("screen"));
    }

    [Fact]
    public void BelowSeaLevelTheWaterSurfaceIsThere()
    {
        StartClient();
        EnterWorld("wren");
        var water = WorldWaterSystem.Instance;
        Assert.False(water.IsUnderwater(Player.position));

        // With a chunk size of 512, the wait below would look for WaterChunk_3_1, since floor(2040
        // / 512) = 3 and floor(544 / 512) = 1; IsUnderwater is checked only after that chunk
        // exists.
        Teleport(2040f, 544f);

        float size = water.Definition.ChunkSize;
        Until(() => GameObject.Find($"WaterChunk_{Mathf.FloorToInt(2040f / size)}_{Mathf.FloorToInt(544f / size)}") != null);
        Assert.True(water.IsUnderwater(Player.position));
    }

    [Fact]
    public void OnAPhoneTheTouchControlsAreBuiltAndTheJoystickMovesThePlayer()
    {
        StartClient(mobile: true);
        EnterWorld("moss");
        var start = Player.position;

        Assert.StartsWith("dragged ", Run("drag MoveJoystick 250,500"));
        Assert.True((Player.position - start).magnitude > 0.1f);
    }

    [Fact]
    public void OnAPhoneTheTouchControlsStayHiddenUnderAConsoleOpenBeforeTheWorldLoads()
    {
        StartClient(mobile: true);
        // The console is open before the world loads, so the touch controls must be built hidden
        // beneath it.
        Run("click ConsoleButton");
        EnterWorld("fern");

        // The sprint button's label shows only while the controls are shown.
        Assert.DoesNotContain("\"БЕГ\"", Run("screen"));
        // Escape closes the console, and one more frame passes before the screen is read again.
        Run("key Escape press");
        Run("frames 1");
        Assert.Contains("\"БЕГ\"", Run("screen"));
    }

    /// <summary>/tp in the developer console, then the console closed once the player stands there.</summary>
    private static void Teleport(float x, float z)
    {
        // Backquote opens the developer console, where the teleport command is submitted with
        // invariant number formatting.
        Run("key Backquote press");
        Submit(FormattableString.Invariant($"/tp {x} {z}"));
        // Waits until both horizontal coordinates are within 0.01 of the target; only then does
        // Escape close the console.
        Until(() => Mathf.Abs(Player.position.x - x) < 0.01f && Mathf.Abs(Player.position.z - z) < 0.01f);
        Run("key Escape press");
    }
}
