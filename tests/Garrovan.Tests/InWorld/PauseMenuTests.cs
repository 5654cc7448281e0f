/*
 * Drives the pause menu in the world with Esc and clicks, checking the panel, whether gameplay
 * input is allowed and the time scale, and that quitting writes the settings file. Settings
 * replace the pause panel as a routed screen, and Back restores it.
 */
using Garrovan.Game.Client.Application.Settings;
using Garrovan.Game.Client.Input;
using Garrovan.Game.UI.Navigation;
using UnityEngine;

namespace Garrovan.Tests.InWorld;

/// <summary>The pause menu over the world: Esc, resume, settings and quit.</summary>
public sealed class PauseMenuTests : ClientScope
{
    public PauseMenuTests() => StartClient();

    [Fact]
    public void EscapeOpensThePauseMenuAndBlocksPlayResumeCloses()
    {
        EnterWorld("lea");
        Assert.True(DesktopInputContextState.AllowsGameplayInput);

        Run("key Escape press");
        Assert.NotNull(GameObject.Find("PausePanel"));
        Assert.False(DesktopInputContextState.AllowsGameplayInput);
        // Opening the pause menu stops time; resume sets the scale back to 1.
        Assert.Equal(0f, Time.timeScale);

        Run("click pause.resumeButton");
        Assert.Null(GameObject.Find("PausePanel"));
        Assert.True(DesktopInputContextState.AllowsGameplayInput);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void SettingsOpenInPlaceOfThePanelAndBackReturnsToIt()
    {
        EnterWorld("mia");
        Run("key Escape press");

        Run("click settings.titleButton");
        Assert.True(UiScreenRouter.IsOpen("settings"));
        Assert.Null(GameObject.Find("PausePanel"));

        Run("click common.backButton");
        Assert.False(UiScreenRouter.IsOpen("settings"));
        Assert.NotNull(GameObject.Find("PausePanel"));

        // With the panel back, Esc closes the menu and gameplay input returns.
        Run("key Escape press");
        Assert.Null(GameObject.Find("PausePanel"));
        Assert.True(DesktopInputContextState.AllowsGameplayInput);
    }

    [Fact]
    public void QuitAsksThenSavesTheSettingsAndEndsTheProgram()
    {
        EnterWorld("ora");
        Run("key Escape press");
        Run("click settings.titleButton");
        // Sets the frame rate limit slider to 90 so the saved value can be told apart.
        Run("type settings.graphics.fps_limitSlider 90");
        Run("click common.applyButton");
        Run("click common.backButton");
        // Apply wrote the file; without it, what is read back is what the quit saved.
        File.Delete(GameSettingsStore.SettingsPath);

        Run("click pause.exitButton");
        // Exit only asks; the program does not end until Confirm is clicked.
        Assert.False(EngineHost.QuitRequested);
        Run("click Confirm");

        Assert.True(EngineHost.QuitRequested);
        // The file was deleted above, so it exists again only because quitting saved it.
        var saved = JsonUtility.FromJson<GameSettingsData>(File.ReadAllText(GameSettingsStore.SettingsPath));
        Assert.Equal(90, saved.Graphics.FrameRateLimit);
    }
}
