/*
 * Picks a TerrainGraphicsProfile for a Unity quality level and returns a private copy of it. Five
 * tiers, from very low to ultra, live as serialized fields seeded by the Create methods, while
 * ResolveBuiltIn uses fresh built-in tiers instead of an asset. Resolution first matches keywords
 * in the level's name from QualitySettings.names. If no keyword matches, it falls back to the
 * level's position among qualityCount levels. It then clones the chosen tier and, on mobile,
 * clamps it to fixed ceilings, so callers may change the result without touching the stored tiers.
 */
using UnityEngine;

namespace Garrovan.Game.Geo
{
    [CreateAssetMenu(menuName = "Garrovan Game/Geo/Terrain Graphics Profile Set", fileName = "TerrainGraphicsProfileSet")]
    public sealed class TerrainGraphicsProfileSet : ScriptableObject
    {
        /// <summary>
        /// Initializers seed a new asset with the built-in presets; values saved in the asset
        /// replace them when it loads.
        /// </summary>
        [SerializeField] private TerrainGraphicsProfile veryLow = CreateVeryLow();
        [SerializeField] private TerrainGraphicsProfile low = CreateLow();
        [SerializeField] private TerrainGraphicsProfile medium = CreateMedium();
        [SerializeField] private TerrainGraphicsProfile high = CreateHigh();
        [SerializeField] private TerrainGraphicsProfile ultra = CreateUltra();

        /// <summary>
        /// Name matching wins over position, so a reordered quality list still maps by name where
        /// the names allow it.
        /// </summary>
        public TerrainGraphicsProfile Resolve(int qualityLevel, int qualityCount, bool mobile)
        {
            var resolved = ResolveByQualityName(qualityLevel, veryLow, low, medium, high, ultra)
                ?? ResolveByIndex(qualityLevel, qualityCount, veryLow, low, medium, high, ultra);
            return CloneAndApplyPlatformCap(resolved, mobile);
        }

        /// <summary>
        /// Builds a fresh set of presets on each call, so it needs no asset and ignores any
        /// Inspector edits.
        /// </summary>
        public static TerrainGraphicsProfile ResolveBuiltIn(int qualityLevel, int qualityCount, bool mobile)
        {
            var veryLow = CreateVeryLow();
            var low = CreateLow();
            var medium = CreateMedium();
            var high = CreateHigh();
            var ultra = CreateUltra();
            var resolved = ResolveByQualityName(qualityLevel, veryLow, low, medium, high, ultra)
                ?? ResolveByIndex(qualityLevel, qualityCount, veryLow, low, medium, high, ultra);
            return CloneAndApplyPlatformCap(resolved, mobile);
        }

        private static TerrainGraphicsProfile ResolveByQualityName(
            int qualityLevel,
            TerrainGraphicsProfile veryLow,
            TerrainGraphicsProfile low,
            TerrainGraphicsProfile medium,
            TerrainGraphicsProfile high,
            TerrainGraphicsProfile ultra)
        {
            // A level outside the names array returns null, which sends the caller to the
            // index-based fallback.
            var names = QualitySettings.names;
            if (qualityLevel < 0 || qualityLevel >= names.Length)
                return null;

            var qualityName = names[qualityLevel]?.Trim().ToLowerInvariant() ?? string.Empty;
            // Order matters: very low is tested before low because "very low" also contains "low",
            // and ultra before high so a name holding both words maps to ultra. The Cyrillic stems
            // match the same tiers in Russian level names. A null name became empty above and
            // matches nothing.
            if (qualityName.Contains("very low") || qualityName.Contains("verylow") || qualityName.Contains("миним"))
                return veryLow;
            if (qualityName.Contains("ultra") || qualityName.Contains("ультра"))
                return ultra;
            if (qualityName.Contains("high") || qualityName.Contains("высок"))
                return high;
            if (qualityName.Contains("medium") || qualityName.Contains("средн"))
                return medium;
            if (qualityName.Contains("low") || qualityName.Contains("низк"))
                return low;

            // Names with none of the keywords fall back to index mapping.
            return null;
        }

