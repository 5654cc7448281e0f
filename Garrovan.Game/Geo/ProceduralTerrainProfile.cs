/*
 * Defines the editable noise settings for procedural terrain and the immutable snapshot a
 * generator reads. TerrainGenerationSnapshot combines a GeoManifest, a profile and a seed: it
 * fills gaps in the manifest's arrays with fixed defaults and clamps each profile value, since the
 * Min and Range attributes only constrain input in the Unity inspector.
 */
using System;
using UnityEngine;

namespace Garrovan.Game.Geo
{
    /// <summary>Editable world character. Keep the same values to reproduce the world.</summary>
    [Serializable]
    public sealed class ProceduralTerrainProfile
    {
        public static ProceduralTerrainProfile CreateDefault()
        {
            return new ProceduralTerrainProfile();
        }

        /// <summary>
        /// These attribute limits apply in the inspector; TerrainGenerationSnapshot applies its own
        /// bounds.
        /// </summary>
        [Min(0.00001f)] public float continentScale = 0.00085f;
        [Min(0.00001f)] public float hillScale = 0.0032f;
        [Min(0.00001f)] public float detailScale = 0.012f;
        [Min(0f)] public float domainWarpMeters = 115f;
        [Range(1, 8)] public int octaves = 5;
        [Range(0.1f, 0.9f)] public float persistence = 0.48f;
        [Range(1.2f, 4f)] public float lacunarity = 2.05f;
        [Range(0f, 1f)] public float mountainAmount = 0.38f;
        [Range(0f, 1f)] public float terraceAmount = 0.1f;
        [Min(0f)] public float spawnPlateauRadius = 34f;
        [Min(0f)] public float spawnBlendRadius = 68f;
        [Range(0f, 1f)] public float edgeFalloff = 0.06f;
    }

    public readonly struct TerrainGenerationSnapshot
    {
        public readonly float OriginX, OriginZ, WorldWidth, WorldNorth, MinHeight, MaxHeight;
        public readonly bool HasSpawn;
        public readonly float SpawnX, SpawnZ;
        public readonly float ContinentScale, HillScale, DetailScale, DomainWarpMeters;
        public readonly int Octaves;
        public readonly float Persistence, Lacunarity, MountainAmount, TerraceAmount;
        public readonly float SpawnPlateauRadius, SpawnBlendRadius, EdgeFalloff;
        public readonly int Seed;

        /// <summary>
        /// The manifest is required; a null profile falls back to CreateDefault.
        /// </summary>
        public TerrainGenerationSnapshot(GeoManifest manifest, ProceduralTerrainProfile profile, int seed)
        {
            if (manifest == null) throw new ArgumentNullException(nameof(manifest));
            profile = profile ?? ProceduralTerrainProfile.CreateDefault();
            // Origin is read as [x, z]; any missing entry becomes 0.
            OriginX = manifest.origin != null && manifest.origin.Length > 0 ? manifest.origin[0] : 0f;
            OriginZ = manifest.origin != null && manifest.origin.Length > 1 ? manifest.origin[1] : 0f;
            // Sizes are at least 1 m, and a missing size becomes 1 m.
            WorldWidth = manifest.size_meters != null && manifest.size_meters.Length > 0 ? Math.Max(1f, manifest.size_meters[0]) : 1f;
            WorldNorth = manifest.size_meters != null && manifest.size_meters.Length > 1 ? Math.Max(1f, manifest.size_meters[1]) : 1f;
            MinHeight = manifest.height_range != null && manifest.height_range.Length > 0 ? manifest.height_range[0] : 0f;
            // A missing maximum becomes minimum plus 100 m, so a height_range of [20] gives
            // 20..120.
            MaxHeight = manifest.height_range != null && manifest.height_range.Length > 1 ? manifest.height_range[1] : MinHeight + 100f;
            HasSpawn = manifest.default_spawn != null;
            // default_spawn.y is used as the Z coordinate; without a spawn the world centre is
            // used, so origin (0,0) and size 2000 by 1000 give (1000, 500).
            SpawnX = HasSpawn ? manifest.default_spawn.x : OriginX + WorldWidth * 0.5f;
            SpawnZ = HasSpawn ? manifest.default_spawn.y : OriginZ + WorldNorth * 0.5f;
            ContinentScale = Math.Max(0.00001f, profile.continentScale);
            HillScale = Math.Max(0.00001f, profile.hillScale);
            DetailScale = Math.Max(0.00001f, profile.detailScale);
            DomainWarpMeters = Math.Max(0f, profile.domainWarpMeters);
            // These bounds can be wider than the inspector's: persistence 0..1 instead of
            // 0.1..0.9, lacunarity at least 1.01 instead of 1.2.
            Octaves = Clamp(profile.octaves, 1, 8);
            Persistence = Clamp01(profile.persistence);
            Lacunarity = Math.Max(1.01f, profile.lacunarity);
            MountainAmount = Clamp01(profile.mountainAmount);
            TerraceAmount = Clamp01(profile.terraceAmount);
            SpawnPlateauRadius = Math.Max(0f, profile.spawnPlateauRadius);
            // The blend radius is raised to at least the plateau radius, so plateau 34 with blend
            // 20 gives 34.
            SpawnBlendRadius = Math.Max(SpawnPlateauRadius, profile.spawnBlendRadius);
            EdgeFalloff = Clamp01(profile.edgeFalloff);
            Seed = seed;
        }

        static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }
    }
}
