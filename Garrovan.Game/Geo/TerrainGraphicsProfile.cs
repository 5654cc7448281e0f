/*
 * Holds one tier of terrain quality settings as a serializable value, so it can sit in a
 * ScriptableObject and be deep-copied through JsonUtility. Fields come in detailed, medium and
 * background groups: chunk radii, heightmap and alphamap resolutions, pixel errors, basemap
 * distances and shadow flags, plus shader quality and two strength factors.
 */
using System;
using UnityEngine;

namespace Garrovan.Game.Geo
{
    [Serializable]
    public sealed class TerrainGraphicsProfile
    {
        public string name = "Medium";
        public TerrainShaderQuality shaderQuality = TerrainShaderQuality.Medium;

        /// <summary>
        /// The Range and Min attributes only limit Inspector editing; values assigned from code are
        /// not clamped by them.
        /// </summary>
        [Range(0, 3)] public int detailedRadiusChunks = 1;
        [Range(1, 6)] public int mediumRadiusChunks = 2;
        [Range(0, 2)] public int colliderRadiusChunks;

        [Min(33)] public int detailedHeightmapResolution = 129;
        [Min(16)] public int detailedAlphamapResolution = 128;

        [Min(33)] public int mediumHeightmapResolution = 65;
        [Min(16)] public int mediumAlphamapResolution = 32;

        [Min(33)] public int backgroundHeightmapResolution = 65;
        [Min(16)] public int backgroundAlphamapResolution = 32;

        [Min(1)] public float detailedHeightmapPixelError = 5f;
        [Min(1)] public float mediumHeightmapPixelError = 14f;
        [Min(1)] public float backgroundHeightmapPixelError = 28f;

        [Min(16)] public float detailedBasemapDistance = 768f;
        [Min(16)] public float mediumBasemapDistance = 384f;
        [Min(16)] public float backgroundBasemapDistance = 1500f;

        public bool detailedShadows = true;
        public bool mediumShadows;
        public bool backgroundShadows;
        public bool drawInstanced = true;

        [Range(0f, 1f)] public float detailStrength = 1f;
        [Range(0f, 1f)] public float normalStrength = 1f;
    }
}
