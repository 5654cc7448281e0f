/*
 * Defines the immutable values passed between water providers, chunk rendering and queries.
 * WaterSurfaceSample carries one point's wet flag, surface height, body kind, flow and body id.
 * WaterDefinitionSnapshot holds the settings that chunks, shader globals and wave sampling read.
 * Both types are set only through their constructors.
 */
using System;

namespace Garrovan.Game.Geo
{
    public readonly struct WaterSurfaceSample
    {
        public readonly bool HasWater;
        public readonly float BaseLevel;
        public readonly WaterBodyKind Kind;
        public readonly UnityEngine.Vector2 Flow;
        public readonly int BodyId;

        public WaterSurfaceSample(
            bool hasWater,
            float baseLevel,
            WaterBodyKind kind,
            UnityEngine.Vector2 flow,
            int bodyId)
        {
            HasWater = hasWater;
            BaseLevel = baseLevel;
            Kind = kind;
            Flow = flow;
            BodyId = bodyId;
        }

        /// <summary>
        /// Builds a fresh dry sample on each access, with zero height and flow, Ocean kind and body
        /// id 0.
        /// </summary>
        public static WaterSurfaceSample None => new(
            false,
            0f,
            WaterBodyKind.Ocean,
            UnityEngine.Vector2.zero,
            0);
    }

    /// <summary>
    /// Immutable runtime view of water settings. The ScriptableObject is an authoring convenience,
    /// not an API consumed by movement or rendering systems.
    /// </summary>
    public sealed class WaterDefinitionSnapshot
    {
        public bool Enabled { get; }
        public float BaseLevel { get; }
        /// <summary>
        /// SeaLevel is an alias that always equals BaseLevel.
        /// </summary>
        public float SeaLevel => BaseLevel;
        public float ChunkSize { get; }
        /// <summary>
        /// Counts chunks on each side of the centre chunk, so radius 2 covers a 5 × 5 block.
        /// </summary>
        public int VisibleRadius { get; }
        public int MeshResolution { get; }
        public float MovementCheckInterval { get; }
        public bool CastShadows { get; }
        public bool ReceiveShadows { get; }
        public float UnderwaterEnterDepth { get; }
        public float UnderwaterExitHeight { get; }
        public WaterWave[] Waves { get; }

        public WaterDefinitionSnapshot(
            bool enabled,
            float baseLevel,
            float chunkSize,
            int visibleRadius,
            int meshResolution,
            float movementCheckInterval,
            bool castShadows,
            bool receiveShadows,
            float underwaterEnterDepth,
            float underwaterExitHeight,
            WaterWave[] waves)
        {
            Enabled = enabled;
            BaseLevel = baseLevel;
            ChunkSize = chunkSize;
            VisibleRadius = visibleRadius;
            MeshResolution = meshResolution;
            MovementCheckInterval = movementCheckInterval;
            CastShadows = castShadows;
            ReceiveShadows = receiveShadows;
            UnderwaterEnterDepth = underwaterEnterDepth;
            UnderwaterExitHeight = underwaterExitHeight;
            // A null wave array becomes empty, so wave loops can iterate it without null checks.
            Waves = waves ?? Array.Empty<WaterWave>();
        }
    }
}
