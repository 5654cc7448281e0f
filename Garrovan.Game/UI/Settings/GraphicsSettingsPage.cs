/*
 * Builds the graphics section of the settings screen as dropdowns, a toggle and sliders bound to
 * the settings object passed to Build. Each control starts from the stored value, with fallbacks
 * when that value is not in the list. Each listener writes the new value back into
 * settings.Graphics and then invokes the changed callback. The resolution entries live in a field
 * that BuildResolutionOptions refills on every Build and that the resolution listener reads later,
 * so both depend on the same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Garrovan.Game.Client.Application.Settings;
using Garrovan.Game.Localization;

namespace Garrovan.Game.UI.Settings
{
    /// <summary>
    /// Edits the settings object passed in, which the caller owns; nothing here applies changes to
    /// the screen.
    /// </summary>
    internal sealed class GraphicsSettingsPage : ISettingsPage
    {
        /// <summary>
        /// The dropdown labels and the listener's index lookup both come from this list, which
        /// keeps dropdown positions and entries aligned as long as the list is not refilled in
        /// between.
        /// </summary>
        private readonly List<ResolutionOption> resolutions = new List<ResolutionOption>();

        private readonly struct ResolutionOption
        {
            public ResolutionOption(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; }
            public int Height { get; }
            /// <summary>
            /// Shown as the dropdown text, for example "1920 × 1080".
            /// </summary>
            public string Label => string.Format("{0} × {1}", Width, Height);
        }

        public string Id => "graphics";
        public string Title => "settings.graphics.title";

        public GameObject Build(Transform parent, GameSettingsData settings, Action changed)
        {
            // Rebuilt on each Build, so the list reflects the current monitor and the latest
            // stored size.
            BuildResolutionOptions(settings);
            GameObject root = SettingsUiFactory.CreateVerticalContainer(parent, "GraphicsPage", 0, 0, 0, 0, 12f);
            AddStatusCard(root.transform);
            Dropdown resolution = SettingsUiFactory.AddDropdown(
                root.transform,
                "settings.graphics.resolution",
                resolutions.Select(item => item.Label).ToList());

            // Only an exact width and height match selects the stored size.
            int resolutionIndex = resolutions.FindIndex(item =>
                item.Width == settings.Graphics.ResolutionWidth &&
                item.Height == settings.Graphics.ResolutionHeight);

            // When the stored size is not listed, the page falls back to the current screen size,
            // or to entry 0 if that is missing too.
            if (resolutionIndex < 0)
            {
                // FindIndex returns -1 when the current screen size is missing too, and the clamp
                // turns that into 0, the smallest entry after sorting.
                resolutionIndex = Mathf.Clamp(
                    resolutions.FindIndex(item => item.Width == Screen.width && item.Height == Screen.height),
                    0,
                    Mathf.Max(0, resolutions.Count - 1));
            }

            // The WithoutNotify calls set each control's starting state without firing its
            // listener, so building the page neither rewrites settings nor invokes changed.
            resolution.SetValueWithoutNotify(resolutionIndex);
            resolution.onValueChanged.AddListener(index =>
            {
                // Clamped to guard against an index outside the list.
                index = Mathf.Clamp(index, 0, resolutions.Count - 1);
                ResolutionOption selected = resolutions[index];
                settings.Graphics.ResolutionWidth = selected.Width;
                settings.Graphics.ResolutionHeight = selected.Height;
                changed?.Invoke();
            });

            Dropdown quality = SettingsUiFactory.AddDropdown(
                root.transform,
                "settings.graphics.quality",
                QualitySettings.names.Length > 0 ? QualitySettings.names : new[] { "Default" });

            // The name is compared without regard to case, so a saved "HIGH" selects a preset
            // named "High". The saved QualityLevel number is not read here; only the name chooses
            // the entry.
            int qualityIndex = Array.FindIndex(
                QualitySettings.names,
                name => string.Equals(
                    name,
                    settings.Graphics.QualityPresetName,
                    StringComparison.OrdinalIgnoreCase));

            // An unmatched saved name shows the active quality level instead.
            if (qualityIndex < 0)
            {
                // The active level is clamped into the names range, so with no presets the index
                // is 0, the lone "Default" entry.
                qualityIndex = Mathf.Clamp(
                    UnityEngine.QualitySettings.GetQualityLevel(),
                    0,
                    Mathf.Max(0, UnityEngine.QualitySettings.names.Length - 1));
            }

            quality.SetValueWithoutNotify(qualityIndex);
            quality.onValueChanged.AddListener(value =>
            {
                // Both the index and the preset name are stored. With no presets, picking
                // "Default" stores level 0 and an empty name.
                settings.Graphics.QualityLevel = value;
                settings.Graphics.QualityPresetName = UnityEngine.QualitySettings.names.Length > value
                    ? UnityEngine.QualitySettings.names[value]
                    : string.Empty;
                changed?.Invoke();
            });

            // Desktop order matters: index 0 is the fallback for Fullscreen true and the last
            // entry for false.
            FullScreenMode[] displayModes = Application.isMobilePlatform
                ? new[] { FullScreenMode.FullScreenWindow }
                : new[]
                {
                    FullScreenMode.FullScreenWindow,
                    FullScreenMode.ExclusiveFullScreen,
                    FullScreenMode.Windowed,
                };

            Dropdown fullscreen = SettingsUiFactory.AddDropdown(
                root.transform,
                "settings.graphics.fullscreen",
                displayModes.Select(GetDisplayModeLabel).ToList());

            // Matched on the enum name, the same text written back to DisplayModeName on change.
            int displayModeIndex = Array.FindIndex(
                displayModes,
                mode => string.Equals(
                    mode.ToString(),
                    settings.Graphics.DisplayModeName,
                    StringComparison.OrdinalIgnoreCase));

            if (displayModeIndex < 0)
            {
                // With no matching name on desktop, Fullscreen true selects entry 0 (borderless
                // window) and false selects entry 2 (windowed); on mobile both give entry 0.
                displayModeIndex = settings.Graphics.Fullscreen ? 0 : displayModes.Length - 1;
            }

            fullscreen.SetValueWithoutNotify(Mathf.Clamp(displayModeIndex, 0, displayModes.Length - 1));
            fullscreen.onValueChanged.AddListener(value =>
            {
                value = Mathf.Clamp(value, 0, displayModes.Length - 1);
                FullScreenMode mode = displayModes[value];
                // The enum name, for example "ExclusiveFullScreen", is exactly what the lookup
                // above compares against on the next Build.
                settings.Graphics.DisplayModeName = mode.ToString();
                // Keeps the older Fullscreen flag in step for readers that ignore the mode name.
                settings.Graphics.Fullscreen = mode != FullScreenMode.Windowed;
                changed?.Invoke();
            });
            Toggle vsync = SettingsUiFactory.AddToggle(root.transform, "settings.graphics.vsync");
            vsync.SetIsOnWithoutNotify(settings.Graphics.VSync);
            vsync.onValueChanged.AddListener(value =>
            {
                settings.Graphics.VSync = value;
                changed?.Invoke();
            });
            Text frameRateText;
            // The range is fixed at 30 to 240 frames per second.
            Slider frameRate = SettingsUiFactory.AddSlider(root.transform, "settings.graphics.fps_limit", 30f, 240f, out frameRateText);
            frameRate.wholeNumbers = true;
            // The slider range of 30 to 240 matches the clamp used when the limit is applied.
            frameRate.SetValueWithoutNotify(settings.Graphics.FrameRateLimit);
            UpdateIntegerLabel(frameRateText, settings.Graphics.FrameRateLimit, " FPS");
            frameRate.onValueChanged.AddListener(value =>
            {
                // The slider reports a float even with whole numbers on, so it is rounded before
                // being stored as an int and shown in the label.
                int rounded = Mathf.RoundToInt(value);
                settings.Graphics.FrameRateLimit = rounded;
                UpdateIntegerLabel(frameRateText, rounded, " FPS");
                changed?.Invoke();
            });
            Text fieldOfViewText;
            Slider fieldOfView = SettingsUiFactory.AddSlider(root.transform, "settings.graphics.fov", 50f, 110f, out fieldOfViewText);
            fieldOfView.wholeNumbers = true;
            // FieldOfView is kept as a float, and only the label text is rounded.
            fieldOfView.SetValueWithoutNotify(settings.Graphics.FieldOfView);
            UpdateIntegerLabel(fieldOfViewText, Mathf.RoundToInt(settings.Graphics.FieldOfView), "°");
            fieldOfView.onValueChanged.AddListener(value =>
            {
                // The raw value is stored; wholeNumbers already makes it integral.
                settings.Graphics.FieldOfView = value;
                UpdateIntegerLabel(fieldOfViewText, Mathf.RoundToInt(value), "°");
                changed?.Invoke();
            });
            AddFooterCard(root.transform);
            return root;
        }

        public void ResetToDefaults(GameSettingsData settings)
        {
            // Replaces the whole Graphics section with a fresh default instance instead of copying
            // field by field, so every graphics value returns to its default at once.
            settings.Graphics = GameSettingsData.CreateDefaults().Graphics;
        }

        /// <summary>
        /// Builds a deduplicated list of resolutions, since Screen.resolutions repeats sizes at
        /// different refresh rates.
        /// </summary>
        private void BuildResolutionOptions(GameSettingsData settings)
        {
            // Cleared first so that repeated Builds do not pile up entries.
            resolutions.Clear();

            if (Application.isMobilePlatform)
            {
                // Mobile lists only the current screen size; the stored size is not added on this
                // path.
                AddResolutionIfMissing(Screen.width, Screen.height);
                return;
            }

            Resolution[] availableResolutions = Screen.resolutions;

            for (int i = 0; i < availableResolutions.Length; i++)
            {
                Resolution resolution = availableResolutions[i];
                // Screen.resolutions can report one size at several refresh rates, for example
                // 1920x1080 at 60 Hz and at 144 Hz; only the first of these is kept.
                bool exists = resolutions.Any(item => item.Width == resolution.width && item.Height == resolution.height);

                if (!exists)
                {
                    resolutions.Add(new ResolutionOption(resolution.width, resolution.height));
                }
            }

            // The current size is added even when the display does not report it, for example a
            // custom windowed size.
            AddResolutionIfMissing(Screen.width, Screen.height);
            // Keeps a stored custom size selectable even when the monitor does not report it.
            AddResolutionIfMissing(settings.Graphics.ResolutionWidth, settings.Graphics.ResolutionHeight);

            if (resolutions.Count == 0)
            {
                // Used only when the display reports no modes and both the screen and stored sizes
                // are non-positive.
                resolutions.Add(new ResolutionOption(1920, 1080));
            }

            // Sorted by pixel area, then width: 1280x1024 (1310720) comes before 1600x900
            // (1440000), because its area is smaller.
            resolutions.Sort((left, right) =>
            {
                // The areas are computed as long, so the width times height product cannot
                // overflow int.
                long leftArea = (long)left.Width * left.Height;
                long rightArea = (long)right.Width * right.Height;
                int comparison = leftArea.CompareTo(rightArea);

                if (comparison != 0)
                {
                    return comparison;
                }

                // Equal areas fall back to width, so 1200x1200 and 1600x900 (both 1440000 pixels)
                // sort with 1200x1200 first.
                return left.Width.CompareTo(right.Width);
            });
        }

        private void AddResolutionIfMissing(int width, int height)
        {
            // Non-positive sizes, such as an unset save, are skipped.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // A size already listed is not added again, so the screen size and the stored size
            // never duplicate an entry.
            if (resolutions.Any(item => item.Width == width && item.Height == height))
            {
                return;
            }

            resolutions.Add(new ResolutionOption(width, height));
        }

        private static void AddStatusCard(Transform parent)
        {
            GameObject card = SettingsUiFactory.CreateSectionCard(parent, "GraphicsStatusCard");
            Text header = SettingsUiFactory.AddSectionTitle(card.transform, "settings.graphics.image_settings");
            header.fontSize = 18;
            Text note = SettingsUiFactory.AddDescription(card.transform, "settings.graphics.apply_note");
            // The description gets a fixed height so that its wrapped text keeps a stable space in
            // the card.
            SettingsUiFactory.SetHeight(note.gameObject, 52f);
        }

        private static void AddFooterCard(Transform parent)
        {
            GameObject card = SettingsUiFactory.CreateSectionCard(parent, "GraphicsSaveCard");
            Text title = SettingsUiFactory.AddSectionTitle(card.transform, "settings.graphics.saving");
            title.fontSize = 18;
            Text note = SettingsUiFactory.AddDescription(card.transform, "settings.graphics.save_note");
            SettingsUiFactory.SetHeight(note.gameObject, 48f);
        }

        /// <summary>
        /// Labels are computed once per Build, so they reflect the language active at that moment
        /// and only change when the page is built again.
        /// </summary>
        private static string GetDisplayModeLabel(FullScreenMode mode)
        {
            // Any language other than "en" gets the Russian labels.
            bool english = GameLocalization.CurrentLanguage == "en";

            switch (mode)
            {
                case FullScreenMode.ExclusiveFullScreen:
                    return english ? "Exclusive fullscreen" : "Полноэкранный";
                case FullScreenMode.FullScreenWindow:
                    return english ? "Borderless window" : "Окно без рамки";
                case FullScreenMode.Windowed:
                    return english ? "Windowed" : "Оконный";
                default:
                    // Modes other than the three listed show their enum name.
                    return mode.ToString();
            }
        }

        private static void UpdateIntegerLabel(Text label, int value, string suffix)
        {
            // The update is skipped when no label Text was handed back for the slider.
            if (label != null)
            {
                label.text = value + suffix;
            }
        }
    }
}
