// Part of the engine stand-in: screen, cursor, device and quality settings (stored values).
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        /// <summary>
        /// The safe area here is always the whole screen.
        /// </summary>
        public static Rect safeArea => new Rect(0f, 0f, width, height);

        /// <summary>
        /// Unlike Unity, which lists the modes the display supports, this stub always returns these
        /// three fixed resolutions.
        /// </summary>
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 },
        };

        /// <summary>
        /// Unity applies a resolution change only when the current frame ends; this stub changes
        /// width, height and mode at once.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }

        internal static void ResetStatics()
        {
            width = 1920;
            height = 1080;
            fullScreenMode = FullScreenMode.FullScreenWindow;
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "Stand-in device";
        public static string graphicsDeviceVendor => "Stand-in";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }

    public static class QualitySettings
    {
        private static int level = 5;

        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };

        public static int GetQualityLevel() => level;

        /// <summary>
        /// Unity also switches every quality setting to the values of the chosen level; this stub
        /// only stores the clamped index, so lodBias, shadowDistance and the rest keep their
        /// values.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) =>
            level = Mathf.Clamp(index, 0, names.Length - 1);

        public static float lodBias { get; set; } = 2f;
        public static int maximumLODLevel { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.ForceEnable;
        public static int globalTextureMipmapLimit { get; set; }
        public static int particleRaycastBudget { get; set; } = 4096;
        public static int pixelLightCount { get; set; } = 4;
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static int shadowCascades { get; set; } = 4;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static bool softParticles { get; set; } = true;
        public static int vSyncCount { get; set; } = 1;
        public static RenderPipelineAsset renderPipeline => null;

        internal static void ResetStatics()
        {
            level = 5;
            lodBias = 2f;
            maximumLODLevel = 0;
            shadowDistance = 150f;
            vSyncCount = 1;
        }
    }
}