        private static TerrainGraphicsProfile ResolveByIndex(
            int qualityLevel,
            int qualityCount,
            TerrainGraphicsProfile veryLow,
            TerrainGraphicsProfile low,
            TerrainGraphicsProfile medium,
            TerrainGraphicsProfile high,
            TerrainGraphicsProfile ultra)
        {
            // With one level the division below would divide by zero, and with none by a negative
            // count, so the medium tier is used instead.
            if (qualityCount <= 1)
                return medium;

            // Maps the level onto 0..1 and buckets it; with six levels, 0 gives 0 (very low), 1
            // gives 0.2 (low), 2 gives 0.4 and 3 gives 0.6 (medium), 4 gives 0.8 (high) and 5
            // gives 1 (ultra). Clamp01 sends negative or too-large levels to the ends.
            var normalized = Mathf.Clamp01((float)qualityLevel / (qualityCount - 1));
            return normalized < 0.2f ? veryLow :
                normalized < 0.4f ? low :
                normalized < 0.7f ? medium :
                normalized < 0.9f ? high : ultra;
        }

        private static TerrainGraphicsProfile CloneAndApplyPlatformCap(TerrainGraphicsProfile source, bool mobile)
        {
            // Serializing to JSON and back yields a separate object, so later edits to the result
            // do not write into the stored tier.
            var copy = JsonUtility.FromJson<TerrainGraphicsProfile>(JsonUtility.ToJson(source));
            if (!mobile)
                return copy;

            // Mobile ceilings equal the medium preset's radii, resolutions and basemap distances,
            // so medium and lower tiers pass mostly unchanged while ultra drops, for example, from
            // 257 to 129 heightmap samples and from detailed radius 2 to 1. Collider radius is
            // forced to 0 and only detailed shadows may remain.
            copy.detailedRadiusChunks = Mathf.Min(copy.detailedRadiusChunks, 1);
            copy.mediumRadiusChunks = Mathf.Min(copy.mediumRadiusChunks, 2);
            copy.colliderRadiusChunks = 0;
            // Any shader quality whose enum value is above High is lowered to High; lower ones are
            // kept.
            copy.shaderQuality = copy.shaderQuality > TerrainShaderQuality.High ? TerrainShaderQuality.High : copy.shaderQuality;
            copy.detailedHeightmapResolution = Mathf.Min(copy.detailedHeightmapResolution, 129);
            copy.detailedAlphamapResolution = Mathf.Min(copy.detailedAlphamapResolution, 128);
            copy.mediumHeightmapResolution = Mathf.Min(copy.mediumHeightmapResolution, 65);
            copy.mediumAlphamapResolution = Mathf.Min(copy.mediumAlphamapResolution, 32);
            copy.backgroundHeightmapResolution = Mathf.Min(copy.backgroundHeightmapResolution, 65);
            copy.backgroundAlphamapResolution = Mathf.Min(copy.backgroundAlphamapResolution, 32);
            copy.mediumShadows = false;
            copy.backgroundShadows = false;
            copy.detailedBasemapDistance = Mathf.Min(copy.detailedBasemapDistance, 768f);
            copy.mediumBasemapDistance = Mathf.Min(copy.mediumBasemapDistance, 384f);
            copy.backgroundBasemapDistance = Mathf.Min(copy.backgroundBasemapDistance, 1500f);
            // Pixel error is raised, not lowered: Max keeps at least 4, 12 and 24, so ultra's 2, 6
            // and 16 become 4, 12 and 24, while very low's 12, 24 and 40 stay.
            copy.detailedHeightmapPixelError = Mathf.Max(copy.detailedHeightmapPixelError, 4f);
            copy.mediumHeightmapPixelError = Mathf.Max(copy.mediumHeightmapPixelError, 12f);
            copy.backgroundHeightmapPixelError = Mathf.Max(copy.backgroundHeightmapPixelError, 24f);
            return copy;
        }

        /// <summary>
        /// Returns a new instance on each call, like the other Create methods; fields left out of
        /// the initializer keep the class defaults, such as drawInstanced true and medium and
        /// background shadows off.
        /// </summary>
        private static TerrainGraphicsProfile CreateVeryLow()
        {
            return new TerrainGraphicsProfile
            {
                name = "Very Low", shaderQuality = TerrainShaderQuality.Minimal,
                detailedRadiusChunks = 0, mediumRadiusChunks = 1, colliderRadiusChunks = 0,
                detailedHeightmapResolution = 65, detailedAlphamapResolution = 64,
                mediumHeightmapResolution = 33, mediumAlphamapResolution = 16,
                backgroundHeightmapResolution = 33, backgroundAlphamapResolution = 16,
                detailedHeightmapPixelError = 12f, mediumHeightmapPixelError = 24f,
                backgroundHeightmapPixelError = 40f, detailedBasemapDistance = 256f, mediumBasemapDistance = 192f,
                backgroundBasemapDistance = 800f, detailedShadows = false, detailStrength = 0.2f, normalStrength = 0f
            };
        }

