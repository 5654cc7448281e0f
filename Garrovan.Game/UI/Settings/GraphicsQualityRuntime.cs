/*
 * Turns a quality preset index into one of five tiers, writes a fixed set of global rendering
 * values for that tier, then adjusts the main camera. Apply normalizes the index against the
 * preset count and picks the tier from fixed bands of that fraction. It then passes the tier and
 * the mobile flag to ApplyCommon and after that to ApplyCamera. Both write shared Unity state:
 * ApplyCommon writes the global QualitySettings, and ApplyCamera writes whatever camera
 * Camera.main returns at that moment.
 */
using UnityEngine;

namespace Garrovan.Game.UI.Settings
{
    /// <summary>
    /// Maps a quality index to one of five tiers and sets runtime quality values on top of the
    /// active preset.
    /// </summary>
    internal static class GraphicsQualityRuntime
    {
        /// <summary>
        /// Declared in ascending order, so comparisons such as tier &gt;= Medium in ApplyCamera
        /// follow these numeric values.
        /// </summary>
        private enum QualityTier
        {
            VeryLow = 0,
            Low = 1,
            Medium = 2,
            High = 3,
            Ultra = 4,
        }

        /// <summary>
        /// The same index can land in different tiers for different preset counts: index 3 is Ultra
        /// with 4 presets (t = 3/3 = 1) but Medium with 6. Band edges belong to the upper tier, so
        /// with 6 presets index 1 gives exactly 0.2 and therefore Low. Out-of-range indexes are
        /// clamped: -1 gives VeryLow and 99 gives Ultra.
        /// </summary>
        public static void Apply(int qualityLevel)
        {
            // Normalizes the index against the number of presets; with 6 presets, index 3 gives t
            // = 3/5 = 0.6, which is Medium.
            int qualityLevelCount = Mathf.Max(1, UnityEngine.QualitySettings.names.Length);
            // With one preset or none there is nothing to interpolate, so the middle value 0.5
            // gives Medium.
            float t = qualityLevelCount <= 1
                ? 0.5f
                : Mathf.Clamp01(qualityLevel / (float)(qualityLevelCount - 1));

            // Tier bands: below 0.2 VeryLow, below 0.4 Low, below 0.7 Medium, below 0.9 High,
            // otherwise Ultra.
            QualityTier tier = t < 0.2f
                ? QualityTier.VeryLow
                : t < 0.4f
                    ? QualityTier.Low
                    : t < 0.7f
                        ? QualityTier.Medium
                        : t < 0.9f
                            ? QualityTier.High
                            : QualityTier.Ultra;

            // Read once and passed to both steps, so the global settings and the camera flags are
            // chosen for the same platform.
            bool mobile = Application.isMobilePlatform;
            ApplyCommon(tier, mobile);
            ApplyCamera(tier, mobile);
        }

