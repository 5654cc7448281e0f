/*
 * Builds a pause overlay at runtime and drives its opening and closing through UiScreenRouter
 * under the "pause" layer id, keeping one live instance in a static field. Awake builds the canvas
 * and panel, registers the layer with ApplyPauseVisibility as its visibility callback, then forces
 * everything closed. The settings screen is created on first use on the same canvas and registered
 * as a second "settings" layer, whose callback hides the pause panel while settings show and
 * restores it on return. Other buttons open the console layer, or ask for confirmation before
 * reloading the game scene or saving settings and quitting.
 */
using System;
using Garrovan.Game.Client.Application.Settings;
using Garrovan.Game.UI;
using Garrovan.Game.UI.Navigation;
using Garrovan.Game.UI.Settings;
using Garrovan.Game.Client.Input;
using Garrovan.Game.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// The low execution order runs this Awake before scripts with a higher order, so the static
/// instance and the "pause" layer exist before their Awake runs.
/// </summary>
[DefaultExecutionOrder(-9000)]
public sealed class PauseMenuController : MonoBehaviour
{
    private const string GameSceneName = "GameScene";
    /// <summary>
    /// Shared by the static members; cleared in OnDestroy only when it still points at this object.
    /// </summary>
    private static PauseMenuController instance;

    private Canvas canvas;
    private GameObject canvasObject;
    private GameObject pausePanel;
    private Text diagnosticText;
    private SettingsMenuController settingsMenu;
    /// <summary>
    /// Stays false when building or registering threw, which makes SetOpen, OpenSettings and
    /// OpenDeveloperConsole do nothing.
    /// </summary>
    private bool initialized;
    private bool isOpen;
    /// <summary>
    /// Set on the first confirmed return so a repeated confirmation cannot load the scene twice;
    /// ForceClosedState clears it.
    /// </summary>
    private bool returningToLogin;
    private CursorLockMode previousCursorLock;
    private bool previousCursorVisible;
    private UiLayerHandle pauseLayer;
    private UiLayerHandle settingsLayer;
    private Button defaultPauseButton;

    /// <summary>
    /// Reports false when no instance is alive, not only when the menu is shut.
    /// </summary>
    public static bool IsOpen => instance != null && instance.isOpen;
    /// <summary>
    /// Read from the settings store on every access, so a changed sensitivity takes effect without
    /// copying it here.
    /// </summary>
    public static float MouseSensitivity => GameSettingsStore.Current.Controls.Desktop.MouseSensitivity;

    private void Awake()
    {
        // A second controller removes its own GameObject and returns before it can replace the
        // instance or build a second canvas.
        if (instance != null && instance != this)
        {
            Debug.LogWarning("Duplicate PauseMenuController destroyed.", this);
            Destroy(gameObject);
            return;
        }

        instance = this;

        try
        {
            BuildInterface();
            // The resume button is passed only if it was created, so the router gets null rather
            // than a destroyed reference.
            pauseLayer = UiScreenRouter.Register("pause", UiLayerOptions.FullscreenMenu, ApplyPauseVisibility, null, defaultPauseButton != null ? defaultPauseButton.gameObject : null);
            initialized = true;
            // Runs after initialized is set, so the layers are closed through the router and the
            // canvas starts hidden.
            ForceClosedState();
            Debug.Log("Pause menu constructed and left closed.", this);
        }
        catch (Exception ex)
        {
            initialized = false;
            Debug.LogError("Pause menu initialization failed:\n" + ex, this);

            // A half-built canvas is hidden so a partial menu does not stay on screen.
            if (canvasObject != null)
            {
                canvasObject.SetActive(false);
            }
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }

        // The settings handle is null unless settings were opened at least once.
        settingsLayer?.Dispose();
        pauseLayer?.Dispose();
    }
    private void Update()
    {
    }

    /// <summary>
    /// Settings close before pause so no settings layer is left open over a closed pause layer;
    /// without a registered pause layer the panel is hidden directly.
    /// </summary>
    public void ForceClosedState()
    {
        returningToLogin = false;

        if (settingsLayer != null)
        {
            UiScreenRouter.Close(settingsLayer.Id);
        }

        if (pauseLayer != null)
        {
            UiScreenRouter.Close(pauseLayer.Id);
        }
        else
        {
            ApplyPauseVisibility(false);
        }
    }

    public void Resume()
    {
        UiScreenRouter.Close("pause");
    }

    public static void ToggleFromMobile()
    {
        if (instance != null)
        {
            UiScreenRouter.Toggle("pause");
        }
    }

    private void SetOpen(bool value, bool restoreCursor)
    {
        if (!initialized)
        {
            return;
        }

        if (value)
        {
            UiScreenRouter.Open("pause");
        }
        else
        {
            UiScreenRouter.Close("pause");
        }
    }

