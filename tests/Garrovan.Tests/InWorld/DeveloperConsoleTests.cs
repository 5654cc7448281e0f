using Garrovan.Game.Client.Input;
using Garrovan.Game.UI.Navigation;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Garrovan.Tests.InWorld;

/// <summary>The developer console: its key, its command line and what it writes back.</summary>
public sealed class DeveloperConsoleTests : InWorldScope
{
    private static string Console => string.Join("\n", GUI.LastPass);

    private static void Submit(string line)
    {
        GUI.QueueTextFieldText("AlterenDevConsoleInput", line);
        Press(Key.Enter);
    }

    [Fact]
    public void ConsoleKeyOpensItAndTeleportLandsOnTheServersGround()
    {
        EnterWorld("iris");
        Press(Key.Backquote);
        Assert.True(UiScreenRouter.IsOpen("game.console"));
        Assert.False(DesktopInputContextState.AllowsGameplayInput);

        Submit("/tp 10 0 10");
        Until(() => Console.Contains("tp OK"));

        Assert.Contains("tp requested: x=10.00 z=0.00 yaw=10.0", Console);
        var entity = Ports.Developer.Entities.Single(e => e.EntityId == Ports.Developer.ActiveEntityId);
        Until(() => Mathf.Abs(entity.Position.x - 10f) < 0.01f);
        Assert.Contains(FormattableString.Invariant($"tp OK -> x=10.00 y={entity.Position.y:F2} z=0.00"), Console);
        Press(Key.Escape);
        Assert.False(UiScreenRouter.IsOpen("game.console"));
    }

    [Fact]
    public void ServerCommandShowsTheServersOutput()
    {
        EnterWorld("juno");
        Press(Key.Backquote);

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
        UiScreenRouter.Open("game.console");

        Submit(line);

        Assert.Contains("> " + line.Trim(), Console);
        Assert.Contains(answer, Console);
    }
}
