/*
 * Holds one zone's environment: water bodies keyed by id, plus weather, fog and ground blocks. The
 * state is updated from full snapshots or from incremental deltas. Replace and ReplaceFrom install
 * a full state by cloning every input, so callers can keep changing what they passed in.
 * ApplyDelta works only after an authoritative snapshot and enforces revision order. It patches
 * known water bodies in place and swaps whole weather, fog or ground blocks. Changed fires after
 * each replace and after each accepted delta, and WaterBodyChanged fires for each patched body.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garrovan.Game.WorldEnvironment
{
    /// <summary>
    /// These are plain data holders. Replace stores clones of them, so editing an instance after
    /// passing it in does not change the state.
    /// </summary>
    [Serializable]
    public sealed class WaterBodyState
    {
        /// <summary>
        /// Id 0 is reserved: Replace drops any body whose id is 0.
        /// </summary>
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
    /// A null nullable field leaves the matching value of the stored body unchanged.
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

    public sealed class ZoneEnvironmentDeltaData
    {
        /// <summary>
        /// A value of 0 in BaseRevision or Revision switches off the matching check in ApplyDelta.
        /// </summary>
        public ulong BaseRevision;
        public ulong Revision;
        public ulong ServerTick;
        public WeatherState Weather;
        public FogState Fog;
        public GroundState Ground;
        /// <summary>
        /// Defaults to an empty list so ApplyDelta can iterate it without a null check.
        /// </summary>
        public IReadOnlyList<WaterBodyDeltaData> WaterBodies = Array.Empty<WaterBodyDeltaData>();
    }

    public sealed class ZoneEnvironmentState
    {
        /// <summary>
        /// Exposed read-only through WaterBodies, but ApplyDelta mutates the stored WaterBodyState
        /// objects in place. Any reference a subscriber holds therefore sees later changes.
        /// </summary>
        private readonly Dictionary<uint, WaterBodyState> waterBodies = new Dictionary<uint, WaterBodyState>();
        public ulong Revision { get; private set; }
        public ulong ServerTick { get; private set; }
        public IReadOnlyDictionary<uint, WaterBodyState> WaterBodies { get { return waterBodies; } }
        public WeatherState Weather { get; private set; } = new WeatherState();
        public FogState Fog { get; private set; } = new FogState();
        public GroundState Ground { get; private set; } = new GroundState();
        /// <summary>
        /// Stays false until Replace runs with authoritative set to true. Legacy manifest states
        /// are non-authoritative.
        /// </summary>
        public bool HasAuthoritativeSnapshot { get; private set; }

        public event Action Changed; public event Action<WaterBodyState> WaterBodyChanged;

        public void Replace(ulong revision, ulong serverTick, IEnumerable<WaterBodyState> bodies, WeatherState weather = null, FogState fog = null, GroundState ground = null, bool authoritative = true)
        {
            waterBodies.Clear();
            // Null bodies and id 0 are skipped. When ids repeat, the later body overwrites the
            // earlier one.
            if (bodies != null) foreach (var b in bodies) if (b != null && b.WaterBodyId != 0) waterBodies[b.WaterBodyId] = Clone(b);
            // Null blocks become fresh defaults, so Weather, Fog and Ground are never null.
            // Changed is raised only after every field is set.
            Revision = revision; ServerTick = serverTick; Weather = Clone(weather) ?? new WeatherState(); Fog = Clone(fog) ?? new FogState(); Ground = Clone(ground) ?? new GroundState(); HasAuthoritativeSnapshot = authoritative; Changed?.Invoke();
        }

        public void ReplaceFrom(ZoneEnvironmentState source)
        {
            if (source == null) return;
            // The bodies are copied first, because Replace clears them when source is this state.
            Replace(source.Revision, source.ServerTick, new List<WaterBodyState>(source.WaterBodies.Values), source.Weather, source.Fog, source.Ground, source.HasAuthoritativeSnapshot);
        }

        public bool ApplyDelta(ZoneEnvironmentDeltaData delta)
        {
            // A delta needs an authoritative base, so any delta before the first authoritative
            // Replace is rejected.
            if (delta == null || !HasAuthoritativeSnapshot) return false;
            // Stale revisions are refused. With Revision 5, a delta carrying 4 or 5 is rejected
            // and one carrying 6 passes.
            if (delta.Revision != 0 && delta.Revision <= Revision) return false;
            // The delta must build on the current revision. A BaseRevision of 4 while Revision is
            // 5 is rejected, so a missed delta is never skipped over.
            if (delta.BaseRevision != 0 && delta.BaseRevision != Revision) return false;
            // Deltas for ids that are not already stored are ignored, so deltas cannot add water
            // bodies.
            foreach (var b in delta.WaterBodies) if (b != null && waterBodies.TryGetValue(b.WaterBodyId, out var s))
            {
                if (b.TargetLevelMeters.HasValue) s.LevelMeters = b.TargetLevelMeters.Value;
                if (b.FlowSpeed.HasValue) s.FlowSpeed = b.FlowSpeed.Value;
                if (b.FlowDirectionDegrees.HasValue) s.FlowDirectionDegrees = b.FlowDirectionDegrees.Value;
                // WaterBodyChanged is raised for each matched body, even when its entry set no
                // fields, and it fires before Changed.
                if (b.Frozen.HasValue) s.Frozen = b.Frozen.Value; WaterBodyChanged?.Invoke(s); }
            // Each block is replaced whole by a copy, not merged field by field.
            if (delta.Weather != null) Weather = Clone(delta.Weather);
            if (delta.Fog != null) Fog = Clone(delta.Fog);
            if (delta.Ground != null) Ground = Clone(delta.Ground);
            // A delta Revision of 0 bumps the revision by one, for example 5 to 6. ServerTick is
            // always overwritten, even with 0.
            Revision = delta.Revision == 0 ? Revision + 1 : delta.Revision; ServerTick = delta.ServerTick; Changed?.Invoke(); return true;
        }

        public bool TryGetWaterBody(uint id, out WaterBodyState body) => waterBodies.TryGetValue(id, out body);
        /// <summary>
        /// Builds a single non-authoritative body with id 1. ApplyDelta rejects deltas on this
        /// state until an authoritative Replace.
        /// </summary>
        public static ZoneEnvironmentState FromLegacyManifest(float waterLevel) { var s = new ZoneEnvironmentState(); s.Replace(0, 0, new[] { new WaterBodyState { WaterBodyId = 1, DefinitionId = "legacy_default_water", LevelMeters = waterLevel } }, null, null, null, false); return s; }
        /// <summary>
        /// Copies field by field and turns a null DefinitionId into an empty string.
        /// </summary>
        private static WaterBodyState Clone(WaterBodyState s) => s == null ? null : new WaterBodyState { WaterBodyId = s.WaterBodyId, DefinitionId = s.DefinitionId ?? string.Empty, LevelMeters = s.LevelMeters, Type = s.Type, FlowSpeed = s.FlowSpeed, FlowDirectionDegrees = s.FlowDirectionDegrees, Frozen = s.Frozen };
        /// <summary>
        /// Returning null for null input lets Replace and ApplyDelta choose a default with ?? or
        /// skip the block.
        /// </summary>
        private static WeatherState Clone(WeatherState s) => s == null ? null : new WeatherState { Type = s.Type, PrecipitationIntensity = s.PrecipitationIntensity, Cloudiness = s.Cloudiness, WindSpeed = s.WindSpeed, WindDirectionDegrees = s.WindDirectionDegrees, TemperatureCelsius = s.TemperatureCelsius, TransitionDurationMs = s.TransitionDurationMs, TransitionStartedTick = s.TransitionStartedTick };
        private static FogState Clone(FogState s) => s == null ? null : new FogState { Enabled = s.Enabled, Density = s.Density, StartDistance = s.StartDistance, EndDistance = s.EndDistance, BaseHeight = s.BaseHeight, MaximumHeight = s.MaximumHeight, TransitionDurationMs = s.TransitionDurationMs, TransitionStartedTick = s.TransitionStartedTick };
        private static GroundState Clone(GroundState s) => s == null ? null : new GroundState { Wetness=s.Wetness, SnowCoverage=s.SnowCoverage, SnowDepthMeters=s.SnowDepthMeters, IceCoverage=s.IceCoverage, MudFactor=s.MudFactor, TransitionDurationMs=s.TransitionDurationMs, TransitionStartedTick=s.TransitionStartedTick };
    }
}