    /// <summary>
    /// isOpen is recorded before the null check, so IsOpen follows the router even when the UI is
    /// missing. On open, the panel stays hidden while settings are already open so settings remain
    /// in front.
    /// </summary>
    private void ApplyPauseVisibility(bool value)
    {
        isOpen = value;

        if (canvasObject == null || pausePanel == null)
        {
            return;
        }

        if (value)
        {
            canvasObject.SetActive(true);
            pausePanel.SetActive(settingsLayer == null || !settingsLayer.IsOpen);
            SetDiagnostic(string.Empty, false);
            return;
        }

        // Closing pause also closes settings, since both share this canvas and settings cannot
        // stand alone.
        if (settingsLayer != null && settingsLayer.IsOpen)
        {
            UiScreenRouter.Close(settingsLayer.Id);
        }

        pausePanel.SetActive(false);
        canvasObject.SetActive(false);
    }

    private void OpenDeveloperConsole()
    {
        if (!initialized)
        {
            return;
        }

        // Pause closes before the console opens, so the two never show together.
        UiScreenRouter.Close("pause");
        UiScreenRouter.Open("game.console");
    }

    private void OpenSettings()
    {
        if (!initialized)
        {
            return;
        }

        try
        {
            // The settings controller and its layer are created once, on the first open, and then
            // reused.
            if (settingsMenu == null)
            {
                settingsMenu = new SettingsMenuController(canvasObject.transform, ReturnFromSettings);
                settingsLayer = UiScreenRouter.Register("settings", new UiLayerOptions(true, true, true, true, false), ApplySettingsVisibility, ReturnFromSettings, null);
            }

            UiScreenRouter.Open("settings");

            if (EventSystem.current != null)
            {
                // Clearing the selection keeps a pause button from staying highlighted behind the
                // settings screen.
                EventSystem.current.SetSelectedGameObject(null);
            }

            SetDiagnostic(string.Empty, false);
        }
        catch (Exception ex)
        {
            // On failure the settings UI is hidden and the pause panel shown again with the
            // localized exception type and message.
            if (settingsMenu != null)
            {
                settingsMenu.Hide();
            }

            pausePanel.SetActive(true);
            SetDiagnostic(GameLocalization.Format("pause.settings_open_failed", ex.GetType().Name + ": " + ex.Message), true);
            Debug.LogError("Settings menu initialization failed:\n" + ex, this);
        }
    }

    /// <summary>
    /// Used as the settings menu's return action and as the router's back action. When the layer is
    /// open, closing goes through the router, which ends in ApplySettingsVisibility; otherwise the
    /// menu is hidden directly.
    /// </summary>
    private void ReturnFromSettings()
    {
        if (settingsLayer != null && settingsLayer.IsOpen)
        {
            UiScreenRouter.Close(settingsLayer.Id);
            return;
        }

        ApplySettingsVisibility(false);
    }

    /// <summary>
    /// Does nothing before the settings menu exists. On hide, the pause panel comes back only if
    /// pause is still open, so closing pause and settings together leaves the canvas off.
    /// </summary>
    private void ApplySettingsVisibility(bool value)
    {
        if (settingsMenu == null)
        {
            return;
        }

        if (value)
        {
            canvasObject.SetActive(true);
            pausePanel.SetActive(false);
            settingsMenu.Show();
        }
        else
        {
            settingsMenu.Hide();

            if (isOpen)
            {
                canvasObject.SetActive(true);
                pausePanel.SetActive(true);
            }
        }

        SetDiagnostic(string.Empty, false);
    }

    private void ConfirmReturnToLogin()
    {
        UiConfirmationDialog.Show("dialog.exit_to_menu.title", "dialog.exit_to_menu.message", ReturnToLogin, null);
    }

    /// <summary>
    /// Buttons are disabled and every layer closed before the cursor is freed and the game scene
    /// reloaded, so no click reaches the menu while the scene changes.
    /// </summary>
    private void ReturnToLogin()
    {
        if (returningToLogin)
        {
            return;
        }

        returningToLogin = true;
        SetButtonsInteractable(false);
        UiScreenRouter.CloseAll();

        ChatInputCapture.Reset();
        UiScreenRouter.SetGameplayCursorState(CursorLockMode.None, true);
        UnityEngine.SceneManagement.SceneManager.LoadScene(GameSceneName);
    }

    private static void ConfirmQuitGame()
    {
        UiConfirmationDialog.Show("dialog.exit_game.title", "dialog.exit_game.message", QuitGame, null);
    }

    /// <summary>
    /// Settings are saved before the layers close and the application quits.
    /// </summary>
    private static void QuitGame()
    {
        GameSettingsStore.Save(GameSettingsStore.Current);
        UiScreenRouter.CloseAll();
        Application.Quit();
    }

