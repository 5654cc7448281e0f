/*
 * Builds the audio page as a vertical stack of four sliders, each seeded from the working copy's
 * audio data and writing back to it through a setter lambda. Edits only change that shared working
 * copy and then call the window's change callback; nothing is saved here. ResetToDefaults puts in
 * a new default audio object.
 */
using System;
using Garrovan.Game.Client.Application.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Settings
{
    /// <summary>
    /// Four volume sliders from 0 to 1, shown in percent; applied with the window's Apply.
    /// </summary>
    internal sealed class AudioSettingsPage : ISettingsPage
    {
        public string Id => "audio";
        public string Title => "settings.audio.title";

        public GameObject Build(Transform parent, GameSettingsData settings, Action changed)
        {
            GameObject root = SettingsUiFactory.CreateVerticalContainer(parent, "AudioPage", 0, 0, 0, 0, 12f);
            // The setters below capture this object, so they write to the audio data current at
            // build time, not to one put in later by ResetToDefaults.
            AudioSettingsData audio = settings.Audio;
            AddVolume(root.transform, "settings.audio.master",
                audio.MasterVolume, value => audio.MasterVolume = value, changed);
            AddVolume(root.transform, "settings.audio.music",
                audio.MusicVolume, value => audio.MusicVolume = value, changed);
            AddVolume(root.transform, "settings.audio.effects",
                audio.EffectsVolume, value => audio.EffectsVolume = value, changed);
            AddVolume(root.transform, "settings.audio.ui",
                audio.UiVolume, value => audio.UiVolume = value, changed);
            return root;
        }

        public void ResetToDefaults(GameSettingsData settings)
        {
            settings.Audio = GameSettingsData.CreateDefaults().Audio;
        }

        private static void AddVolume(
            Transform parent,
            string labelKey,
            float value,
            Action<float> store,
            Action changed)
        {
            Slider slider = SettingsUiFactory.AddSlider(parent, labelKey, 0f, 1f, out Text valueText);
            // Seeding without notify keeps the initial value from storing itself or reporting a
            // change.
            slider.SetValueWithoutNotify(value);
            // The 0 to 1 value is shown as a whole percent: 0.756 gives RoundToInt(75.6) = 76,
            // shown as "76%".
            valueText.text = Mathf.RoundToInt(value * 100f) + "%";
            slider.onValueChanged.AddListener(newValue =>
            {
                // Stored before changed is invoked, so the callback already sees the new value.
                store(newValue);
                valueText.text = Mathf.RoundToInt(newValue * 100f) + "%";
                changed?.Invoke();
            });
        }
    }
}
