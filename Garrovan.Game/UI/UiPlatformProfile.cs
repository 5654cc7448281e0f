using UnityEngine;
using UnityEngine.UI;

namespace Garrovan.Game.UI
{
    /// <summary>
    /// Interface metrics per platform, in canvas units of the 1920×1080 reference resolution.
    /// Phones get larger panels, buttons and text, because the same units are smaller there.
    /// </summary>
    public static class UiPlatformProfile
    {
        private static readonly Vector2 ReferenceResolution = new Vector2(1920f, 1080f);

        public static bool IsMobile => UnityEngine.Application.isMobilePlatform;

        public static Vector2 SettingsMenuSize => IsMobile ? new Vector2(1560f, 940f) : new Vector2(1240f, 800f);
        public static Vector2 PauseMenuSize => IsMobile ? new Vector2(640f, 720f) : new Vector2(520f, 640f);
        public static float ModalMargin => IsMobile ? 20f : 32f;
        public static float ButtonHeight => IsMobile ? 72f : 56f;
        public static float BodyFontSize => IsMobile ? 24f : 18f;

        /// <summary>Scales the canvas with the screen, weighing width and height equally.</summary>
        public static void Configure(CanvasScaler scaler)
        {
            if (scaler == null)
            {
                return;
            }

            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = ReferenceResolution;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
        }
    }
}
