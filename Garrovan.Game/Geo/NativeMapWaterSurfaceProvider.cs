/*
 * Answers water queries from the installed native map, converting its protocol samples into
 * WaterSurfaceSample values in world units by dividing the fixed-point height and flow by 1000.
 * Single-point lookups return false for failed or dry points. Grid lookups keep every converted
 * cell, wet or dry, in the native sample order, and return true only if at least one cell holds
 * water.
 */
using Alteren.Protocol;
using UnityEngine;

namespace Garrovan.Game.Geo
{
    /// <summary>
    /// Adapts installed Native Map water bodies to the renderer's surface contract.
    /// The renderer continues to own Unity mesh creation; this adapter owns only
    /// typed lookup and coordinate conversion from the native protocol.
    /// </summary>
    public sealed class NativeMapWaterSurfaceProvider : IWaterGridSurfaceProvider
    {
        public bool TrySample(float worldX, float worldZ, out WaterSurfaceSample sample)
        {
            // A failed native lookup and a successful one that reports no water are treated alike,
            // so callers see false either way.
            if (!NativeInstalledMap.TrySampleWater(worldX, worldZ, out NativeWaterSample native) ||
                !native.HasWater)
            {
                sample = WaterSurfaceSample.None;
                return false;
            }

            sample = Convert(native);

            return true;
        }

        public bool TrySampleGrid(
            float originX,
            float originZ,
            float stepX,
            float stepZ,
            int width,
            int height,
            out WaterSurfaceSample[] samples)
        {
            if (!NativeInstalledMap.TrySampleWaterGrid(
                    originX,
                    originZ,
                    stepX,
                    stepZ,
                    width,
                    height,
                    out NativeWaterSample[] nativeSamples))
            {
                // WaterChunkRenderer treats this empty array as a size mismatch and falls back to
                // per-point sampling.
                samples = System.Array.Empty<WaterSurfaceSample>();

                return false;
            }

            samples = new WaterSurfaceSample[nativeSamples.Length];
            bool result = false;

            for (int i = 0; i < nativeSamples.Length; i++)
            {
                samples[i] = Convert(nativeSamples[i]);
                // An all-dry grid still returns a full array of None samples, but the method
                // returns false.
                result |= nativeSamples[i].HasWater;
            }

            return result;
        }

        private static WaterSurfaceSample Convert(NativeWaterSample native)
        {
            if (!native.HasWater)
            {
                return WaterSurfaceSample.None;
            }

            // Only the FreshWater flag is tested; every other wet sample is reported as Ocean.
            WaterBodyKind kind = (native.Flags & NativeWaterFlags.FreshWater) != 0
                ? WaterBodyKind.Fresh
                : WaterBodyKind.Ocean;

            Vector2 flow = new (native.FlowXMilli / 1000f, native.FlowZMilli / 1000f);

            // Body ids above int.MaxValue are clamped rather than wrapped, so all such ids
            // collapse to int.MaxValue.
            int bodyId = native.WaterBodyId > int.MaxValue
                ? int.MaxValue
                : (int)native.WaterBodyId;

            return new WaterSurfaceSample(
                true,
                native.SurfaceYMillimeters / 1000f,
                kind,
                flow,
                bodyId);
        }
    }
}