        /// <summary>
        /// Every branch writes the same eleven QualitySettings values, so none of them keeps what
        /// the active preset set. A value added to only one branch would keep whatever an earlier
        /// tier or preset left there.
        /// </summary>
        private static void ApplyCommon(QualityTier tier, bool mobile)
        {
            switch (tier)
            {
                case QualityTier.VeryLow:
                    UnityEngine.QualitySettings.pixelLightCount = 0;
                    UnityEngine.QualitySettings.shadows = ShadowQuality.Disable;
                    UnityEngine.QualitySettings.shadowDistance = 0f;
                    UnityEngine.QualitySettings.shadowCascades = 0;
                    // On each tier the mobile LOD bias is lower than the desktop one, so meshes
                    // switch to coarser LOD levels at shorter distances.
                    UnityEngine.QualitySettings.lodBias = mobile ? 0.55f : 0.65f;
                    // A maximum LOD level of 1 leaves out LOD 0, so models never use their most
                    // detailed mesh on this tier.
                    UnityEngine.QualitySettings.maximumLODLevel = 1;
                    // A mipmap limit of 1 loads textures from their second mip, half the full
                    // width and height; only mobile gets this, and only on the two lowest tiers.
                    UnityEngine.QualitySettings.globalTextureMipmapLimit = mobile ? 1 : 0;
                    UnityEngine.QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
                    UnityEngine.QualitySettings.realtimeReflectionProbes = false;
                    UnityEngine.QualitySettings.softParticles = false;
                    // The particle collision raycast budget rises tier by tier, on desktop from 16
                    // here to 512 on Ultra.
                    UnityEngine.QualitySettings.particleRaycastBudget = 16;
                    break;
                case QualityTier.Low:
                    UnityEngine.QualitySettings.pixelLightCount = mobile ? 0 : 1;
                    UnityEngine.QualitySettings.shadows = mobile ? ShadowQuality.Disable : ShadowQuality.HardOnly;
                    UnityEngine.QualitySettings.shadowDistance = mobile ? 0f : 20f;
                    UnityEngine.QualitySettings.shadowCascades = 0;
                    UnityEngine.QualitySettings.lodBias = mobile ? 0.7f : 0.85f;
                    UnityEngine.QualitySettings.maximumLODLevel = mobile ? 1 : 0;
                    UnityEngine.QualitySettings.globalTextureMipmapLimit = mobile ? 1 : 0;
                    UnityEngine.QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
                    UnityEngine.QualitySettings.realtimeReflectionProbes = false;
                    UnityEngine.QualitySettings.softParticles = false;
                    UnityEngine.QualitySettings.particleRaycastBudget = 32;
                    break;
                case QualityTier.Medium:
                    UnityEngine.QualitySettings.pixelLightCount = mobile ? 1 : 2;
                    UnityEngine.QualitySettings.shadows = ShadowQuality.HardOnly;
                    UnityEngine.QualitySettings.shadowDistance = mobile ? 25f : 45f;
                    UnityEngine.QualitySettings.shadowCascades = mobile ? 0 : 2;
                    UnityEngine.QualitySettings.lodBias = mobile ? 0.9f : 1.15f;
                    UnityEngine.QualitySettings.maximumLODLevel = 0;
                    UnityEngine.QualitySettings.globalTextureMipmapLimit = 0;
                    UnityEngine.QualitySettings.anisotropicFiltering = mobile ? AnisotropicFiltering.Disable : AnisotropicFiltering.Enable;
                    UnityEngine.QualitySettings.realtimeReflectionProbes = !mobile;
                    UnityEngine.QualitySettings.softParticles = !mobile;
                    UnityEngine.QualitySettings.particleRaycastBudget = mobile ? 64 : 128;
                    break;
                case QualityTier.High:
                    UnityEngine.QualitySettings.pixelLightCount = mobile ? 2 : 4;
                    UnityEngine.QualitySettings.shadows = ShadowQuality.All;
                    UnityEngine.QualitySettings.shadowDistance = mobile ? 40f : 80f;
                    UnityEngine.QualitySettings.shadowCascades = 2;
                    UnityEngine.QualitySettings.lodBias = mobile ? 1.05f : 1.5f;
                    UnityEngine.QualitySettings.maximumLODLevel = 0;
                    UnityEngine.QualitySettings.globalTextureMipmapLimit = 0;
                    UnityEngine.QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
                    UnityEngine.QualitySettings.realtimeReflectionProbes = !mobile;
                    UnityEngine.QualitySettings.softParticles = true;
                    UnityEngine.QualitySettings.particleRaycastBudget = mobile ? 128 : 256;
                    break;
                // Ultra and any value outside the named tiers land here.
                default:
                    UnityEngine.QualitySettings.pixelLightCount = mobile ? 2 : 8;
                    UnityEngine.QualitySettings.shadows = ShadowQuality.All;
                    UnityEngine.QualitySettings.shadowDistance = mobile ? 50f : 150f;
                    UnityEngine.QualitySettings.shadowCascades = mobile ? 2 : 4;
                    UnityEngine.QualitySettings.lodBias = mobile ? 1.15f : 2f;
                    UnityEngine.QualitySettings.maximumLODLevel = 0;
                    UnityEngine.QualitySettings.globalTextureMipmapLimit = 0;
                    // ForceEnable applies anisotropic filtering to every texture regardless of its
                    // own import setting, while Enable on High and desktop Medium honours that
                    // setting.
                    UnityEngine.QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
                    UnityEngine.QualitySettings.realtimeReflectionProbes = !mobile;
                    UnityEngine.QualitySettings.softParticles = true;
                    UnityEngine.QualitySettings.particleRaycastBudget = mobile ? 160 : 512;
                    break;
            }
        }

        private static void ApplyCamera(QualityTier tier, bool mobile)
        {
            // Without a main camera only the global settings change; camera flags wait for the
            // next Apply.
            Camera main = Camera.main;

            if (main == null)
            {
                return;
            }

            bool lowTier = tier == QualityTier.VeryLow || tier == QualityTier.Low;
            // HDR is turned off on mobile and on the two lowest tiers.
            main.allowHDR = !lowTier && !mobile;
            // Relies on the enum order: Medium, High and Ultra allow MSAA on every platform, and
            // VeryLow and Low never do.
            main.allowMSAA = tier >= QualityTier.Medium;
            // Set on every call whatever the tier or platform.
            main.useOcclusionCulling = true;
        }
    }
}
