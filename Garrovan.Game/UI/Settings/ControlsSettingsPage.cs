/*
 * Builds the controls page as five cards. The first three cover mouse, gamepad and camera values,
 * which are seeded from the working copy without notifying and written back through setter lambdas
 * that call changed after each edit. The last two hold key and gamepad rebinding rows. Their
 * binding-button labels are kept in two dictionaries that Build fills and that the capture and
 * refresh methods read. Every capture, cancel or reset refreshes all rows of its kind. Build
 * clears both dictionaries first, so building again replaces the old rows' labels instead of
 * adding duplicates.
 */
using System;
using System.Collections.Generic;
using Garrovan.Game.Client.Application.Settings;
using Garrovan.Game.Client.Input;
using Garrovan.Game.Localization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Settings
{
    /// <summary>
    /// Desktop controls. Mouse, gamepad and camera values go to the working copy and wait for
    /// Apply. Key and gamepad bindings are rebound here but stored by their own stores at once, so
    /// Back and the page reset do not undo them; they have their own reset buttons.
    /// </summary>
    internal sealed class ControlsSettingsPage : ISettingsPage
    {
        /// <summary>
        /// Binding-button text for each key action, filled by BuildKeyBindings. Add throws on a
        /// repeated key, so each definition must have its own action.
        /// </summary>
        private readonly Dictionary<GameBindingAction, Text> keyLabels =
            new Dictionary<GameBindingAction, Text>();
        /// <summary>
        /// Keyed by input action name rather than by definition, because several definitions can
        /// share one name and only the first of them gets a row.
        /// </summary>
        private readonly Dictionary<string, Text> gamepadLabels = new Dictionary<string, Text>();
        /// <summary>
        /// Found when the gamepad card is built and may be null. It is used later by the capture,
        /// reset and refresh lambdas of that build.
        /// </summary>
        private PlayerInput playerInput;

        public string Id => "controls";
        public string Title => "settings.controls.title";

        public GameObject Build(Transform parent, GameSettingsData settings, Action changed)
        {
            // Without clearing, a second Build would throw on Add for the same actions and keep
            // labels from the destroyed rows.
            keyLabels.Clear();
            gamepadLabels.Clear();
            GameObject root = SettingsUiFactory.CreateVerticalContainer(parent, "ControlsPage", 0, 0, 0, 0, 12f);
            DesktopControlsSettings desktop = settings.Controls.Desktop;
            DesktopCameraSettings camera = desktop.Camera;

            GameObject mouse = SettingsUiFactory.CreateSectionCard(root.transform, "ControlsMouseCard");
            SettingsUiFactory.AddSectionTitle(mouse.transform, "settings.controls.mouse");
            // The format string sets the shown precision: "0.00" shows 1.5 as "1.50".
            AddSlider(mouse.transform, "settings.controls.mouse_sensitivity", 0.1f, 5f,
                desktop.MouseSensitivity, "0.00", v => desktop.MouseSensitivity = v, changed);
            AddSlider(mouse.transform, "settings.controls.camera_smoothing", 0f, 1f,
                desktop.CameraSmoothing, "0.00", v => desktop.CameraSmoothing = v, changed);
            AddToggle(mouse.transform, "settings.controls.invert_mouse_x",
                desktop.InvertMouseX, v => desktop.InvertMouseX = v, changed);
            AddToggle(mouse.transform, "settings.controls.invert_mouse_y",
                desktop.InvertMouseY, v => desktop.InvertMouseY = v, changed);
            AddToggle(mouse.transform, "settings.controls.hold_to_sprint",
                desktop.HoldToSprint, v => desktop.HoldToSprint = v, changed);

            GameObject gamepad = SettingsUiFactory.CreateSectionCard(root.transform, "ControlsGamepadCard");
            SettingsUiFactory.AddSectionTitle(gamepad.transform, "settings.controls.gamepad");
            AddSlider(gamepad.transform, "settings.controls.gamepad_sensitivity", 0.1f, 5f,
                desktop.GamepadSensitivity, "0.00", v => desktop.GamepadSensitivity = v, changed);
            AddToggle(gamepad.transform, "settings.controls.gamepad_invert_y",
                desktop.GamepadInvertY, v => desktop.GamepadInvertY = v, changed);
            AddToggle(gamepad.transform, "settings.controls.gamepad_vibration",
                desktop.GamepadVibration, v => desktop.GamepadVibration = v, changed);

            GameObject cameraCard = SettingsUiFactory.CreateSectionCard(root.transform, "ControlsCameraCard");
            SettingsUiFactory.AddSectionTitle(cameraCard.transform, "settings.controls.camera");
            AddSlider(cameraCard.transform, "settings.controls.camera_distance", 2.2f, 7.5f,
                camera.Distance, "0.0", v => camera.Distance = v, changed);
            AddSlider(cameraCard.transform, "settings.controls.shoulder_offset", -1f, 1f,
                camera.ShoulderOffsetX, "0.00", v => camera.ShoulderOffsetX = v, changed);
            AddSlider(cameraCard.transform, "settings.controls.vertical_arm", 0f, 1.5f,
                camera.VerticalArmLength, "0.00", v => camera.VerticalArmLength = v, changed);
            AddSlider(cameraCard.transform, "settings.controls.camera_side", 0f, 1f,
                camera.CameraSide, "0.00", v => camera.CameraSide = v, changed);
            AddSlider(cameraCard.transform, "settings.controls.collision_radius", 0.05f, 0.5f,
                camera.CollisionRadius, "0.00", v => camera.CollisionRadius = v, changed);
            // The ranges of the two pitch sliders do not overlap: the minimum goes from -89 to -5
            // and the maximum from 5 to 89. The minimum therefore stays below the maximum whatever
            // the user picks.
            AddSlider(cameraCard.transform, "settings.controls.pitch_min", -89f, -5f,
                camera.PitchMin, "0", v => camera.PitchMin = v, changed);
            AddSlider(cameraCard.transform, "settings.controls.pitch_max", 5f, 89f,
                camera.PitchMax, "0", v => camera.PitchMax = v, changed);
            AddSlider(cameraCard.transform, "settings.controls.body_rotation", 1f, 40f,
                camera.BodyRotationSharpness, "0", v => camera.BodyRotationSharpness = v, changed);

            // The binding cards come after the three value cards, so they appear last on the page.
            BuildKeyBindings(root.transform);
            BuildGamepadBindings(root.transform);
            return root;
        }

        /// <summary>
        /// Restores the working copy's desktop controls; key and gamepad bindings keep their own
        /// reset.
        /// </summary>
        public void ResetToDefaults(GameSettingsData settings)
        {
            // Only the Desktop object is replaced. The sliders and toggles of an already built
            // page still hold the old desktop and camera objects.
            settings.Controls.Desktop = GameSettingsData.CreateDefaults().Controls.Desktop;
        }

        private void BuildKeyBindings(Transform parent)
        {
            GameObject card = SettingsUiFactory.CreateSectionCard(parent, "ControlsKeysCard");
            SettingsUiFactory.AddSectionTitle(
                card.transform,
                "settings.controls.keys",
                "settings.controls.keys_hint");
            // Every definition gets a key row, including ones that the gamepad card skips.
            foreach (GameBindingDefinition definition in GameKeyBindings.Definitions)
            {
                GameBindingAction action = definition.Action;
                Text label = AddBindingRow(
                    card.transform,
                    definition.LabelKey,
                    () => BeginKeyCapture(action),
                    () =>
                    {
                        GameKeyBindings.Reset(action, true);
                        RefreshKeyLabels();
                    });
                // This label is what RefreshKeyLabels rewrites and what BeginKeyCapture swaps for
                // the prompt.
                keyLabels.Add(action, label);
            }

            // After a full reset any row may differ, so all rows are refreshed.
            SettingsUiFactory.AddButton(card.transform, "settings.controls.reset_all", () =>
            {
                GameKeyBindings.ResetAll();
                RefreshKeyLabels();
            }, 46f);
            // The first fill happens only once every row exists.
            RefreshKeyLabels();
        }

        private void BeginKeyCapture(GameBindingAction action)
        {
            // Begin drops a running capture without calling its cancel, so the row that waited
            // for a key gets its binding back here.
            RefreshKeyLabels();
            // Only the chosen row shows the prompt; the others keep their binding names.
            Bind(keyLabels[action], "settings.controls.press_key");
            KeyRebindCapture.Begin(
                key =>
                {
                    // applyImmediately: the running PlayerInput gets the new key at once.
                    GameKeyBindings.Set(action, key, true);
                    RefreshKeyLabels();
                },
                RefreshKeyLabels);
        }

        private void RefreshKeyLabels()
        {
            // A swap changes two rows, so every row is refreshed.
            foreach (KeyValuePair<GameBindingAction, Text> pair in keyLabels)
            {
                Bind(pair.Value, GameKeyBindings.GetDisplayName(pair.Key));
            }
        }

        private void BuildGamepadBindings(Transform parent)
        {
            GameObject card = SettingsUiFactory.CreateSectionCard(parent, "ControlsGamepadBindingsCard");
            SettingsUiFactory.AddSectionTitle(card.transform, "settings.controls.gamepad_bindings");
            // Gamepad overrides live on the local player's PlayerInput, which exists only in the world.
            playerInput = UnityEngine.Object.FindAnyObjectByType<PlayerInput>();
            foreach (GameBindingDefinition definition in GameKeyBindings.Definitions)
            {
                string actionName = definition.InputActionName;
                // Rows are skipped for definitions outside PlayerInput, for an action name that
                // already has a row, and for actions that GamepadBindingOverrides says cannot be
                // rebound.
                if (!definition.IsPlayerInputBinding || gamepadLabels.ContainsKey(actionName) ||
                    !GamepadBindingOverrides.CanRebind(playerInput, actionName))
                {
                    continue;
                }

                // Move is one stick for the four movement rows.
                string labelKey = string.IsNullOrEmpty(definition.CompositePartName)
                    ? definition.LabelKey
                    : "settings.controls.move";
                Text label = AddBindingRow(
                    card.transform,
                    labelKey,
                    () => BeginGamepadCapture(actionName),
                    () =>
                    {
                        GamepadBindingOverrides.Reset(playerInput, actionName);
                        RefreshGamepadLabels();
                    });
                gamepadLabels.Add(actionName, label);
            }

            // No row qualified, so the card shows only a notice and gets no reset-all button.
            if (gamepadLabels.Count == 0)
            {
                SettingsUiFactory.AddDescription(card.transform, "settings.controls.gamepad_unavailable");
                return;
            }

            SettingsUiFactory.AddButton(card.transform, "common.reset", () =>
            {
                GamepadBindingOverrides.ResetAll(playerInput);
                RefreshGamepadLabels();
            }, 46f);
            // The first fill happens only once every gamepad row exists.
            RefreshGamepadLabels();
        }

        private void BeginGamepadCapture(string actionName)
        {
            // Puts back any row still showing the prompt from an earlier capture before this row
            // shows its own.
            RefreshGamepadLabels();
            Bind(gamepadLabels[actionName], "settings.controls.press_button");
            GamepadBindingOverrides.Begin(
                playerInput,
                actionName,
                _ => RefreshGamepadLabels(),
                RefreshGamepadLabels);
        }

        private void RefreshGamepadLabels()
        {
            foreach (KeyValuePair<string, Text> pair in gamepadLabels)
            {
                // Guards a missing PlayerInput or actions asset. FindAction with false returns
                // null instead of throwing when the name is unknown.
                InputAction action = playerInput != null && playerInput.actions != null
                    ? playerInput.actions.FindAction(pair.Key, false)
                    : null;
                // A negative index means the action has no gamepad binding, and the label is then
                // left empty.
                int index = GamepadBindingOverrides.FindGamepadBindingIndex(playerInput, pair.Key);
                Bind(pair.Value, action != null && index >= 0
                    ? action.GetBindingDisplayString(index)
                    : string.Empty);
            }
        }

        /// <summary>A row with the action's name, a button showing its binding, and a reset button.</summary>
        private static Text AddBindingRow(
            Transform parent,
            string labelKey,
            UnityEngine.Events.UnityAction rebind,
            UnityEngine.Events.UnityAction reset)
        {
            GameObject row = SettingsUiFactory.CreateSettingRow(parent, labelKey + "Row", 60f);
            Text name = SettingsUiFactory.CreateText(
                row.transform,
                labelKey,
                16,
                TextAnchor.MiddleLeft,
                FontStyle.Bold);
            // The name takes the width left in the 60-unit row, at least 290, next to a 220-wide
            // binding button and a 130-wide reset button.
            SettingsUiFactory.SetFlexible(name.gameObject, 1f);
            SettingsUiFactory.SetMinimumWidth(name.gameObject, 290f);
            // Named after the action's key, so each row's button has its own name.
            Button binding = SettingsUiFactory.AddButton(row.transform, labelKey + ".binding", rebind, 44f);
            SettingsUiFactory.SetWidth(binding.gameObject, 220f);
            Button resetButton = SettingsUiFactory.AddButton(row.transform, labelKey + ".reset", reset, 44f);
            SettingsUiFactory.SetWidth(resetButton.gameObject, 130f);
            // The reset button was created under a per-row key, so its visible text is rebound to
            // the shared reset key here.
            Bind(resetButton.GetComponentInChildren<Text>(), "common.reset");
            // The binding button's text is returned, since that is what the dictionaries keep and
            // refresh.
            return binding.GetComponentInChildren<Text>();
        }

        /// <summary>Labels keep a localization binding, so text is changed through it, not set by hand.</summary>
        private static void Bind(Text label, string keyOrText)
        {
            GameLocalizationUi.Bind(label, keyOrText);
        }

        private static void AddSlider(
            Transform parent,
            string labelKey,
            float minimum,
            float maximum,
            float value,
            string format,
            Action<float> store,
            Action changed)
        {
            Slider slider = SettingsUiFactory.AddSlider(parent, labelKey, minimum, maximum, out Text valueText);
            slider.SetValueWithoutNotify(value);
            // For example, a camera distance of 3.14159 with format "0.0" shows as "3.1".
            valueText.text = value.ToString(format);
            slider.onValueChanged.AddListener(newValue =>
            {
                store(newValue);
                valueText.text = newValue.ToString(format);
                changed?.Invoke();
            });
        }

        private static void AddToggle(
            Transform parent,
            string labelKey,
            bool value,
            Action<bool> store,
            Action changed)
        {
            Toggle toggle = SettingsUiFactory.AddToggle(parent, labelKey);
            // Seeding without notify keeps the initial state from storing itself or reporting a
            // change.
            toggle.SetIsOnWithoutNotify(value);
            toggle.onValueChanged.AddListener(newValue =>
            {
                // Toggles have no value text, so only the store and the change callback run.
                store(newValue);
                changed?.Invoke();
            });
        }
    }
}
