/*
 * Drives the real settings window headlessly: it seeds the settings file, loads the store, builds
 * the menu on a canvas, changes controls by their object names and checks the saved JSON, the
 * engine globals and the store. Names are localization keys with a control-type suffix, such as
 * "Slider", "Button" or "ValueBadge". Most edits only become saved values after the Apply button
 * is clicked. Each value change or click is followed by an engine frame so the UI can react before
 * the next assertion.
 */
using Garrovan.Game.Client.Application.Settings;
using Garrovan.Game.Client.Input;
using Garrovan.Game.Localization;
using Garrovan.Game.UI;
using Garrovan.Game.UI.Settings;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Garrovan.Tests.Settings;

/// <summary>
/// The settings window as the login screen builds it: a SettingsMenuController on a screen canvas,
/// shown, edited through its controls and closed with its footer buttons.
/// </summary>
public sealed class SettingsMenuTests : EngineScope
{
    private GameObject canvas;
    private SettingsMenuController menu;
    /// <summary>
    /// Counts calls of the close callback passed to the controller, so a test can tell that Back
    /// asked to close.
    /// </summary>
    private int closeRequests;

    private string SettingsFile => Path.Combine(DataPath, "game-settings.json");

    /// <summary>
    /// The order matters: the JSON is written before GameSettingsStore.Load so the store reads it,
    /// and a camera tagged MainCamera is created so that Camera.main resolves when the applier sets
    /// the field of view.
    /// </summary>
    private void Start(bool mobile = false, string settingsJson = null)
    {
        StartEngine(mobile);
        if (settingsJson != null) File.WriteAllText(SettingsFile, settingsJson);
        GameLocalization.SetLanguage("ru");
        GameSettingsStore.Load();
        new GameObject("MainCamera", typeof(Camera)).tag = "MainCamera";
        GameSettingsApplier.EnsureCreated(null);

        canvas = new GameObject("SettingsCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        UiPlatformProfile.Configure(canvas.GetComponent<CanvasScaler>());
        // The close callback both counts the request and hides the menu, so IsVisible becomes
        // false only through this path.
        menu = new SettingsMenuController(canvas.transform, () => { closeRequests++; menu.Hide(); });
        menu.Show();
        EngineHost.Frame(0.02f);
    }

    /// <summary>
    /// Searches inactive children too, and requires a component of type T because one name could be
    /// shared by objects that lack it. First throws if nothing matches.
    /// </summary>
    private T Find<T>(string name) where T : Component =>
        canvas.GetComponentsInChildren<Transform>(true).First(t => t.name == name && t.GetComponent<T>() != null).GetComponent<T>();

    private void Click(string name)
    {
        Find<Button>(name).onClick.Invoke();
        EngineHost.Frame(0.02f);
    }

    private void OpenPage(string titleKey) => Click(titleKey + "Button");

    private string Label(string buttonName) => Find<Button>(buttonName).GetComponentInChildren<Text>(true).text;

    private string HeaderTitle => Find<Image>("Header").GetComponentInChildren<Text>().text;

    /// <summary>
    /// Reads the file back from disk rather than the store, so a test sees only what Apply actually
    /// wrote.
    /// </summary>
    private static GameSettingsData SavedFile(string path) => JsonUtility.FromJson<GameSettingsData>(File.ReadAllText(path));

    [Fact]
    public void ApplySavesGraphicsAndVolumeAndSetsTheEngine()
    {
        Start();
        // Dropdown index 2 is expected to be saved as the preset name "Medium" and to set quality
        // level 2.
        Find<Dropdown>("settings.graphics.qualityDropdown").value = 2;
        Find<Slider>("settings.graphics.fps_limitSlider").value = 90f;
        Find<Slider>("settings.graphics.fovSlider").value = 95f;
        OpenPage("settings.audio.title");
        Find<Slider>("settings.audio.masterSlider").value = 0.4f;
        Click("common.applyButton");

        GameSettingsData saved = SavedFile(SettingsFile);
        Assert.Equal("Medium", saved.Graphics.QualityPresetName);
        Assert.Equal(90, saved.Graphics.FrameRateLimit);
        Assert.Equal(95f, saved.Graphics.FieldOfView);
        Assert.Equal(0.4f, saved.Audio.MasterVolume, 3);
        Assert.Equal(2, QualitySettings.GetQualityLevel());
        Assert.Equal(90, UnityEngine.Application.targetFrameRate);
        Assert.Equal(0.4f, AudioListener.volume, 3);
        Assert.Equal(95f, Camera.main.fieldOfView);
    }

    [Fact]
    public void BackWithoutApplyKeepsTheSavedFile()
    {
        Start();
        string before = File.ReadAllText(SettingsFile);
        Find<Slider>("settings.graphics.fps_limitSlider").value = 200f;
        Click("common.backButton");

        Assert.Equal(1, closeRequests);
        Assert.False(menu.IsVisible);
        Assert.Equal(before, File.ReadAllText(SettingsFile));
        // The slider was moved to 200, but the store still holds 60 because nothing was applied.
        Assert.Equal(60, GameSettingsStore.Current.Graphics.FrameRateLimit);
    }

    [Fact]
    public void ResetRestoresThePageDefaults()
    {
        // The audio values differ from their defaults, while FrameRateLimit 144 sits on another
        // page; Reset must leave it alone.
        Start(settingsJson: "{\"Audio\":{\"MasterVolume\":0.3,\"MusicVolume\":0.1},\"Graphics\":{\"FrameRateLimit\":144}}");
        OpenPage("settings.audio.title");
        Assert.Equal("30%", Find<Image>("settings.audio.masterValueBadge").GetComponentInChildren<Text>().text);
        Click("common.resetButton");
        Click("common.applyButton");

        GameSettingsData saved = SavedFile(SettingsFile);
        // Only the audio page was reset: master and music return to 1 and 0.8, and the graphics
        // value keeps 144.
        Assert.Equal(1f, saved.Audio.MasterVolume);
        Assert.Equal(0.8f, saved.Audio.MusicVolume, 3);
        Assert.Equal(144, saved.Graphics.FrameRateLimit);
        Assert.Equal("100%", Find<Image>("settings.audio.masterValueBadge").GetComponentInChildren<Text>().text);
    }

    [Fact]
    public void AFileFromBeforeTheDesktopMobileSplitIsMigrated()
    {
        // The file uses flat Controls fields. The asserts expect the mouse fields on the desktop
        // side and the touch fields under Mobile, with CameraSmoothing at 0.5 although the file
        // has no such key.
        Start(settingsJson: "{\"Controls\":{\"MouseSensitivity\":2.5,\"InvertMouseY\":true,\"TouchControlsOpacity\":0.5,\"TouchJoystickSize\":1.2}}");
        OpenPage("settings.controls.title");

        Assert.Equal(2.5f, Find<Slider>("settings.controls.mouse_sensitivitySlider").value);
        Assert.True(Find<Toggle>("settings.controls.invert_mouse_yToggle").isOn);
        Assert.Equal(0.5f, GameSettingsStore.Current.Controls.Mobile.ControlsOpacity);
        Assert.Equal(1.2f, GameSettingsStore.Current.Controls.Mobile.JoystickSize);
        Assert.Equal(0.5f, GameSettingsStore.Current.Controls.Desktop.CameraSmoothing);
    }

    [Fact]
    public void ARebindFromTheControlsPageIsSavedAndSurvivesANewLoad()
    {
        Start();
        OpenPage("settings.controls.title");
        Click("settings.controls.jump.bindingButton");
        // After the binding button is clicked it shows the press-key prompt until a key is pressed
        // and released over the next frames.
        Assert.Equal(GameLocalization.Get("settings.controls.press_key"), Label("settings.controls.jump.bindingButton"));
        Keyboard.current[Key.K].QueueState(true);
        EngineHost.Frame(0.02f);
        Keyboard.current[Key.K].QueueState(false);
        EngineHost.Frame(0.02f);

        Assert.Equal("K", Label("settings.controls.jump.bindingButton"));
        // A new process starts with the store's cache empty and reads the file.
        typeof(GameplayKeyBindingStore).GetField("bindings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        // Because the static cache was cleared, this lookup has to read the binding back from
        // storage.
        Assert.Equal(Key.K, GameKeyBindings.Get(GameBindingAction.Jump));
        // Resets the bindings so that later tests do not start with Jump on K.
        GameKeyBindings.ResetAll();
    }

    [Fact]
    public void SwitchingTheLanguageChangesTheVisibleTexts()
    {
        Start();
        Assert.Equal("Применить", Label("common.applyButton"));
        OpenPage("settings.language.title");
        // Index 1 is expected to switch the texts to English immediately, before anything is
        // applied.
        Find<Dropdown>("language.interfaceDropdown").value = 1;
        EngineHost.Frame(0.02f);

        Assert.Equal("Apply", Label("common.applyButton"));
        Assert.Equal("Language", HeaderTitle);
        // Leaving with Back and no Apply returns the language to Russian, both in GameLocalization
        // and on the labels.
        Click("common.backButton");
        Assert.Equal("ru", GameLocalization.CurrentLanguage);
        Assert.Equal("Применить", Label("common.applyButton"));
    }

    [Fact]
    public void MobileQualityAndFrameRateChoicesSurviveApply()
    {
        // VSync is on in the file, yet the 45 FPS limit must still reach targetFrameRate. Quality
        // index 1 must be saved as "Low".
        Start(mobile: true, settingsJson: "{\"Graphics\":{\"VSync\":true}}");
        Find<Dropdown>("settings.graphics.qualityDropdown").value = 1;
        Find<Slider>("settings.graphics.fps_limitSlider").value = 45f;
        Click("common.applyButton");

        Assert.Equal(1, QualitySettings.GetQualityLevel());
        Assert.Equal(45, UnityEngine.Application.targetFrameRate);
        Assert.Equal("Low", SavedFile(SettingsFile).Graphics.QualityPresetName);
    }
}
