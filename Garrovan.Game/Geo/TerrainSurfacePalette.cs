/*
 * Builds a compact terrain layer palette for one map. Each surface id in the sample set is
 * resolved to a global layer index, and usage is counted per global layer. Only the layers
 * actually used are copied into a local array, ordered by usage. The Result holds that array, the
 * surface-id-to-local-index map for painting, and the counts of total and unresolved samples.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garrovan.Game.Geo
{
    /// <summary>
    /// Maps the installed map's sparse material ids onto the immutable global Unity
    /// TerrainLayer array. Every Unity terrain tile receives the same local palette,
    /// so movement between adjacent tiles cannot introduce a new layer order.
    /// </summary>
    public static class TerrainSurfacePalette
    {
        public sealed class Result
        {
            public TerrainLayer[] Layers { get; }
            public Dictionary<byte, int> LocalLayerBySurface { get; }
            /// <summary>
            /// Counts samples, not distinct ids, whose surface id had no valid global layer and
            /// fell back to global layer 0.
            /// </summary>
            public int UnknownSampleCount { get; }
            public int SampleCount { get; }

            internal Result(
                TerrainLayer[] layers,
                Dictionary<byte, int> localLayerBySurface,
                int unknownSampleCount,
                int sampleCount)
            {
                Layers = layers;
                LocalLayerBySurface = localLayerBySurface;
                UnknownSampleCount = unknownSampleCount;
                SampleCount = sampleCount;
            }
        }

        public static Result Build(
            byte[] surfaceIds,
            TerrainLayer[] globalLayers,
            IReadOnlyDictionary<int, int> globalLayerBySurface)
        {
            if (surfaceIds == null)
            {
                throw new ArgumentNullException(nameof(surfaceIds));
            }

            if (globalLayers == null || globalLayers.Length == 0)
            {
                throw new ArgumentException(
                    "At least one global TerrainLayer is required.",
                    nameof(globalLayers));
            }

            if (globalLayerBySurface == null)
            {
                throw new ArgumentNullException(nameof(globalLayerBySurface));
            }

            int[] usageByGlobalLayer = new int[globalLayers.Length];
            var resolvedBySurface = new Dictionary<byte, int>();
            int unknownSampleCount = 0;

            foreach (byte surfaceId in surfaceIds)
            {
                // The byte id is widened to int for the lookup; a missing id or an out-of-range
                // index counts as unknown and goes to global layer 0, which the argument check
                // guarantees exists.
                if (!globalLayerBySurface.TryGetValue(surfaceId, out int globalLayerIndex) ||
                    globalLayerIndex < 0 ||
                    globalLayerIndex >= globalLayers.Length)
                {
                    globalLayerIndex = 0;
                    unknownSampleCount++;
                }

                usageByGlobalLayer[globalLayerIndex]++;
                // A repeated id resolves to the same index every time, so overwriting leaves
                // exactly one entry per distinct id.
                resolvedBySurface[surfaceId] = globalLayerIndex;
            }

            var usedLayers = new List<int>();

            for (int i = 0; i < usageByGlobalLayer.Length; i++)
            {
                if (usageByGlobalLayer[i] > 0)
                {
                    usedLayers.Add(i);
                }
            }

            // Only reachable when surfaceIds is empty; keeping layer 0 means the palette is never
            // empty.
            if (usedLayers.Count == 0)
            {
                usedLayers.Add(0);
            }

            // Most-used terrain first gives the common patches the cheapest early
            // indices. The original global id is the deterministic tie-breaker.
            usedLayers.Sort((left, right) =>
            {
                // Comparing right against left sorts usage in descending order, with index
                // ascending on ties: usages [2, 0, 2] give the order [0, 2].
                int compareUsage = usageByGlobalLayer[right].CompareTo(usageByGlobalLayer[left]);

                return compareUsage != 0 ? compareUsage : left.CompareTo(right);
            });

            var localByGlobal = new Dictionary<int, int>();
            var localLayers = new TerrainLayer[usedLayers.Count];

            for (int localIndex = 0; localIndex < usedLayers.Count; localIndex++)
            {
                int globalIndex = usedLayers[localIndex];

                localByGlobal[globalIndex] = localIndex;

                localLayers[localIndex] = globalLayers[globalIndex];
            }

            var localLayerBySurface = new Dictionary<byte, int>();

            foreach (KeyValuePair<byte, int> pair in resolvedBySurface)
            {
                // Every resolved global index was counted at least once, so it always has a local
                // index here. Example: ids [7, 7, 3, 9] with the map {7→2, 3→0} over three layers
                // give the local map {7→1, 3→0, 9→0} and UnknownSampleCount 1.
                localLayerBySurface[pair.Key] = localByGlobal[pair.Value];
            }

            return new Result(
                localLayers,
                localLayerBySurface,
                unknownSampleCount,
                surfaceIds.Length);
        }
    }
}
