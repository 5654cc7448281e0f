/*
 * Keeps a single persistent host object that pushes the stored settings into engine state: master
 * volume, language, quality level, vsync and frame cap, display mode, field of view and the
 * third-person camera. EnsureCreated records the world-presentation state and creates the host if
 * needed, and the host's Awake then applies the current settings, resolution included, and
 * subscribes to scene loads. After that, each loaded scene only gets the camera-related part
 * again. Apply can also be called directly with any settings data. The static fields are reset at
 * subsystem registration, so values from an earlier play session are not reused.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Garrovan.Game.Client.Application.Settings;
using Garrovan.Game.Client.Application.Composition;
using Garrovan.Game.Client.Player.Camera;
using Garrovan.Game.Localization;

namespace Garrovan.Game.UI.Settings
{
    /// <summary>
    /// The low execution order runs this component's Awake ahead of scripts with a higher order, so
    /// the settings are in place before those scripts start.
    /// </summary>
    [DefaultExecutionOrder(-9500)]
    public sealed class GameSettingsApplier : MonoBehaviour
    {
        private static GameSettingsApplier instance;
        /// <summary>
        /// Read by ApplyQualityPreset to decide whether a quality-level switch must wait. It is
        /// replaced on every EnsureCreated call, even when the host already exists.
        /// </summary>
        private static IRuntimeWorldPresentationState worldPresentation;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            instance = null;
            worldPresentation = null;
        }

        /// <summary>
        /// AddComponent runs Awake at once, so by the time it returns, Awake has already set
        /// instance, subscribed to scene loads and applied the settings. The assignment here stores
        /// the same component.
        /// </summary>
        public static GameSettingsApplier EnsureCreated(IRuntimeWorldPresentationState state)
        {
            worldPresentation = state;

            if (instance != null)
            {
                return instance;
            }

            GameObject applierHost = new GameObject("GameSettingsApplier");
            DontDestroyOnLoad(applierHost);
            instance = applierHost.AddComponent<GameSettingsApplier>();

            return instance;
        }


        /// <summary>
        /// These accessors read the store on every call, so they always reflect whatever
        /// GameSettingsStore.Current holds at that moment.
        /// </summary>
        public static float MusicVolume => GameSettingsStore.Current.Audio.MusicVolume;
        public static float EffectsVolume => GameSettingsStore.Current.Audio.EffectsVolume;
        public static float UiVolume => GameSettingsStore.Current.Audio.UiVolume;
        public static float MouseSensitivity => GameSettingsStore.Current.Controls.Desktop.MouseSensitivity;
        public static bool HoldToSprint => GameSettingsStore.Current.Controls.Desktop.HoldToSprint;
        public static bool ShowFps => GameSettingsStore.Current.Gameplay.ShowFps;

        private void Awake()
        {
            // A second component, such as one placed in a scene, destroys its own object. This
            // keeps exactly one sceneLoaded subscription alive.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            DontDestroyOnLoad(gameObject);
            SceneManager.sceneLoaded += OnSceneLoaded;
            // Awake is the only caller here that passes applyResolution as true, so the screen
            // resolution is set at startup.
            Apply(GameSettingsStore.Current, applyResolution: true);
        }

        private void OnDestroy()
        {
            // Without this check, a destroyed duplicate would unsubscribe the shared static
            // handler and clear the live instance.
            if (instance != this)
            {
                return;
            }

            SceneManager.sceneLoaded -= OnSceneLoaded;
            instance = null;
        }

        /// <summary>
        /// A new scene can bring a new Camera.main, so only the camera-bound values are reapplied
        /// here. Audio, quality and display settings are global and stay as they were.
        /// </summary>
        private static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, LoadSceneMode mode)
        {
            ApplySceneBoundSettings(GameSettingsStore.Current);
        }

        /// <summary>
        /// Null data is ignored. For the frame cap: with VSync on, vSyncCount is 1 and
        /// targetFrameRate is -1, which is the platform default. With VSync off, a limit of 300
        /// becomes 240 and a limit of 0 becomes 30.
        /// </summary>
        public static void Apply(GameSettingsData data, bool applyResolution)
        {
            if (data == null)
            {
                return;
            }

            AudioListener.volume = Mathf.Clamp01(data.Audio.MasterVolume);
            GameLocalization.SetLanguage(data.Gameplay.LanguageCode);
            ApplyQualityPreset(data.Graphics);
            QualitySettings.vSyncCount = data.Graphics.VSync ? 1 : 0;
            Application.targetFrameRate = data.Graphics.VSync ? -1 : Mathf.Clamp(data.Graphics.FrameRateLimit, 30, 240);
            ApplyDisplaySettings(data.Graphics, applyResolution);
            // If no camera is tagged MainCamera, the field of view is skipped here and is applied
            // on the next scene load instead.
            Camera camera = Camera.main;

            if (camera != null)
            {
                camera.fieldOfView = Mathf.Clamp(data.Graphics.FieldOfView, 50f, 110f);
            }

            ThirdPersonCameraRuntimeSettings.ApplyToWorld();
        }

        /// <summary>
        /// Mobile always gets FullScreenWindow, whatever the saved mode or the applyResolution flag
        /// says. Desktop changes the resolution only when applyResolution is true.
        /// </summary>
        private static void ApplyDisplaySettings(
            GraphicsSettingsData graphics,
            bool applyResolution)
        {
            FullScreenMode mode = ResolveDisplayMode(graphics);

            if (Application.isMobilePlatform)
            {
                if (Screen.fullScreenMode != FullScreenMode.FullScreenWindow)
                {
                    Screen.fullScreenMode = FullScreenMode.FullScreenWindow;
                }

                return;
            }

            if (!applyResolution)
            {
                return;
            }

            // The floors keep a saved size of 0x0 from being used: it becomes 640x360, while
            // 1920x1080 passes through unchanged.
            int targetWidth = Mathf.Max(640, graphics.ResolutionWidth);
            int targetHeight = Mathf.Max(360, graphics.ResolutionHeight);
            // SetResolution is skipped when the size and mode already match, which avoids a
            // redundant mode switch.
            bool shouldApply = Screen.width != targetWidth
                || Screen.height != targetHeight
                || Screen.fullScreenMode != mode;

            if (!shouldApply)
            {
                return;
            }

            Screen.SetResolution(targetWidth, targetHeight, mode);
            Debug.Log($"Display mode applied: {targetWidth}x{targetHeight}, mode={mode}.");
        }

        /// <summary>
        /// The name is parsed case-insensitively, and only three modes are accepted. A name like
        /// "MaximizedWindow" parses but is rejected, and a null or unknown name fails to parse;
        /// both fall back to the Fullscreen flag.
        /// </summary>
        private static FullScreenMode ResolveDisplayMode(GraphicsSettingsData graphics)
        {
            if (Enum.TryParse(graphics.DisplayModeName, true, out FullScreenMode mode)
                && (mode == FullScreenMode.ExclusiveFullScreen
                    || mode == FullScreenMode.FullScreenWindow
                    || mode == FullScreenMode.Windowed))
            {
                return mode;
            }

            return graphics.Fullscreen
                ? FullScreenMode.FullScreenWindow
                : FullScreenMode.Windowed;
        }

        private static void ApplySceneBoundSettings(GameSettingsData data)
        {
            if (data == null)
            {
                return;
            }

            Camera camera = Camera.main;

            if (camera != null)
            {
                camera.fieldOfView = Mathf.Clamp(data.Graphics.FieldOfView, 50f, 110f);
            }

            ThirdPersonCameraRuntimeSettings.ApplyToWorld();
        }

        /// <summary>
        /// The preset is matched by name, ignoring case, rather than by the stored index. If
        /// nothing matches, the method returns before touching QualityLevel. When terrain is
        /// loaded, the engine level is left alone, but GraphicsQualityRuntime.Apply still receives
        /// the requested index.
        /// </summary>
        private static void ApplyQualityPreset(GraphicsSettingsData graphics)
        {
            string[] qualityNames = QualitySettings.names ?? Array.Empty<string>();

            if (qualityNames.Length == 0)
            {
                return;
            }

            int requestedQualityLevel = Array.FindIndex(
                qualityNames,
                name => string.Equals(
                    name,
                    graphics.QualityPresetName,
                    StringComparison.OrdinalIgnoreCase));

            if (requestedQualityLevel < 0)
            {
                Debug.LogWarning(
                    $"Saved quality preset '{graphics.QualityPresetName}' no longer exists. Keeping the currently active Unity quality level.");
                return;
            }

            // If no presentation state was ever given, terrain counts as not loaded and the level
            // switches immediately.
            bool terrainAlive = worldPresentation?.IsTerrainLoaded ?? false;

            if (QualitySettings.GetQualityLevel() != requestedQualityLevel)
            {
                if (terrainAlive)
                {
                    Debug.LogWarning(
                        $"Quality preset '{qualityNames[requestedQualityLevel]}' was saved, but the SRP/QualityLevel switch is deferred until the next world load because runtime Terrain is already alive. Safe runtime graphics knobs are applied immediately.");
                }
                else
                {
                    QualitySettings.SetQualityLevel(requestedQualityLevel, true);
                }
            }

            GraphicsQualityRuntime.Apply(requestedQualityLevel);

            // This writes back into the caller's data: a saved "high" that matches "High" is
            // rewritten to "High", and the index is kept in sync with the name.
            graphics.QualityLevel = requestedQualityLevel;
            graphics.QualityPresetName = qualityNames[requestedQualityLevel];

            // Both pipeline names are logged as "null" when none is assigned, which makes a
            // mismatch between the requested level and the active level visible.
            string activePipeline = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline != null
                ? UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline.name
                : "null";

            string qualityPipeline = QualitySettings.renderPipeline != null
                ? QualitySettings.renderPipeline.name
                : "null";

            Debug.Log(
                $"Graphics quality requested: index={requestedQualityLevel}, preset='{qualityNames[requestedQualityLevel]}', " +
                $"activeIndex={QualitySettings.GetQualityLevel()}, terrainAlive={terrainAlive}, " +
                $"qualityPipeline='{qualityPipeline}', currentPipeline='{activePipeline}'.");
        }
    }

}
