/*
 * Keeps one process-wide settings object, loaded lazily from a JSON file under Unity's persistent
 * data path and written back by Save. Load writes defaults when the file is missing and copies
 * legacy flat control fields into the nested objects when the stored JSON has no "Desktop" key.
 * Normalize then makes sure every section exists and every numeric value is in its range. Save
 * normalizes the caller's object, caches a clone as Current and writes through a temporary file
 * that replaces the old one. Read and write failures are logged, not thrown; only a null argument
 * to Save throws.
 */
using System;
using System.IO;
using UnityEngine;

namespace Garrovan.Game.Client.Application.Settings
{
    public static class GameSettingsStore
    {
        private const string FileName = "game-settings.json";
        private static GameSettingsData current;

        /// <summary>
        /// Callers get the cached instance itself, so edits to it are seen by every reader but
        /// reach disk only through Save.
        /// </summary>
        public static GameSettingsData Current => current ?? (current = Load());

        public static string SettingsPath => Path.Combine(UnityEngine.Application.persistentDataPath, FileName);

        public static GameSettingsData Load()
        {
            // Built up front so the missing-file path and the catch path fall back to the same
            // fresh defaults.
            GameSettingsData defaults = GameSettingsData.CreateDefaults();

            try
            {
                // On first run the defaults go through Save, which normalizes them and replaces
                // current with a clone, so the object returned here is that clone.
                if (!File.Exists(SettingsPath))
                {
                    current = defaults;
                    Save(current);
                    return current;
                }

                string json = File.ReadAllText(SettingsPath);
                // A null result falls back to defaults; sections absent from the JSON are filled
                // in by Normalize below.
                current = JsonUtility.FromJson<GameSettingsData>(json) ?? defaults;
                // JSON without a "Desktop" key is treated as the flat control layout, so those
                // values are copied into the nested objects before clamping.
                if (!json.Contains("\"Desktop\"", StringComparison.Ordinal))
                {
                    MigrateLegacyControls(current.Controls);
                }
                // Loaded data is not saved back, so normalized values reach disk only on the next
                // Save.
                Normalize(current);
                return current;
            }
            catch (Exception exception)
            {
                // Malformed JSON or an IO error leaves current as unsaved defaults, and the
                // unreadable file stays on disk.
                Debug.LogWarning("Unable to load game settings. Defaults will be used. " + exception.Message);
                current = defaults;
                return current;
            }
        }

