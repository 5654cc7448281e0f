/*
 * Computes the animated water height and the depth at a world position. The height is a provider
 * sample or the definition's base level, plus a sum of sine waves from the definition. Negative
 * infinity means there is no water at that position.
 */
using UnityEngine;

namespace Garrovan.Game.Geo
{
    public static class WaterSurfaceMath
    {
        private const float TwoPi = Mathf.PI * 2f;

        public static float SampleHeight(
            WaterDefinitionSnapshot definition,
            IWaterSurfaceProvider surfaceProvider,
            Vector3 worldPosition,
            float time)
        {
            if (definition == null || !definition.Enabled)
            {
                return float.NegativeInfinity;
            }

            float height = definition.BaseLevel;

            // A provider that returns false, as the native provider does for dry points, leaves
            // the base level in place; only a true return with HasWater false yields no water.
            if (surfaceProvider != null &&
                surfaceProvider.TrySample(
                    worldPosition.x,
                    worldPosition.z,
                    out WaterSurfaceSample sample))
            {
                if (!sample.HasWater)
                {
                    return float.NegativeInfinity;
                }

                height = sample.BaseLevel;
            }

            foreach (WaterWave rawWave in definition.Waves)
            {
                WaterWave wave = rawWave;

                if (wave.amplitude <= 0f || wave.wavelength <= 0.0001f)
                {
                    continue;
                }

                Vector2 direction = wave.direction.sqrMagnitude > 0.0001f
                    ? wave.direction.normalized
                    : Vector2.right;

                // The phase is the distance along the wave direction times 2π / wavelength, plus
                // time × speed: wavelength 10 at x 2.5 with direction (1, 0) and time 0 gives π/2
                // and adds the full amplitude.
                float phase =
                    Vector2.Dot(new Vector2(worldPosition.x, worldPosition.z), direction) *
                    (TwoPi / wave.wavelength) +
                    time * wave.speed;

                height += Mathf.Sin(phase) * wave.amplitude;
            }

            return height;
        }

        public static float SampleDepth(
            WaterDefinitionSnapshot definition,
            IWaterSurfaceProvider surfaceProvider,
            Vector3 worldPosition,
            float time)
        {
            float surface = SampleHeight(definition, surfaceProvider, worldPosition, time);

            if (float.IsNegativeInfinity(surface))
            {
                return 0f;
            }

            // Depth is clamped at zero above the surface: a surface at 3 and y 1 give 2.
            return Mathf.Max(0f, surface - worldPosition.y);
        }
    }
}
