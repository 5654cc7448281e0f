using Garrovan.Game.Client.Input;
using Garrovan.Game.UI.Navigation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Garrovan.Tests.InWorld;

/// <summary>The pause menu over the world: Esc, resume, settings, return to the menu and quit.</summary>
public sealed class PauseMenuTests : InWorldScope
{
    [Fact]
    public void EscapeOpensThePauseMenuAndBlocksPlayResumeCloses()
    {
        EnterWorld("lea");
        Assert.True(DesktopInputContextState.AllowsGameplayInput);

        Press(Key.Escape);
        Assert.True(Active("PausePanel"));
        Assert.False(DesktopInputContextState.AllowsGameplayInput);
        Assert.Equal(0f, Time.timeScale);

        Click("pause.resumeButton");
        Assert.False(Active("PausePanel"));
        Assert.True(DesktopInputContextState.AllowsGameplayInput);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void TabMovesTheFocusDownThePanelAndShiftTabBack()
    {
        EnterWorld("pia");
        Press(Key.Escape);
        Assert.Equal("pause.resumeButton", EventSystem.current.currentSelectedGameObject.name);

        Press(Key.Tab);
        Assert.Equal("settings.titleButton", EventSystem.current.currentSelectedGameObject.name);

        Keyboard.current[Key.LeftShift].QueueState(true);
        Press(Key.Tab);
        Keyboard.current[Key.LeftShift].QueueState(false);
        Assert.Equal("pause.resumeButton", EventSystem.current.currentSelectedGameObject.name);
    }

    [Fact]
    public void SettingsOpenInPlaceOfThePanelAndBackReturnsToIt()
    {
        EnterWorld("mia");
        Press(Key.Escape);

        Click("settings.titleButton");
        Assert.True(UiScreenRouter.IsOpen("settings"));
        Assert.False(Active("PausePanel"));

        Click("common.backButton");
        Assert.False(UiScreenRouter.IsOpen("settings"));
        Assert.True(Active("PausePanel"));

        Press(Key.Escape);
        Assert.False(Active("PausePanel"));
        Assert.True(DesktopInputContextState.AllowsGameplayInput);
    }

    [Fact]
    public void QuitAsksThenSavesTheSettingsAndEndsTheProgram()
    {
        EnterWorld("ora");
        Press(Key.Escape);

        Click("pause.exitButton");
        Assert.False(EngineHost.QuitRequested);
        Click("Confirm");

        Assert.True(EngineHost.QuitRequested);
        Assert.True(File.Exists(Path.Combine(DataPath, "game-settings.json")));
    }
}