        public static void Save(GameSettingsData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // The caller's object is normalized in place and then cloned, so the caller sees the
            // clamped values, but later edits to data do not touch the cached copy.
            Normalize(data);
            current = data.Clone();

            try
            {
                string directory = Path.GetDirectoryName(SettingsPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The full text goes to a .tmp sibling first, then the old file is deleted and the
                // new one moved in, so a failed write leaves the previous settings file intact. A
                // failure between Delete and Move leaves only the .tmp file.
                string temporaryPath = SettingsPath + ".tmp";
                string json = JsonUtility.ToJson(current, true);
                File.WriteAllText(temporaryPath, json);
                if (File.Exists(SettingsPath))
                {
                    File.Delete(SettingsPath);
                }
                File.Move(temporaryPath, SettingsPath);
            }
            catch (Exception exception)
            {
                // current already holds the new values, so the session keeps them even when the
                // disk copy is stale.
                Debug.LogError("Unable to save game settings to " + SettingsPath + ": " + exception.Message);
            }
        }

        public static void ResetAll()
        {
            Save(GameSettingsData.CreateDefaults());
        }

        /// <summary>
        /// Mutates data in place and reads the running player's quality presets, screen size and
        /// platform, so the same file can normalize differently on different devices.
        /// </summary>
        private static void Normalize(GameSettingsData data)
        {
            if (data.Audio == null)
            {
                data.Audio = new AudioSettingsData();
            }

            if (data.Graphics == null)
            {
                data.Graphics = new GraphicsSettingsData();
            }

            if (data.Controls == null)
            {
                data.Controls = new ControlsSettingsData();
            }

            if (data.Controls.Desktop == null)
            {
                data.Controls.Desktop = new DesktopControlsSettings();
            }
            if (data.Controls.Mobile == null)
            {
                data.Controls.Mobile = new MobileControlsSettings();
            }
            if (data.Controls.Desktop.Camera == null)
            {
                data.Controls.Desktop.Camera = DesktopCameraSettings.CreateDefaults();
            }
            if (data.Controls.Mobile.Camera == null)
            {
                data.Controls.Mobile.Camera = MobileCameraSettings.CreateDefaults();
            }

            if (data.Gameplay == null)
            {
                data.Gameplay = new GameplaySettingsData();
            }

            data.Audio.MasterVolume = Mathf.Clamp01(data.Audio.MasterVolume);
            data.Audio.MusicVolume = Mathf.Clamp01(data.Audio.MusicVolume);
            data.Audio.EffectsVolume = Mathf.Clamp01(data.Audio.EffectsVolume);
            data.Audio.UiVolume = Mathf.Clamp01(data.Audio.UiVolume);

            // The preset is found by name first, then by stored index only when the name is blank,
            // then by the active level, then 0. Example: names {Low, Medium, High}, stored name
            // "ultra", level 1: the name misses and is not blank, so the active level wins. With a
            // blank name and level 1 the result is index 1, "Medium".
            string[] qualityNames = QualitySettings.names ?? Array.Empty<string>();
            int activeQualityLevel = QualitySettings.GetQualityLevel();
            int qualityIndex = Array.FindIndex(
                qualityNames,
                name => string.Equals(name, data.Graphics.QualityPresetName, StringComparison.OrdinalIgnoreCase));
            if (qualityIndex < 0 &&
                string.IsNullOrWhiteSpace(data.Graphics.QualityPresetName) &&
                data.Graphics.QualityLevel >= 0 &&
                data.Graphics.QualityLevel < qualityNames.Length)
            {
                qualityIndex = data.Graphics.QualityLevel;
            }
            if (qualityIndex < 0)
            {
                qualityIndex = activeQualityLevel >= 0 && activeQualityLevel < qualityNames.Length ? activeQualityLevel : 0;
            }
            data.Graphics.QualityLevel = qualityIndex;
            // With no presets at all, index 0 is stored with an empty name rather than indexing
            // the empty array.
            data.Graphics.QualityPresetName = qualityNames.Length > 0 ? qualityNames[qualityIndex] : string.Empty;

            // An unparseable display mode, or one rejected by IsSupportedDisplayMode, falls back
            // to the Fullscreen flag. Mobile platforms end up as FullScreenWindow regardless.
            if (!Enum.TryParse(data.Graphics.DisplayModeName, true, out FullScreenMode displayMode) ||
                !IsSupportedDisplayMode(displayMode))
            {
                displayMode = data.Graphics.Fullscreen
                    ? FullScreenMode.FullScreenWindow
                    : FullScreenMode.Windowed;
            }

            if (UnityEngine.Application.isMobilePlatform)
            {
                displayMode = FullScreenMode.FullScreenWindow;
            }

            data.Graphics.DisplayModeName = displayMode.ToString();
            // Re-derived so it agrees with DisplayModeName; ExclusiveFullScreen counts as
            // fullscreen too.
            data.Graphics.Fullscreen = displayMode != FullScreenMode.Windowed;
            data.Graphics.FrameRateLimit = Mathf.Clamp(data.Graphics.FrameRateLimit, 30, 240);
            data.Graphics.FieldOfView = Mathf.Clamp(data.Graphics.FieldOfView, 50f, 110f);

            // Non-positive sizes take the current screen size at the time of normalization.
            if (data.Graphics.ResolutionWidth <= 0)
            {
                data.Graphics.ResolutionWidth = Screen.width;
            }
            if (data.Graphics.ResolutionHeight <= 0)
            {
                data.Graphics.ResolutionHeight = Screen.height;
            }

            data.Controls.Desktop.MouseSensitivity =
                Mathf.Clamp(data.Controls.Desktop.MouseSensitivity, 0.1f, 5f);
            data.Controls.Desktop.CameraSmoothing = Mathf.Clamp01(data.Controls.Desktop.CameraSmoothing);
            data.Controls.Desktop.GamepadSensitivity =
                Mathf.Clamp(data.Controls.Desktop.GamepadSensitivity, 0.1f, 5f);
            data.Controls.Mobile.LookSensitivity =
                Mathf.Clamp(data.Controls.Mobile.LookSensitivity, 0.1f, 5f);
            data.Controls.Mobile.JoystickSize =
                Mathf.Clamp(data.Controls.Mobile.JoystickSize, 0.6f, 1.6f);
            data.Controls.Mobile.ControlsOpacity = Mathf.Clamp01(data.Controls.Mobile.ControlsOpacity);
            NormalizeCamera(data.Controls.Desktop.Camera);
            NormalizeCamera(data.Controls.Mobile.Camera);
            // Any code other than "en" in any case, including empty or null, becomes "ru".
            data.Gameplay.LanguageCode = string.Equals(data.Gameplay.LanguageCode, "en", StringComparison.OrdinalIgnoreCase)
                ? "en"
                : "ru";
        }

        /// <summary>
        /// Both overloads apply the same ranges. PitchMin stays at or below -5 and PitchMax at or
        /// above 5, so the pitch window always spans zero. The null check only matters for direct
        /// callers, because Normalize creates both camera objects first.
        /// </summary>
        private static void NormalizeCamera(DesktopCameraSettings camera)
        {
            if (camera == null)
            {
                return;
            }
            camera.Distance = Mathf.Clamp(camera.Distance, 2.2f, 7.5f);
            camera.ShoulderOffsetX = Mathf.Clamp(camera.ShoulderOffsetX, -1f, 1f);
            camera.VerticalArmLength = Mathf.Clamp(camera.VerticalArmLength, 0f, 1.5f);
            camera.CameraSide = Mathf.Clamp01(camera.CameraSide);
            camera.CollisionRadius = Mathf.Clamp(camera.CollisionRadius, 0.05f, 0.5f);
            camera.PitchMin = Mathf.Clamp(camera.PitchMin, -89f, -5f);
            camera.PitchMax = Mathf.Clamp(camera.PitchMax, 5f, 89f);
            camera.BodyRotationSharpness = Mathf.Clamp(camera.BodyRotationSharpness, 1f, 40f);
        }

        private static void NormalizeCamera(MobileCameraSettings camera)
        {
            if (camera == null)
            {
                return;
            }
            camera.Distance = Mathf.Clamp(camera.Distance, 2.2f, 7.5f);
            camera.ShoulderOffsetX = Mathf.Clamp(camera.ShoulderOffsetX, -1f, 1f);
            camera.VerticalArmLength = Mathf.Clamp(camera.VerticalArmLength, 0f, 1.5f);
            camera.CameraSide = Mathf.Clamp01(camera.CameraSide);
            camera.CollisionRadius = Mathf.Clamp(camera.CollisionRadius, 0.05f, 0.5f);
            camera.PitchMin = Mathf.Clamp(camera.PitchMin, -89f, -5f);
            camera.PitchMax = Mathf.Clamp(camera.PitchMax, 5f, 89f);
            camera.BodyRotationSharpness = Mathf.Clamp(camera.BodyRotationSharpness, 1f, 40f);
        }
        /// <summary>
        /// Overwrites the nested values with the flat legacy ones unconditionally; Normalize clamps
        /// them afterwards.
        /// </summary>
        private static void MigrateLegacyControls(ControlsSettingsData controls)
        {
            if (controls == null) return;
            if (controls.Desktop == null) controls.Desktop = new DesktopControlsSettings();
            if (controls.Mobile == null) controls.Mobile = new MobileControlsSettings();
            controls.Desktop.MouseSensitivity = controls.MouseSensitivity;
            controls.Desktop.CameraSmoothing = controls.CameraSmoothing;
            controls.Desktop.InvertMouseX = controls.InvertMouseX;
            controls.Desktop.InvertMouseY = controls.InvertMouseY;
            controls.Desktop.HoldToSprint = controls.HoldToSprint;
            controls.Desktop.GamepadSensitivity = controls.GamepadSensitivity;
            controls.Desktop.GamepadInvertY = controls.GamepadInvertY;
            controls.Desktop.GamepadVibration = controls.GamepadVibration;
            controls.Mobile.LookSensitivity = controls.TouchLookSensitivity;
            controls.Mobile.JoystickSize = controls.TouchJoystickSize;
            controls.Mobile.ControlsOpacity = controls.TouchControlsOpacity;
            controls.Mobile.AimAssist = controls.TouchAimAssist;
            controls.Mobile.Vibration = controls.TouchVibration;
        }

        /// <summary>
        /// MaximizedWindow is the one FullScreenMode value rejected here, which sends Normalize to
        /// the Fullscreen fallback.
        /// </summary>
        private static bool IsSupportedDisplayMode(FullScreenMode mode)
        {
            return mode == FullScreenMode.ExclusiveFullScreen || mode == FullScreenMode.FullScreenWindow
                || mode == FullScreenMode.Windowed;
        }
    }
}
