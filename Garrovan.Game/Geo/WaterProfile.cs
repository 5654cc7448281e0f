/*
 * Holds the designer-facing water settings as an asset and turns them into a
 * WaterDefinitionSnapshot with every range re-applied and the waves copied. WaterWave sanitizes a
 * wave only when built through Create. CreateRuntimeDefault supplies an in-memory profile at a
 * given level for use when no asset is assigned.
 */
using System;
using UnityEngine;

namespace Garrovan.Game.Geo
{
    [Serializable]
    public struct WaterWave
    {
        /// <summary>
        /// Only Create normalizes this, so inspector edits can leave it unnormalized; the water
        /// system's PackWave normalizes again and substitutes +X when it is near zero.
        /// </summary>
        public Vector2 direction;

        [Min(0f)]
        public float amplitude;

        [Min(0.01f)]
        public float wavelength;

        public float speed;

        /// <summary>
        /// Sanitizes inputs. A near-zero direction becomes +X, the direction is normalized, and
        /// amplitude and wavelength are clamped to their inspector minimums.
        /// </summary>
        public static WaterWave Create(Vector2 direction, float amplitude, float wavelength, float speed)
        {
            return new WaterWave
            {
                direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector2.right,
                amplitude = Mathf.Max(0f, amplitude),
                wavelength = Mathf.Max(0.01f, wavelength),
                speed = speed,
            };
        }
    }

    [CreateAssetMenu(fileName = "WaterProfile", menuName = "Garrovan/Geo/Water Profile")]
    public sealed class WaterProfile : ScriptableObject
    {
        public bool enabled = true;

        [Header("Water level source")]
        public WaterLevelMode levelMode = WaterLevelMode.Procedural;

        [Tooltip("Fallback/reference level in world Y coordinates.")]
        public float baseLevel;

        [Min(0f)]
        public float levelVariationAmplitude = 4f;

        [Min(0.000001f)]
        public float levelVariationScale = 0.00035f;

        [Header("Streaming")]
        [Min(32f)]
        public float chunkSize = 256f;

        [Range(1, 8)]
        public int visibleRadius = 3;

        [Range(2, 32)]
        public int meshResolution = 8;

        [Min(0.05f)]
        public float movementCheckInterval = 0.25f;

        public bool castShadows;
        public bool receiveShadows = true;

        /// <summary>
        /// The water system sends at most the first two waves to the shader, so any further entries
        /// stay in the snapshot but are not rendered there.
        /// </summary>
        [Header("Waves")]
        public WaterWave[] waves = new[]
        {
            WaterWave.Create(new Vector2(1f, 0.35f), 0.22f, 18f, 1.1f),
            WaterWave.Create(new Vector2(-0.3f, 1f), 0.12f, 7f, 1.7f),
        };

        [Header("Transitions")]
        [Min(0f)]
        public float underwaterEnterDepth = 0.15f;

        [Min(0f)]
        public float underwaterExitHeight = 0.25f;

        /// <summary>
        /// Copies the waves and re-applies the inspector ranges, because serialized or script-set
        /// values can bypass the attributes.
        /// </summary>
        public WaterDefinitionSnapshot CreateSnapshot()
        {
            WaterWave[] sourceWaves = waves ?? Array.Empty<WaterWave>();
            WaterWave[] copy = new WaterWave[sourceWaves.Length];
            // WaterWave is a struct, so this copies values and later edits to the profile's array
            // do not change an existing snapshot.
            Array.Copy(sourceWaves, copy, sourceWaves.Length);

            // For example, chunkSize 10 becomes 32, visibleRadius 0 becomes 1 and meshResolution
            // 40 becomes 32.
            return new WaterDefinitionSnapshot(
                enabled,
                baseLevel,
                Mathf.Max(32f, chunkSize),
                Mathf.Clamp(visibleRadius, 1, 8),
                Mathf.Clamp(meshResolution, 2, 32),
                Mathf.Max(0.05f, movementCheckInterval),
                castShadows,
                receiveShadows,
                Mathf.Max(0f, underwaterEnterDepth),
                Mathf.Max(0f, underwaterExitHeight),
                copy);
        }

        public static WaterProfile CreateRuntimeDefault(float suggestedLevel)
        {
            WaterProfile profile = CreateInstance<WaterProfile>();
            profile.name = "Runtime Water Profile";
            // DontSave keeps this runtime-created asset out of the scene and out of asset saving.
            profile.hideFlags = HideFlags.DontSave;
            // The suggested level becomes the fallback level the water system uses where no
            // provider sample has water.
            profile.baseLevel = suggestedLevel;
            profile.levelMode = WaterLevelMode.Procedural;
            return profile;
        }
    }
}
