/*
 * Streams water chunks around a followed transform and answers water queries for other systems.
 * Configure reads the definition, picks or creates a material, clears old chunks and runs a first
 * RefreshNow. After that, Update checks the target's chunk every MovementCheckInterval of unscaled
 * time and rebuilds the visible set only when that chunk changes. Renderers move between the
 * active dictionary and a pool, and are destroyed only on reset or teardown. Point queries combine
 * the current definition with the optional surface provider through WaterSurfaceMath.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garrovan.Game.Geo
{
    /// <summary>
    /// Streams a finite set of pooled chunk meshes around a target.
    /// Event-driven recalculation keeps Update() limited to cheap threshold checks.
    /// </summary>
    public sealed class WorldWaterSystem : MonoBehaviour
    {
        /// <summary>
        /// Property ids are looked up once and reused by ApplyShaderGlobals for the global sea
        /// level and the first two waves.
        /// </summary>
        private static readonly int SeaLevelShaderId =
            Shader.PropertyToID("_GarrovanWaterSeaLevel");

        private static readonly int WaveCountShaderId =
            Shader.PropertyToID("_GarrovanWaterWaveCount");

        private static readonly int Wave0ShaderId =
            Shader.PropertyToID("_GarrovanWaterWave0");

        private static readonly int Wave1ShaderId =
            Shader.PropertyToID("_GarrovanWaterWave1");

        private static readonly int WaveSpeedsShaderId =
            Shader.PropertyToID("_GarrovanWaterWaveSpeeds");

        /// <summary>
        /// Only chunks that found water are active; the pool holds hidden renderers, including ones
        /// whose last placement was dry.
        /// </summary>
        private readonly Dictionary<Vector2Int, WaterChunkRenderer> active =
            new Dictionary<Vector2Int, WaterChunkRenderer>();

        private readonly Queue<WaterChunkRenderer> pool =
            new Queue<WaterChunkRenderer>();

        private Transform target;
        private Transform waterParent;
        private Material waterMaterial;
        private bool ownsMaterial;

        private IWaterDefinitionSource source;
        private IWaterSurfaceProvider surfaceProvider;
        private WaterDefinitionSnapshot definition;

        /// <summary>
        /// Starts at int.MinValue on both axes and is put back there by ResetChunks until
        /// RefreshNow assigns the target's chunk.
        /// </summary>
        private Vector2Int center = new Vector2Int(int.MinValue, int.MinValue);
        private float nextUpdate;
        /// <summary>
        /// Only gives new chunk objects distinct name suffixes, and is reset to zero when the pool
        /// is destroyed.
        /// </summary>
        private int createdChunkCount;
        private bool configured;

        public static WorldWaterSystem Instance { get; private set; }

        public bool IsReady => configured && definition != null && definition.Enabled;
        /// <summary>
        /// With no target, the base level is sampled at the origin.
        /// </summary>
        public float SeaLevel => SampleBaseLevel(target != null ? target.position : Vector3.zero);
        public int ActiveChunkCount => active.Count;
        public WaterDefinitionSnapshot Definition => definition;
        public IWaterSurfaceProvider SurfaceProvider => surfaceProvider;
        public event Action<WaterDefinitionSnapshot> DefinitionChanged;

        private void Awake()
        {
            // A second instance only logs a warning and then takes over Instance; the earlier one
            // is not disabled here.
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning(
                    "Multiple WorldWaterSystem instances are active.",
                    this);
            }

            Instance = this;
        }

        public void Configure(
            Transform followTarget,
            Transform parent,
            Material material,
            IWaterDefinitionSource definitionSource,
            IWaterSurfaceProvider levelProvider)
        {
            target = followTarget;
            waterParent = parent != null ? parent : transform;
            source = definitionSource;
            surfaceProvider = levelProvider;

            if (target == null) throw new ArgumentNullException(nameof(followTarget));
            if (source == null) throw new ArgumentNullException(nameof(definitionSource));

            // A source that returns false throws before the material or chunks are touched, and
            // configured stays unset.
            if (!source.TryGetDefinition(out definition))
            {
                throw new InvalidOperationException("Water definition source returned no definition.");
            }

            SetMaterial(material != null ? material : CreateAutomaticMaterial());
            // All existing renderers are destroyed, so new ones are built from the current
            // definition's resolution and size.
            ResetChunks();
            ApplyShaderGlobals(target.position);

            // Configured must be set before RefreshNow, which returns early otherwise; listeners
            // get DefinitionChanged before the first chunk rebuild.
            configured = true;
            DefinitionChanged?.Invoke(definition);
            RefreshNow();
        }

        public void SetSurfaceProvider(IWaterSurfaceProvider provider, bool rebuildVisibleChunks = true)
        {
            surfaceProvider = provider;

            // Visible chunks hold heights from the old provider; with rebuildVisibleChunks false,
            // they keep those heights until they are placed again.
            if (rebuildVisibleChunks && configured)
            {
                ResetChunks();
                RefreshNow();
            }
        }

        public float SampleBaseLevel(Vector3 worldPosition)
        {
            if (definition == null)
            {
                return 0f;
            }

            // Dry or failed samples fall back to the definition's base level rather than
            // signalling that there is no water.
            return surfaceProvider != null &&
                surfaceProvider.TrySample(
                    worldPosition.x,
                    worldPosition.z,
                    out WaterSurfaceSample sample) && sample.HasWater
                ? sample.BaseLevel
                : definition.BaseLevel;
        }

        public bool TrySampleWater(Vector3 worldPosition, out WaterSurfaceSample sample)
        {
            if (!IsReady)
            {
                sample = WaterSurfaceSample.None;
                return false;
            }

            // No world-specific provider means the entire procedural plane is ocean.
            // Native metadata can override this by returning non-ocean samples.
            if (surfaceProvider != null)
            {
                return surfaceProvider.TrySample(worldPosition.x, worldPosition.z, out sample) &&
                    sample.HasWater;
            }

            sample = new WaterSurfaceSample(
                true,
                definition.BaseLevel,
                WaterBodyKind.Ocean,
                Vector2.zero,
                1);

            return true;
        }

        public float SampleSurfaceHeight(Vector3 worldPosition, float time)
        {
            return WaterSurfaceMath.SampleHeight(definition, surfaceProvider, worldPosition, time);
        }

        public float SampleSurfaceHeight(Vector3 worldPosition)
        {
            return SampleSurfaceHeight(worldPosition, Time.time);
        }

        public float GetDepth(Vector3 worldPosition)
        {
            return WaterSurfaceMath.SampleDepth(
                definition,
                surfaceProvider,
                worldPosition,
                Time.time);
        }

        public bool IsUnderwater(Vector3 worldPosition, float margin = 0f)
        {
            float surface = SampleSurfaceHeight(worldPosition);

            // Negative infinity marks no water; with a surface at 10 and margin 0.5, y 9.6 is not
            // underwater but y 9.4 is.
            return IsReady &&
                !float.IsNegativeInfinity(surface) &&
                worldPosition.y < surface - margin;
        }

        public void RefreshNow()
        {
            // Does nothing until Configure has succeeded.
            if (!configured || target == null || definition == null)
            {
                return;
            }

            if (!definition.Enabled)
            {
                // A disabled definition hides all chunks but keeps them pooled.
                ReleaseAllActive();
                return;
            }

            center = WorldToChunk(target.position, definition.ChunkSize);

            RebuildActiveSet(center);
            ApplyShaderGlobals(target.position);
            // The next movement check is pushed out a full interval from this refresh.
            nextUpdate = Time.unscaledTime + definition.MovementCheckInterval;
        }

        private void Update()
        {
            if (!configured || definition == null || !definition.Enabled || target == null || Time.unscaledTime < nextUpdate)
            {
                return;
            }

            // Unscaled time keeps the checks running while Time.timeScale is zero.
            nextUpdate = Time.unscaledTime + definition.MovementCheckInterval;

            Vector2Int nextCenter = WorldToChunk(target.position, definition.ChunkSize);
            // Shader globals are refreshed at every check, even without a chunk change, because
            // the provider's base level can differ within one chunk.
            ApplyShaderGlobals(target.position);

            if (nextCenter == center)
            {
                return;
            }

            center = nextCenter;
            RebuildActiveSet(center);
        }

        private void RebuildActiveSet(Vector2Int newCenter)
        {
            int radius = definition.VisibleRadius;
            HashSet<Vector2Int> required = new HashSet<Vector2Int>();

            // Covers (2 × radius + 1)² coordinates, 25 for radius 2; chunks that are already
            // active keep their mesh untouched.
            for (int z = -radius; z <= radius; z++)
            {
                for (int x = -radius; x <= radius; x++)
                {
                    Vector2Int coordinate = newCenter + new Vector2Int(x, z);

                    required.Add(coordinate);

                    if (active.ContainsKey(coordinate))
                    {
                        continue;
                    }

                    WaterChunkRenderer renderer = pool.Count > 0
                        ? pool.Dequeue()
                        : new WaterChunkRenderer(
                            waterParent,
                            waterMaterial,
                            definition,
                            createdChunkCount++);

                    // A dry coordinate is not recorded as active, so it is sampled again on every
                    // later rebuild while it stays in range.
                    if (renderer.SetPosition(coordinate, definition, surfaceProvider))
                    {
                        active.Add(coordinate, renderer);
                    }
                    else
                    {
                        pool.Enqueue(renderer);
                    }
                }
            }

            List<Vector2Int> stale = new List<Vector2Int>();

            foreach (KeyValuePair<Vector2Int, WaterChunkRenderer> pair in active)
            {
                if (!required.Contains(pair.Key))
                {
                    stale.Add(pair.Key);
                }
            }

            // Stale keys are collected first because the dictionary cannot be changed while it is
            // being enumerated.
            for (int i = 0; i < stale.Count; i++)
            {
                WaterChunkRenderer renderer = active[stale[i]];

                active.Remove(stale[i]);

                renderer.Release();

                pool.Enqueue(renderer);
            }
        }

        private void ApplyShaderGlobals(Vector3 samplePosition)
        {
            if (definition == null)
            {
                return;
            }

            Shader.SetGlobalFloat(SeaLevelShaderId, SampleBaseLevel(samplePosition));

            // Only the first two waves reach the shader; each is packed as (direction x, direction
            // y, amplitude, wavelength), with both speeds in a separate vector.
            int waveCount = Mathf.Min(2, definition.Waves.Length);

            Shader.SetGlobalInt(WaveCountShaderId, waveCount);

            Shader.SetGlobalVector(
                Wave0ShaderId,
                waveCount > 0 ? PackWave(definition.Waves[0]) : Vector4.zero);

            Shader.SetGlobalVector(
                Wave1ShaderId,
                waveCount > 1 ? PackWave(definition.Waves[1]) : Vector4.zero);

            Shader.SetGlobalVector(
                WaveSpeedsShaderId,
                new Vector4(
                    waveCount > 0 ? definition.Waves[0].speed : 0f,
                    waveCount > 1 ? definition.Waves[1].speed : 0f,
                    0f,
                    0f));
        }

        /// <summary>
        /// Ownership is inferred from DontSave, so any DontSave material passed in is destroyed
        /// when it is replaced by another or when this object is destroyed.
        /// </summary>
        private void SetMaterial(Material material)
        {
            // Passing the current material again keeps it; only a different replacement destroys
            // an owned predecessor.
            if (ownsMaterial && waterMaterial != null && waterMaterial != material)
            {
                Destroy(waterMaterial);
            }

            waterMaterial = material;

            ownsMaterial = material != null &&
                (material.hideFlags & HideFlags.DontSave) != 0;
        }

        private static Material CreateAutomaticMaterial()
        {
            // Shaders are tried from the Universal Render Pipeline Lit shader down to Unlit/Color,
            // and the first one found is used.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");

            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }

            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }

            if (shader == null)
            {
                throw new InvalidOperationException("No compatible shader found for automatic water material.");
            }

            // Setting DontSave here is what lets SetMaterial and OnDestroy clean up this generated
            // material.
            Material result = new Material(shader)
            {
                name = "Runtime Water Material",
                hideFlags = HideFlags.DontSave,
                color = new Color(0.08f, 0.38f, 0.52f, 0.72f),
            };

            if (result.HasProperty("_Smoothness"))
            {
                result.SetFloat("_Smoothness", 0.88f);
            }

            return result;
        }

        private static Vector4 PackWave(WaterWave wave)
        {
            // A near-zero direction falls back to +X, the same fallback WaterSurfaceMath uses.
            Vector2 direction = wave.direction.sqrMagnitude > 0.0001f
                ? wave.direction.normalized
                : Vector2.right;

            return new Vector4(
                direction.x,
                direction.y,
                wave.amplitude,
                wave.wavelength);
        }

        private static Vector2Int WorldToChunk(Vector3 position, float chunkSize)
        {
            // Flooring keeps negative positions in the chunk below: with chunk size 64, x -10 maps
            // to -1 and x 130 maps to 2.
            return new Vector2Int(
                Mathf.FloorToInt(position.x / chunkSize),
                Mathf.FloorToInt(position.z / chunkSize));
        }

        private void ResetChunks()
        {
            // Active chunks are first moved to the pool, so the loop below destroys every
            // renderer.
            ReleaseAllActive();

            while (pool.Count > 0)
            {
                pool.Dequeue().Destroy();
            }

            center = new Vector2Int(int.MinValue, int.MinValue);
            createdChunkCount = 0;
        }

        private void ReleaseAllActive()
        {
            foreach (WaterChunkRenderer renderer in active.Values)
            {
                renderer.Release();

                pool.Enqueue(renderer);
            }

            active.Clear();
        }

        private void OnDestroy()
        {
            // Teardown destroys renderers directly instead of pooling them.
            foreach (WaterChunkRenderer renderer in active.Values)
            {
                renderer.Destroy();
            }

            active.Clear();

            while (pool.Count > 0)
            {
                pool.Dequeue().Destroy();
            }

            if (ownsMaterial && waterMaterial != null)
            {
                Destroy(waterMaterial);
            }

            // Instance is cleared only if it still points here, so destroying a superseded
            // duplicate leaves the newer instance registered.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
