/*
 * Exercises the developer console from the keyboard and from its ConsoleButton: opening it,
 * blocking movement while it is open, and running local and server commands. The console draws
 * through OnGUI, so its output is read from the lines GUI recorded in its last pass.
 */
using Garrovan.Game.Client.Input;
using Garrovan.Game.UI.Navigation;
using UnityEngine;

namespace Garrovan.Tests.InWorld;

/// <summary>The developer console: its key, its command line and what it writes back.</summary>
public sealed class DeveloperConsoleTests : ClientScope
{
    public DeveloperConsoleTests() => StartClient();

    private static string Console => string.Join("\n", GUI.LastPass);

    [Fact]
    public void ConsoleKeyOpensItBlocksPlayAndTeleportLandsOnTheServersGround()
    {
        EnterWorld("iris");
        Run("key Backquote press");
        Assert.True(UiScreenRouter.IsOpen("game.console"));
        var before = Player.position;
        Run("key W down");
        Run("frames 20");
        Run("key W up");
        // Holding W for 20 frames must leave the player where it was while the console is open.
        Assert.Equal(before, Player.position);

        Submit("/tp 10 0 10");
        Until(() => Console.Contains("tp OK"));

        // The arguments are x, z and yaw, so /tp 10 0 10 asks for x 10, z 0 and yaw 10.
        Assert.Contains("tp requested: x=10.00 z=0.00 yaw=10.0", Console);
        Until(() => Mathf.Abs(Player.position.x - 10f) < 0.01f);
        // y is whatever height the player ended at, so the reply must report the ground the server
        // gave.
        Assert.Contains(FormattableString.Invariant($"tp OK -> x=10.00 y={Player.position.y:F2} z=0.00"), Console);
        Run("key Escape press");
        Assert.False(UiScreenRouter.IsOpen("game.console"));
        Assert.True(DesktopInputContextState.AllowsGameplayInput);
    }

    [Fact]
    public void ServerCommandShowsTheServersOutput()
    {
        EnterWorld("juno");
        Run("key Backquote press");

        Submit("/whoami");
        Until(() => Console.Contains("account=juno character=juno"));
    }

    [Theory]
    [InlineData(false, "frobnicate now", "Unknown command. Use /help.")]
    [InlineData(false, "/whoami", "server console: character is not active.")]
    [InlineData(false, "/tp 1 2", "tp: character is not active.")]
    [InlineData(true, "/tp ten 2", "Usage: tp <x> <z> [yawDegrees] | tp center")]
    public void CommandLineIsParsedAndAnswered(bool inWorld, string line, string answer)
    {
        if (inWorld) EnterWorld("kim");
        // Outside the world the console is opened with its button; in the world it is opened with
        // the Backquote key.
        Run(inWorld ? "key Backquote press" : "click ConsoleButton");

        Submit(line);

        // Each submitted line is echoed, trimmed, after "> ".
        Assert.Contains("> " + line.Trim(), Console);
        Assert.Contains(answer, Console);
    }
}