    /// <summary>
    /// An event system is ensured before any button is made. The canvas starts inactive, and a
    /// sorting order of 30000 draws it above overlay canvases with a lower order.
    /// </summary>
    private void BuildInterface()
    {
        EnsureEventSystem();

        canvasObject = new GameObject(
            "PauseMenuCanvas",
            typeof(RectTransform),
            typeof(Canvas),
            typeof(CanvasScaler),
            typeof(GraphicRaycaster));

        canvasObject.transform.SetParent(transform, false);
        canvasObject.SetActive(false);

        canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 30000;

        CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
        UiPlatformProfile.Configure(scaler);

        // A full-screen black image at 0.74 alpha darkens the game behind the menu.
        Image dim = SettingsUiFactory.CreateImage(canvasObject.transform, "Dim", new Color(0f, 0f, 0f, 0.74f));
        SettingsUiFactory.Stretch(dim.rectTransform);
        RectTransform safeArea = UiSafeArea.Create(canvasObject.transform, "SafeArea");

        pausePanel = CreatePausePanel(safeArea);
        pausePanel.SetActive(false);
    }

    /// <summary>
    /// Creates a fixed-size card centered on its parent, with a vertical layout that sets child
    /// widths but leaves each child its own height.
    /// </summary>
    private GameObject CreatePausePanel(Transform parent)
    {
        Image panel = SettingsUiFactory.CreateImage(parent, "PausePanel", SettingsUiFactory.CardColor);
        RectTransform rectTransform = panel.rectTransform;
        rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        rectTransform.pivot = new Vector2(0.5f, 0.5f);
        rectTransform.sizeDelta = UiPlatformProfile.PauseMenuSize;
        rectTransform.anchoredPosition = Vector2.zero;

        VerticalLayoutGroup layout = panel.gameObject.AddComponent<VerticalLayoutGroup>();
        // On desktop this gives 46 px side padding, 42 px top and bottom padding and 14 px
        // spacing; on mobile it gives 32, 28 and 10.
        int horizontalPadding = UiPlatformProfile.IsMobile ? 32 : 46;
        int verticalPadding = UiPlatformProfile.IsMobile ? 28 : 42;
        layout.padding = new RectOffset(horizontalPadding, horizontalPadding, verticalPadding, verticalPadding);
        layout.spacing = UiPlatformProfile.IsMobile ? 10f : 14f;
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = false;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        Text title = SettingsUiFactory.AddHeader(panel.transform, "pause.title", 38);
        title.alignment = TextAnchor.MiddleCenter;

        Text subtitle = SettingsUiFactory.AddDescription(panel.transform, "GARROVAN GAME");
        subtitle.alignment = TextAnchor.MiddleCenter;

        SettingsUiFactory.AddSpacer(panel.transform, 16f);

        // Kept as the resume button, which Awake hands to the router as the pause layer's default
        // button.
        defaultPauseButton = SettingsUiFactory.AddButton(panel.transform, "pause.resume", Resume, UiPlatformProfile.ButtonHeight);
        SettingsUiFactory.AddButton(panel.transform, "settings.title", OpenSettings, UiPlatformProfile.ButtonHeight);
        SettingsUiFactory.AddButton(panel.transform, "console.title", OpenDeveloperConsole, UiPlatformProfile.ButtonHeight);
        SettingsUiFactory.AddButton(panel.transform, "pause.return_to_menu", ConfirmReturnToLogin, UiPlatformProfile.ButtonHeight);
        SettingsUiFactory.AddButton(panel.transform, "pause.exit", ConfirmQuitGame, UiPlatformProfile.ButtonHeight);

        // A hidden 62 px line in red, shown only by SetDiagnostic with visible true after a
        // settings failure.
        diagnosticText = SettingsUiFactory.AddDescription(panel.transform, string.Empty);
        diagnosticText.alignment = TextAnchor.MiddleCenter;
        diagnosticText.fontSize = 13;
        diagnosticText.color = new Color(1f, 0.40f, 0.35f, 1f);
        SettingsUiFactory.SetHeight(diagnosticText.gameObject, 62f);
        diagnosticText.gameObject.SetActive(false);

        Text resumeHint = SettingsUiFactory.AddDescription(panel.transform, "pause.resume_hint");
        resumeHint.alignment = TextAnchor.MiddleCenter;
        return panel.gameObject;
    }

    private void SetDiagnostic(string message, bool visible)
    {
        if (diagnosticText == null)
        {
            return;
        }

        // A null message is stored as empty text.
        diagnosticText.text = message ?? string.Empty;
        diagnosticText.gameObject.SetActive(visible);
    }

    private void SetButtonsInteractable(bool value)
    {
        if (canvas == null)
        {
            return;
        }

        // Inactive children are included, so buttons in a hidden settings menu on this canvas are
        // changed too.
        Button[] buttons = canvas.GetComponentsInChildren<Button>(true);

        for (int i = 0; i < buttons.Length; i++)
        {
            buttons[i].interactable = value;
        }
    }

    private static bool EscapePressed()
    {
        return Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame;
    }

    /// <summary>
    /// Only creates an EventSystem, using the Input System UI module, when none exists in the
    /// loaded scenes.
    /// </summary>
    private static void EnsureEventSystem()
    {
        if (FindAnyObjectByType<EventSystem>() != null)
        {
            return;
        }

        GameObject eventSystem = new GameObject("EventSystem", typeof(EventSystem));
        eventSystem.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
    }
}
