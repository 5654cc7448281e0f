/*
 * Builds the mobile graphics page with a quality dropdown, a frame-rate slider and a field-of-view
 * slider. Each control writes to settings.Graphics and applies its value to the running game at
 * once before raising changed. ResetToDefaults restores those fields, sets the frame cap to a
 * fixed 60 and hands the whole object to GameSettingsApplier.Apply.
 */
using System;
using Garrovan.Game.Client.Application.Settings;
using Garrovan.Game.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Settings
{
    internal sealed class MobileGraphicsSettingsPage : ISettingsPage
    {
        public string Id => "graphics";
        public string Title => "settings.graphics.title";

        public GameObject Build(Transform parent, GameSettingsData settings, Action changed)
        {
            var root = SettingsUiFactory.CreateVerticalContainer(parent, "MobileGraphicsPage", 0, 0, 0, 0, 12f);

            var info = SettingsUiFactory.CreateSectionCard(root.transform, "MobileGraphicsInfo", 16, 6);
            SettingsUiFactory.AddSectionTitle(info.transform, "settings.mobile_graphics.title");
            SettingsUiFactory.AddDescription(info.transform, "settings.mobile_graphics.description");

            // With no quality levels defined, a single "Default" entry keeps the dropdown from
            // being empty.
            var quality = SettingsUiFactory.AddDropdown(root.transform, "settings.graphics.quality", QualitySettings.names.Length > 0 ? QualitySettings.names : new[] { "Default" });
            // Only the shown index is clamped, not the stored level. With three levels, a saved 5
            // shows as 2 and -1 as 0; with none, it shows 0.
            quality.SetValueWithoutNotify(Mathf.Clamp(settings.Graphics.QualityLevel, 0, Mathf.Max(0, QualitySettings.names.Length - 1)));
            quality.onValueChanged.AddListener(value =>
            {
                settings.Graphics.QualityLevel = value;
                // The name is what the store and the applier match on, so it is stored as well.
                settings.Graphics.QualityPresetName = QualitySettings.names.Length > value
                    ? QualitySettings.names[value]
                    : string.Empty;
                // When only the "Default" placeholder exists, there is no real level, so nothing
                // is applied and the preset name stays empty.
                if (QualitySettings.names.Length > 0)
                {
                    GraphicsQualityRuntime.Apply(Mathf.Clamp(value, 0, QualitySettings.names.Length - 1));
                }
                changed?.Invoke();
            });

            var fpsSlider = SettingsUiFactory.AddSlider(root.transform, "settings.graphics.fps_limit", 30f, 120f, out var fpsValue);
            fpsSlider.wholeNumbers = true;
            // For display, the cap is clamped to 30–120, so a stored 144 shows as 120 FPS and 0
            // shows as 30.
            fpsSlider.value = Mathf.Clamp(settings.Graphics.FrameRateLimit, 30, 120);
            fpsValue.text = Mathf.RoundToInt(fpsSlider.value) + " FPS";
            fpsSlider.onValueChanged.AddListener(value =>
            {
                settings.Graphics.FrameRateLimit = Mathf.RoundToInt(value);
                // Stored too, or Apply would turn vSync back on and drop the cap.
                settings.Graphics.VSync = false;
                fpsValue.text = settings.Graphics.FrameRateLimit + " FPS";
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = settings.Graphics.FrameRateLimit;
                changed?.Invoke();
            });

            var fovSlider = SettingsUiFactory.AddSlider(root.transform, "settings.graphics.fov", 55f, 100f, out var fovValue);
            fovSlider.wholeNumbers = true;
            fovSlider.value = settings.Graphics.FieldOfView;
            fovValue.text = Mathf.RoundToInt(fovSlider.value) + "°";
            fovSlider.onValueChanged.AddListener(value =>
            {
                settings.Graphics.FieldOfView = value;
                fovValue.text = Mathf.RoundToInt(value) + "°";
                // Camera.main is looked up on every change. With no main camera, only the stored
                // value changes.
                var camera = Camera.main;
                if (camera != null)
                {
                    camera.fieldOfView = value;
                }
                changed?.Invoke();
            });

            SettingsUiFactory.AddDescription(root.transform, "settings.mobile_graphics.hint");
            return root;
        }

        public void ResetToDefaults(GameSettingsData settings)
        {
            var defaults = GameSettingsData.CreateDefaults().Graphics;
            settings.Graphics.QualityLevel = defaults.QualityLevel;
            settings.Graphics.QualityPresetName = defaults.QualityPresetName;
            settings.Graphics.FrameRateLimit = 60;
            settings.Graphics.FieldOfView = defaults.FieldOfView;
            // Reset leaves VSync untouched, so whatever the frame-rate slider last stored there
            // reaches the applier along with the restored fields.
            GameSettingsApplier.Apply(settings, false);
        }

    }
}
