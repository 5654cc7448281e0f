/*
 * Builds the mobile controls page from three cards: an info card, a camera card and a layout card,
 * with each control bound to one field of workingCopy.Controls.Mobile. Every control is seeded
 * from the working copy before its listener is attached. Each listener then writes the new value
 * back, refreshes its label where there is one and raises changed. ResetToDefaults copies the
 * mobile fields from a freshly built default settings object, but it neither rebuilds nor
 * refreshes the controls already on screen.
 */
using System;
using Garrovan.Game.Client.Application.Settings;
using Garrovan.Game.Localization;
using UnityEngine;

namespace Garrovan.Game.UI.Settings
{
    internal sealed class MobileControlsSettingsPage : ISettingsPage
    {
        public string Id => "controls";
        public string Title => "settings.controls.title";

        public GameObject Build(Transform parent, GameSettingsData workingCopy, Action changed)
        {
            var root = SettingsUiFactory.CreateVerticalContainer(parent, "MobileControlsPage", 0, 0, 0, 0, 12f);

            var info = SettingsUiFactory.CreateSectionCard(root.transform, "MobileControlsInfo", 16, 6);
            SettingsUiFactory.AddSectionTitle(info.transform, "settings.mobile_controls.title");
            SettingsUiFactory.AddDescription(info.transform, "settings.mobile_controls.description");

            var camera = SettingsUiFactory.CreateSectionCard(root.transform, "MobileCameraCard", 16, 8f);
            SettingsUiFactory.AddSectionTitle(camera.transform, "settings.mobile_controls.camera");
            // The 0.25 to 2.5 range limits what can be picked, and assigning a stored value
            // outside it is clamped by the slider. The working copy keeps the unclamped value
            // until the slider is moved.
            var lookSlider = SettingsUiFactory.AddSlider(camera.transform, "settings.mobile_controls.look_sensitivity", 0.25f, 2.5f, out var lookValue);
            // The value is assigned before the listener is attached, so seeding does not write
            // back or fire changed. For the same reason, the label has to be filled by hand here.
            lookSlider.value = workingCopy.Controls.Mobile.LookSensitivity;
            lookValue.text = lookSlider.value.ToString("0.00");
            lookSlider.onValueChanged.AddListener(value =>
            {
                workingCopy.Controls.Mobile.LookSensitivity = value;
                lookValue.text = value.ToString("0.00");
                changed?.Invoke();
            });
            var distanceSlider = SettingsUiFactory.AddSlider(camera.transform, "settings.mobile_controls.camera_distance", 2.5f, 6f, out var distanceValue);
            distanceSlider.value = workingCopy.Controls.Mobile.Camera.Distance;
            // A distance of 3.5 shows as "3.5 m"; the decimal separator follows the current
            // culture.
            distanceValue.text = distanceSlider.value.ToString("0.0") + " m";
            distanceSlider.onValueChanged.AddListener(value =>
            {
                workingCopy.Controls.Mobile.Camera.Distance = value;
                distanceValue.text = value.ToString("0.0") + " m";
                changed?.Invoke();
            });
            var aimAssist = SettingsUiFactory.AddToggle(camera.transform, "settings.mobile_controls.aim_assist");
            // SetIsOnWithoutNotify keeps seeding from firing the listener, as the slider ordering
            // does above.
            aimAssist.SetIsOnWithoutNotify(workingCopy.Controls.Mobile.AimAssist);
            aimAssist.onValueChanged.AddListener(value =>
            {
                workingCopy.Controls.Mobile.AimAssist = value;
                changed?.Invoke();
            });

            var layout = SettingsUiFactory.CreateSectionCard(root.transform, "MobileLayoutCard", 16, 8f);
            SettingsUiFactory.AddSectionTitle(layout.transform, "settings.mobile_controls.layout");
            var scaleSlider = SettingsUiFactory.AddSlider(layout.transform, "settings.mobile_controls.joystick_size", 0.7f, 1.5f, out var scaleValue);
            scaleSlider.value = workingCopy.Controls.Mobile.JoystickSize;
            // The scale shows as a rounded percentage, so 0.7 reads as 70% and 1.25 as 125%.
            scaleValue.text = Mathf.RoundToInt(scaleSlider.value * 100f) + "%";
            scaleSlider.onValueChanged.AddListener(value =>
            {
                workingCopy.Controls.Mobile.JoystickSize = value;
                scaleValue.text = Mathf.RoundToInt(value * 100f) + "%";
                changed?.Invoke();
            });
            var opacitySlider = SettingsUiFactory.AddSlider(layout.transform, "settings.mobile_controls.opacity", 0.3f, 1f, out var opacityValue);
            opacitySlider.value = workingCopy.Controls.Mobile.ControlsOpacity;
            opacityValue.text = Mathf.RoundToInt(opacitySlider.value * 100f) + "%";
            opacitySlider.onValueChanged.AddListener(value =>
            {
                workingCopy.Controls.Mobile.ControlsOpacity = value;
                opacityValue.text = Mathf.RoundToInt(value * 100f) + "%";
                changed?.Invoke();
            });
            var vibration = SettingsUiFactory.AddToggle(layout.transform, "settings.mobile_controls.vibration");
            vibration.SetIsOnWithoutNotify(workingCopy.Controls.Mobile.Vibration);
            vibration.onValueChanged.AddListener(value =>
            {
                workingCopy.Controls.Mobile.Vibration = value;
                changed?.Invoke();
            });
            SettingsUiFactory.AddDescription(layout.transform, "settings.mobile_controls.hint");

            return root;
        }

        public void ResetToDefaults(GameSettingsData workingCopy)
        {
            // A new defaults object is built on each reset, and only its Controls section is read.
            var defaults = GameSettingsData.CreateDefaults().Controls;
            workingCopy.Controls.Mobile.LookSensitivity = defaults.Mobile.LookSensitivity;
            workingCopy.Controls.Mobile.JoystickSize = defaults.Mobile.JoystickSize;
            workingCopy.Controls.Mobile.ControlsOpacity = defaults.Mobile.ControlsOpacity;
            workingCopy.Controls.Mobile.AimAssist = defaults.Mobile.AimAssist;
            workingCopy.Controls.Mobile.Vibration = defaults.Mobile.Vibration;
            // Distance, the one camera setting on this page, is reset by replacing the whole
            // Camera value, which also replaces any other camera fields.
            workingCopy.Controls.Mobile.Camera = defaults.Mobile.Camera;
        }

    }
}
