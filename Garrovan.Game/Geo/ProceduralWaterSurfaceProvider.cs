/*
 * Supplies water everywhere from a WaterProfile, as an Ocean sample with zero flow and body id 1.
 * A missing or disabled profile means no water anywhere. Otherwise each point gets the base level,
 * optionally shifted by seeded Perlin noise.
 */
using UnityEngine;

namespace Garrovan.Game.Geo
{
    public sealed class ProceduralWaterSurfaceProvider : IWaterSurfaceProvider
    {
        private readonly WaterProfile profile;
        private readonly int seed;

        public ProceduralWaterSurfaceProvider(WaterProfile profile, int seed)
        {
            this.profile = profile;
            this.seed = seed;
        }

        public bool TrySample(float worldX, float worldZ, out WaterSurfaceSample sample)
        {
            if (profile == null || !profile.enabled)
            {
                sample = WaterSurfaceSample.None;
                return false;
            }

            float level = profile.baseLevel;

            if (profile.levelMode == WaterLevelMode.Procedural &&
                profile.levelVariationAmplitude > 0f)
            {
                // The scale is clamped to a tiny positive value, so a zero or negative scale
                // cannot collapse or mirror the noise coordinates.
                float frequency = Mathf.Max(0.000001f, profile.levelVariationScale);
                // Each hashed offset lies in [0, 8192], moving every seed to its own region of the
                // Perlin field; the Z offset hashes a differently mixed seed.
                float seedOffsetX = Hash01(seed) * 8192f;
                float seedOffsetZ = Hash01(unchecked((int)0x9E3779B9) ^ seed) * 8192f;

                float noise = Mathf.PerlinNoise(
                    seedOffsetX + worldX * frequency,
                    seedOffsetZ + worldZ * frequency);

                // Remapping noise to -1..1 makes the amplitude a symmetric swing: noise 0.75 with
                // amplitude 2 adds 1.
                noise = noise * 2f - 1f;

                level += noise * profile.levelVariationAmplitude;
            }

            sample = new WaterSurfaceSample(
                true,
                level,
                WaterBodyKind.Ocean,
                Vector2.zero,
                1);

            return true;
        }

        private static float Hash01(int value)
        {
            unchecked
            {
                uint mixed = (uint)value;

                mixed = (mixed ^ (mixed >> 16)) * 0x7FEB352D;
                mixed = (mixed ^ (mixed >> 15)) * 0x846CA68B;
                mixed ^= mixed >> 16;

                // The low 24 bits divided by their maximum give a value in [0, 1] with both ends
                // reachable.
                return (mixed & 0xFFFFFF) / (float)0xFFFFFF;
            }
        }
    }
}
