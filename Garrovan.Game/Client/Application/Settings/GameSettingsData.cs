using System;
using UnityEngine;

namespace Garrovan.Game.Client.Application.Settings
{
    /// <summary>
    /// The player's settings as stored in game-settings.json. Public fields, because JsonUtility
    /// writes field names as keys; every default lies inside the range GameSettingsStore clamps to.
    /// </summary>
    [Serializable]
    public sealed class GameSettingsData
    {
        public AudioSettingsData Audio = new AudioSettingsData();
        public GraphicsSettingsData Graphics = new GraphicsSettingsData();
        public ControlsSettingsData Controls = new ControlsSettingsData();
        public GameplaySettingsData Gameplay = new GameplaySettingsData();

        public static GameSettingsData CreateDefaults()
        {
            return new GameSettingsData();
        }

        /// <summary>Deep copy through a JSON round trip, so no section is shared with the copy.</summary>
        public GameSettingsData Clone()
        {
            return JsonUtility.FromJson<GameSettingsData>(JsonUtility.ToJson(this));
        }
    }

    [Serializable]
    public sealed class AudioSettingsData
    {
        public float MasterVolume = 1f;
        public float MusicVolume = 0.8f;
        public float EffectsVolume = 1f;
        public float UiVolume = 0.8f;
    }

    [Serializable]
    public sealed class GraphicsSettingsData
    {
        // -1 lets the store take the engine's active level on the first run.
        public int QualityLevel = -1;
        public string QualityPresetName = string.Empty;
        public string DisplayModeName = "FullScreenWindow";
        public bool Fullscreen = true;
        // Off, so the frame rate limit applies; mobile has no VSync control at all.
        public bool VSync;
        public int FrameRateLimit = 60;
        public float FieldOfView = 70f;
        // 0 means "not chosen yet": the store puts in the current screen size.
        public int ResolutionWidth;
        public int ResolutionHeight;
    }

    [Serializable]
    public sealed class ControlsSettingsData
    {
        public DesktopControlsSettings Desktop = new DesktopControlsSettings();
        public MobileControlsSettings Mobile = new MobileControlsSettings();

        // Flat fields of files written before the desktop/touch split; read only by the store's
        // migration, so their defaults match the new fields.
        public float MouseSensitivity = 1f;
        public float CameraSmoothing = 0.5f;
        public bool InvertMouseX;
        public bool InvertMouseY;
        public bool HoldToSprint = true;
        public float GamepadSensitivity = 1f;
        public bool GamepadInvertY;
        public bool GamepadVibration = true;
        public float TouchLookSensitivity = 1f;
        public float TouchJoystickSize = 1f;
        public float TouchControlsOpacity = 0.8f;
        public bool TouchAimAssist = true;
        public bool TouchVibration = true;
    }

    [Serializable]
    public sealed class DesktopControlsSettings
    {
        public float MouseSensitivity = 1f;
        public float CameraSmoothing = 0.5f;
        public bool InvertMouseX;
        public bool InvertMouseY;
        public bool HoldToSprint = true;
        public float GamepadSensitivity = 1f;
        public bool GamepadInvertY;
        public bool GamepadVibration = true;
        public DesktopCameraSettings Camera = DesktopCameraSettings.CreateDefaults();
    }

    [Serializable]
    public sealed class MobileControlsSettings
    {
        public float LookSensitivity = 1f;
        public float JoystickSize = 1f;
        public float ControlsOpacity = 0.8f;
        public bool AimAssist = true;
        public bool Vibration = true;
        public MobileCameraSettings Camera = MobileCameraSettings.CreateDefaults();
    }

    /// <summary>Fields shared by the desktop and the mobile camera rig.</summary>
    [Serializable]
    public abstract class CameraRigSettings
    {
        public float Distance = 4.25f;
        public float ShoulderOffsetX = 0.45f;
        public float VerticalArmLength = 0.35f;
        public float CameraSide = 1f;
        public float CollisionRadius = 0.2f;
        public float PitchMin = -40f;
        public float PitchMax = 70f;
        public float BodyRotationSharpness = 12f;
        public float OrbitHalfLife = 0.05f;
        public float PositionDampingX = 0.1f;
        public float PositionDampingY = 0.25f;
        public float PositionDampingZ = 0.2f;
    }

    [Serializable]
    public sealed class DesktopCameraSettings : CameraRigSettings
    {
        public static DesktopCameraSettings CreateDefaults()
        {
            return new DesktopCameraSettings();
        }
    }

    [Serializable]
    public sealed class MobileCameraSettings : CameraRigSettings
    {
        public static MobileCameraSettings CreateDefaults()
        {
            return new MobileCameraSettings();
        }
    }

    [Serializable]
    public sealed class GameplaySettingsData
    {
        public bool ShowFps;
        public bool ShowDeveloperOverlay;
        public bool ShowInteractionHints = true;
        public string LanguageCode = "ru";
    }
}