        private static TerrainGraphicsProfile CreateLow()
        {
            return new TerrainGraphicsProfile
            {
                name = "Low", shaderQuality = TerrainShaderQuality.Low,
                detailedRadiusChunks = 1, mediumRadiusChunks = 1, colliderRadiusChunks = 0,
                detailedHeightmapResolution = 65, detailedAlphamapResolution = 64,
                mediumHeightmapResolution = 33, mediumAlphamapResolution = 16,
                backgroundHeightmapResolution = 33, backgroundAlphamapResolution = 16,
                detailedHeightmapPixelError = 9f, mediumHeightmapPixelError = 20f,
                backgroundHeightmapPixelError = 36f, detailedBasemapDistance = 384f, mediumBasemapDistance = 256f,
                backgroundBasemapDistance = 1000f, detailedShadows = false, detailStrength = 0.45f, normalStrength = 0.25f
            };
        }

        private static TerrainGraphicsProfile CreateMedium()
        {
            return new TerrainGraphicsProfile
            {
                name = "Medium", shaderQuality = TerrainShaderQuality.Medium,
                detailedRadiusChunks = 1, mediumRadiusChunks = 2, colliderRadiusChunks = 0,
                detailedHeightmapResolution = 129, detailedAlphamapResolution = 128,
                mediumHeightmapResolution = 65, mediumAlphamapResolution = 32,
                backgroundHeightmapResolution = 65, backgroundAlphamapResolution = 32,
                detailedHeightmapPixelError = 5f, mediumHeightmapPixelError = 14f,
                backgroundHeightmapPixelError = 28f, detailedBasemapDistance = 768f, mediumBasemapDistance = 384f,
                backgroundBasemapDistance = 1500f, detailedShadows = true, detailStrength = 0.75f, normalStrength = 0.65f
            };
        }

        private static TerrainGraphicsProfile CreateHigh()
        {
            return new TerrainGraphicsProfile
            {
                name = "High", shaderQuality = TerrainShaderQuality.High,
                detailedRadiusChunks = 1, mediumRadiusChunks = 3, colliderRadiusChunks = 1,
                detailedHeightmapResolution = 129, detailedAlphamapResolution = 128,
                mediumHeightmapResolution = 65, mediumAlphamapResolution = 64,
                backgroundHeightmapResolution = 129, backgroundAlphamapResolution = 64,
                detailedHeightmapPixelError = 3f, mediumHeightmapPixelError = 9f,
                backgroundHeightmapPixelError = 20f, detailedBasemapDistance = 1100f, mediumBasemapDistance = 650f,
                backgroundBasemapDistance = 2200f, detailedShadows = true, mediumShadows = true, detailStrength = 1f, normalStrength = 1f
            };
        }

        /// <summary>
        /// Ultra is the only tier with a detailed radius of 2 and 257-sample detailed heightmaps;
        /// on mobile both are capped back to the medium values.
        /// </summary>
        private static TerrainGraphicsProfile CreateUltra()
        {
            return new TerrainGraphicsProfile
            {
                name = "Ultra", shaderQuality = TerrainShaderQuality.Ultra,
                detailedRadiusChunks = 2, mediumRadiusChunks = 4, colliderRadiusChunks = 1,
                detailedHeightmapResolution = 257, detailedAlphamapResolution = 256,
                mediumHeightmapResolution = 129, mediumAlphamapResolution = 64,
                backgroundHeightmapResolution = 129, backgroundAlphamapResolution = 64,
                detailedHeightmapPixelError = 2f, mediumHeightmapPixelError = 6f,
                backgroundHeightmapPixelError = 16f, detailedBasemapDistance = 1500f, mediumBasemapDistance = 900f,
                backgroundBasemapDistance = 3000f, detailedShadows = true, mediumShadows = true, detailStrength = 1f, normalStrength = 1f
            };
        }
    }
}
