using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garrovan.Game.WorldEnvironment
{
    /// <summary>
    /// Serialized per-water-body state; DefinitionId starts empty rather than null so readers need
    /// no null check.
    /// </summary>
    [Serializable]
    public sealed class WaterBodyState
    {
        public uint WaterBodyId;
        public float LevelMeters;
        public WaterBodyKind Type;
        public float FlowSpeed;
        public float FlowDirectionDegrees;
        public bool Frozen;
        public string DefinitionId = string.Empty;
    }

    [Serializable]
    public sealed class WeatherState
    {
        public WeatherKind Type;
        public float PrecipitationIntensity;
        public float Cloudiness;
        public float WindSpeed;
        public float WindDirectionDegrees;
        public float TemperatureCelsius;
        public uint TransitionDurationMs;
        public ulong TransitionStartedTick;
    }

    [Serializable]
    public sealed class FogState
    {
        public bool Enabled;
        public float Density;
        public float StartDistance;
        public float EndDistance;
        public float BaseHeight;
        public float MaximumHeight;
        public uint TransitionDurationMs;
        public ulong TransitionStartedTick;
    }

    [Serializable]
    public sealed class GroundState
    {
        public float Wetness;
        public float SnowCoverage;
        public float SnowDepthMeters;
        public float IceCoverage;
        public float MudFactor;
        public uint TransitionDurationMs;
        public ulong TransitionStartedTick;
    }

    /// <summary>
    /// Partial update for one water body: a null field leaves the current value unchanged.
    /// </summary>
    public sealed class WaterBodyDeltaData
    {
        public uint WaterBodyId;
        public float? TargetLevelMeters;
        public float? FlowSpeed;
        public float? FlowDirectionDegrees;
        public bool? Frozen;
        public uint TransitionDurationMs;
        public ulong TransitionStartedTick;
    }

    /// <summary>
    /// Delta between two revisions; WaterBodies defaults to an empty array so iteration never meets
    /// null.
    /// </summary>
    public sealed class ZoneEnvironmentDeltaData
    {
        /// <summary>
        /// Revision this delta was computed against; Revision is the one it produces.
        /// </summary>
        public ulong BaseRevision;
        public ulong Revision;
        public ulong ServerTick;
        public WeatherState Weather;
        public FogState Fog;
        public GroundState Ground;
        public IReadOnlyList<WaterBodyDeltaData> WaterBodies = Array.Empty<WaterBodyDeltaData>();
    }
}
