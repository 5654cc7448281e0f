/*
 * Builds Unity terrain for each GeoPackage that the loader reports, and then sets up water around
 * the streaming target. A Loaded event starts the Build coroutine, which takes one of two paths.
 * It either hands the package to a chunk streamer, or it builds one Terrain itself: it decodes a
 * heightmap, fills heights, builds layers, waits for native surface-class sampling, writes a
 * one-hot splatmap and creates the GameObject. The generatedTerrain/generatedData pair, the
 * streamer and buildRoutine are shared across builds, and DestroyGeneratedTerrain releases them
 * before a replacement is built. Errors go through Fail, which raises Failed and logs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace Garrovan.Game.Geo
{
    /// <summary>
    /// One presenter per GameObject; the streamer and water system it creates are looked up and
    /// added on this same GameObject.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GeoTerrainPresenter : MonoBehaviour
    {
        /// <summary>
        /// Source of Loaded events. The subscription is kept in step by OnEnable, OnDisable and
        /// Configure, so only the current loader drives builds.
        /// </summary>
        [SerializeField] private GeoPackageLoader packageLoader;
        [SerializeField] private SurfacePresentationRegistry surfaceRegistry;
        [SerializeField] private Transform terrainParent;
        [SerializeField] private Material terrainMaterial;
        [SerializeField] private TerrainGenerationProfile terrainGenerationProfile;
        /// <summary>
        /// A nonzero value replaces the seed derived from the manifest, for both terrain and water;
        /// zero means derive it.
        /// </summary>
        [SerializeField] private int proceduralSeedOverride;
        [Header("Water")]
        [SerializeField] private WaterProfile waterProfile;
        [SerializeField] private Material waterMaterial;
        [SerializeField] private Transform waterParent;
        /// <summary>
        /// This is the requested size only. Build rounds it to a power of two plus one: 513 gives
        /// max(32, 512) = 512, then 512 + 1 = 513; 600 gives 599, whose closest power of two is
        /// 512, so also 513.
        /// </summary>
        [SerializeField, Min(33)] private int heightmapResolution = 513;
        [SerializeField, Min(16)] private int alphamapResolution = 256;
        /// <summary>
        /// Rows processed between frame yields. The yield fires when the row index is a multiple of
        /// this value, so it also happens on row 0.
        /// </summary>
        [SerializeField, Min(1)] private int rowsPerFrame = 16;
        /// <summary>
        /// When set, the previous terrain (or streamer state) is torn down before a new one is
        /// made.
        /// </summary>
        [SerializeField] private bool replaceExistingTerrain = true;
        [Header("Client Generation")]
        [SerializeField] private bool useProceduralClientTerrain = true;
        [SerializeField] private ProceduralTerrainProfile proceduralProfile = new ProceduralTerrainProfile();
        [SerializeField] private bool streamProceduralChunks = true;

        /// <summary>
        /// In streaming mode this is the streamer's center chunk, not a terrain built here.
        /// </summary>
        public Terrain CurrentTerrain => generatedTerrain;
        public ClientTerrainStreamer TerrainStreamer => terrainStreamer;
        public WorldWaterSystem WaterSystem => waterSystem;
        /// <summary>
        /// Cleared at the start of every build and assigned only once a terrain exists, just before
        /// water setup.
        /// </summary>
        public GeoPackage CurrentPackage { get; private set; }
        public event Action<Terrain, GeoPackage> Built;
        public event Action<string> Failed;

        /// <summary>
        /// Required by the streaming path, which fails without it, and by SetupWater, which
        /// silently skips water without it.
        /// </summary>
        private Transform streamingTarget;
        private ClientTerrainStreamer terrainStreamer;
        private WorldWaterSystem waterSystem;
        /// <summary>
        /// Created only when no water profile is assigned. It is reused on later builds with a
        /// refreshed base level and destroyed in OnDestroy.
        /// </summary>
        private WaterProfile runtimeWaterProfile;
        private Terrain generatedTerrain;
        private TerrainData generatedData;
        /// <summary>
        /// The running build. Every exit from Build clears it, and a new package stops it before
        /// starting another.
        /// </summary>
        private Coroutine buildRoutine;

        /// <summary>
        /// Unsubscribes from the old loader before swapping, so a replaced loader can no longer
        /// trigger builds. It resubscribes only while active, because otherwise OnEnable will do
        /// it. Resolutions are clamped to the same minimums as the inspector attributes.
        /// </summary>
        public void Configure(
            GeoPackageLoader loader,
            SurfacePresentationRegistry registry,
            Material material,
            int requestedHeightmapResolution = 513,
            int requestedAlphamapResolution = 256)
        {
            if (packageLoader != null && isActiveAndEnabled)
            {
                packageLoader.Loaded -= OnPackageLoaded;
            }

            packageLoader = loader;
            surfaceRegistry = SurfacePresentationRegistryProvider.Resolve(registry, this);
            terrainMaterial = material;
            heightmapResolution = Mathf.Max(33, requestedHeightmapResolution);
            alphamapResolution = Mathf.Max(16, requestedAlphamapResolution);

            if (packageLoader != null && isActiveAndEnabled)
            {
                packageLoader.Loaded += OnPackageLoaded;
            }
        }

        /// <summary>
        /// Must be called before a streaming build starts; it also decides whether water is set up
        /// at all.
        /// </summary>
        public void ConfigureStreamingTarget(Transform target)
        {
            streamingTarget = target;
        }

        private void OnEnable()
        {
            if (packageLoader != null)
            {
                packageLoader.Loaded += OnPackageLoaded;
            }
        }

        /// <summary>
        /// Disabling also stops any build in progress, so a half-finished build does not continue
        /// while inactive.
        /// </summary>
        private void OnDisable()
        {
            if (packageLoader != null)
            {
                packageLoader.Loaded -= OnPackageLoaded;
            }

            if (buildRoutine != null)
            {
                StopCoroutine(buildRoutine);
                buildRoutine = null;
            }
        }

        /// <summary>
        /// A newer package supersedes any build in flight: the old coroutine is stopped and a new
        /// one starts with this package.
        /// </summary>
        private void OnPackageLoaded(GeoPackage package)
        {
            // The registry is resolved again on each load, so one that only becomes available
            // later is picked up. If none is found the error is logged, but Build still starts and
            // reports its own failure.
            ResolveGeneratedRegistryIfNeeded();
            if (buildRoutine != null)
            {
                StopCoroutine(buildRoutine);
            }

            buildRoutine = StartCoroutine(Build(package));
        }

        private void ResolveGeneratedRegistryIfNeeded()
        {
            surfaceRegistry = SurfacePresentationRegistryProvider.Resolve(surfaceRegistry, this);
            if (surfaceRegistry == null)
            {
                Debug.LogError(
                    "No usable SurfacePresentationRegistry was found in the downloaded surface bundle or Resources. " +
                    "Publish the surface bundle or rebuild generated surface presentations.",
                    this);
            }
        }

        private IEnumerator Build(GeoPackage package)
        {
            // Cleared first so listeners never pair the previous package with a terrain that is
            // being rebuilt.
            CurrentPackage = null;
            Texture2D heightTexture = null;
            float minHeight = 0f;
            int resolution = 0;
            int sourceWidth = 0;
            int sourceHeight = 0;

            // The streaming path runs the same validation as the single-terrain path, then runs
            // BuildStreamingTerrain as a nested coroutine. This routine clears buildRoutine once
            // the nested one finishes, whether it succeeded or failed.
            if (useProceduralClientTerrain && streamProceduralChunks)
            {
                try
                {
                    if (package == null) throw new ArgumentNullException(nameof(package));
                    if (surfaceRegistry == null) throw new InvalidOperationException("SurfacePresentationRegistry is not assigned.");
                    IReadOnlyList<string> registryErrors = surfaceRegistry.ValidateRegistry();
                    if (registryErrors.Count > 0) throw new InvalidOperationException(string.Join("; ", registryErrors));
                }
                catch (Exception exception)
                {
                    Fail(exception);
                    buildRoutine = null;
                    yield break;
                }

                yield return BuildStreamingTerrain(package);
                buildRoutine = null;
                yield break;
            }

            TerrainData data;
            GeoManifest manifest;
            Color[] pixels;
            try
            {
                if (package == null) throw new ArgumentNullException(nameof(package));
                if (surfaceRegistry == null) throw new InvalidOperationException("SurfacePresentationRegistry is not assigned.");
                IReadOnlyList<string> registryErrors = surfaceRegistry.ValidateRegistry();
                if (registryErrors.Count > 0) throw new InvalidOperationException(string.Join("; ", registryErrors));

                // A 2x2 placeholder; LoadImage resizes it to the PNG's dimensions.
                heightTexture = new Texture2D(2, 2, TextureFormat.RFloat, false, true);
                if (!heightTexture.LoadImage(package.HeightmapPng, false))
                {
                    throw new InvalidOperationException("Unable to decode heightmap PNG.");
                }

                resolution = Mathf.ClosestPowerOfTwo(Mathf.Max(32, heightmapResolution - 1)) + 1;
                data = new TerrainData
                {
                    heightmapResolution = resolution,
                    alphamapResolution = Mathf.Max(16, alphamapResolution),
                    baseMapResolution = Mathf.Max(16, alphamapResolution)
                };

                manifest = package.Manifest;
                float width = manifest.size_meters[0];
                float length = manifest.size_meters[1];
                // A missing height range falls back to 0..1. Terrain height is the range span,
                // floored at 0.01 so a flat range still gives a valid size. For example, [120,
                // 480] gives size.y = 360, and the terrain is later placed at y = 120, so
                // normalized height 0 sits at the minimum.
                minHeight = manifest.height_range != null && manifest.height_range.Length > 0 ? manifest.height_range[0] : 0f;
                float maxHeight = manifest.height_range != null && manifest.height_range.Length > 1 ? manifest.height_range[1] : 1f;
                data.size = new Vector3(width, Mathf.Max(0.01f, maxHeight - minHeight), length);
                pixels = heightTexture.GetPixels();
                sourceWidth = heightTexture.width;
                sourceHeight = heightTexture.height;
            }
            catch (Exception exception)
            {
                Fail(exception);
                CleanupTexture(heightTexture);
                buildRoutine = null;
                yield break;
            }

            // Indexed [row, column], that is [z, x], which is the layout SetHeights expects.
            float[,] heights = new float[resolution, resolution];
            if (useProceduralClientTerrain)
            {
                // The same seed rule is used in BuildStreamingTerrain and SetupWater, so a given
                // location and version always reproduces the same terrain unless overridden.
                int seed = proceduralSeedOverride != 0
                    ? proceduralSeedOverride
                    : ProceduralTerrainGenerator.StableSeed(manifest.location_id, manifest.version);
                // Fills the heights array in place across frames, at rowsPerFrame rows per step.
                yield return ProceduralTerrainGenerator.Generate(
                    heights,
                    manifest,
                    proceduralProfile,
                    seed,
                    Mathf.Max(1, rowsPerFrame));
                Debug.Log($"Client procedural terrain generated: seed={seed}, resolution={resolution}.", this);
            }
            else
            {
                // Nearest-neighbour resampling of the PNG onto the terrain grid. With resolution
                // 513 and a 1024-pixel source, row 256 maps to 256/512 × 1023 = 511.5, which
                // rounds to source row 512. Pixel grayscale is used directly as the normalized
                // 0..1 height.
                for (int row = 0; row < resolution; row++)
                {
                    int sourceRow = Mathf.Clamp(
                        Mathf.RoundToInt((float)row / (resolution - 1) * (sourceHeight - 1)),
                        0,
                        sourceHeight - 1);
                    for (int column = 0; column < resolution; column++)
                    {
                        int sourceColumn = Mathf.Clamp(
                            Mathf.RoundToInt((float)column / (resolution - 1) * (sourceWidth - 1)),
                            0,
                            sourceWidth - 1);
                        heights[row, column] = pixels[sourceRow * sourceWidth + sourceColumn].grayscale;
                    }

                    if (row % Mathf.Max(1, rowsPerFrame) == 0) yield return null;
                }
            }

            TerrainLayer[] layers;
            Dictionary<int, int> layerBySurface;
            try
            {
                data.SetHeights(0, 0, heights);
                // Returns the full layer set plus a map from surface id to index in that set. An
                // empty result counts as a failure, because the splatmap needs at least one layer.
                layers = surfaceRegistry.BuildTerrainLayers(package.SurfaceCatalog, out layerBySurface);
                if (layers == null || layers.Length == 0)
                {
                    throw new InvalidOperationException("Surface registry produced no TerrainLayers.");
                }

                data.terrainLayers = layers;
            }
            catch (Exception exception)
            {
                Fail(exception);
                CleanupTexture(heightTexture);
                CleanupData(data);
                buildRoutine = null;
                yield break;
            }

            int alpha = data.alphamapResolution;
            // Samples one terrain-class byte per alphamap texel over the manifest's origin and
            // size, in row-major order, read below as z * alpha + x.
            Task<byte[]> terrainClassTask = NativeInstalledMap.SampleTerrainClassesAsync(
                alpha,
                manifest.origin[0],
                manifest.origin[1],
                manifest.size_meters[0],
                manifest.size_meters[1],
                default);
            // Polls once per frame instead of blocking the main thread on the task.
            while (!terrainClassTask.IsCompleted)
            {
                yield return null;
            }

            if (terrainClassTask.IsFaulted)
            {
                // A faulted task carries an AggregateException; GetBaseException unwraps it to the
                // underlying error for the message.
                Fail(terrainClassTask.Exception?.GetBaseException() ??
                    new InvalidOperationException("Native terrain-class sampling failed."));
                CleanupTexture(heightTexture);
                CleanupData(data);
                buildRoutine = null;
                yield break;
            }

            byte[] terrainClasses = terrainClassTask.Result;
            // Narrows the global layers to a local palette that this terrain's samples use, and
            // replaces the terrain's layers with it.
            TerrainSurfacePalette.Result palette =
                TerrainSurfacePalette.Build(terrainClasses, layers, layerBySurface);
            data.terrainLayers = palette.Layers;
            float[,,] splat = new float[alpha, alpha, palette.Layers.Length];
            int[] layerUsage = new int[palette.Layers.Length];
            for (int z = 0; z < alpha; z++)
            {
                for (int x = 0; x < alpha; x++)
                {
                    byte sampledClass = terrainClasses[z * alpha + x];
                    // Classes with no local layer fall back to local layer 0.
                    int localIndex = palette.LocalLayerBySurface.TryGetValue(sampledClass, out int resolvedIndex)
                        ? resolvedIndex
                        : 0;
                    // One-hot weights: each texel is fully one layer, so weights per texel always
                    // sum to 1.
                    splat[z, x, localIndex] = 1f;
                    layerUsage[localIndex]++;
                }

                if (z % Mathf.Max(1, rowsPerFrame) == 0) yield return null;
            }
            // This is the share of texels on local layer 0, fallbacks included. With alpha 256
            // there are 65536 samples; 49152 on layer 0 logs as 75.0%.
            int totalTerrainSamples = alpha * alpha;
            float dominantLocalLayerShare = totalTerrainSamples > 0 && layerUsage.Length > 0
                ? (float)layerUsage[0] / totalTerrainSamples
                : 1f;

            Debug.Log(
                $"Terrain surface map: alpha={alpha}, globalLayers={layers.Length}, " +
                $"localLayers={palette.Layers.Length}, dominantLocal0={dominantLocalLayerShare:P1}, " +
                $"unknownSamples={palette.UnknownSampleCount}",
                this);

            try
            {
                // The basemap is marked dirty so the distant low-detail texture is rebuilt from
                // the new splat weights.
                data.SetAlphamaps(0, 0, splat);
                data.SetBaseMapDirty();

                if (replaceExistingTerrain)
                {
                    // Old terrain is destroyed only now, after every fallible step before this one
                    // has succeeded, so a failed build leaves the previous terrain in place.
                    DestroyGeneratedTerrain();
                }

                GameObject terrainObject = Terrain.CreateTerrainGameObject(data);
                terrainObject.name = "Terrain_" + manifest.location_id + "_v" + manifest.version;
                // Parented without keeping world position; the world position is then set
                // explicitly. Manifest origin [0] and [1] become x and z, and minHeight becomes y,
                // so heights line up with the manifest's range.
                terrainObject.transform.SetParent(terrainParent != null ? terrainParent : transform, false);
                terrainObject.transform.position = new Vector3(manifest.origin[0], minHeight, manifest.origin[1]);
                generatedTerrain = terrainObject.GetComponent<Terrain>();
                // From here the TerrainData belongs to generatedTerrain; the catch below compares
                // against it to decide whether to destroy data.
                generatedData = data;
                generatedTerrain.drawInstanced = true;
                generatedTerrain.allowAutoConnect = true;
                generatedTerrain.heightmapPixelError = 5f;
                generatedTerrain.basemapDistance = 1100f;
                generatedTerrain.shadowCastingMode = ShadowCastingMode.On;

                // CreateTerrainGameObject adds a TerrainCollider; the null check only guards
                // against it being absent. The collider is pointed at the same data either way.
                TerrainCollider collider = terrainObject.GetComponent<TerrainCollider>();
                if (collider == null)
                {
                    collider = terrainObject.AddComponent<TerrainCollider>();
                }
                collider.terrainData = data;
                collider.enabled = true;

                TerrainMaterialBinding.Apply(generatedTerrain, terrainMaterial);
                // Set again after TerrainMaterialBinding.Apply, so it is on when Flush runs.
                generatedTerrain.drawInstanced = true;
                generatedTerrain.Flush();
                Debug.Log(
                    $"Terrain built: position={terrainObject.transform.position}, size={data.size}, " +
                    $"heightRes={data.heightmapResolution}, alphaRes={data.alphamapResolution}, " +
                    $"layers={data.terrainLayers.Length}, material=" +
                    TerrainMaterialBinding.Describe(generatedTerrain) +
                    ", quality=" + QualitySettings.names[QualitySettings.GetQualityLevel()],
                    generatedTerrain);
                // Assigned before SetupWater because the water seed and the automatic water level
                // both read CurrentPackage.
                CurrentPackage = package;
                SetupWater();
                Built?.Invoke(generatedTerrain, package);
            }
            catch (Exception exception)
            {
                Fail(exception);
                // If the failure came after ownership passed to generatedTerrain, the data stays
                // with it; otherwise the unattached data is destroyed here.
                if (generatedData != data)
                {
                    CleanupData(data);
                }
            }
            finally
            {
                // The heightmap texture is released on both success and failure; only the copied
                // pixel array was needed past decoding.
                CleanupTexture(heightTexture);
                buildRoutine = null;
            }
        }

        /// <summary>
        /// Hands terrain creation to a ClientTerrainStreamer and waits for its first area. It then
        /// adopts the center chunk as CurrentTerrain and sets up water.
        /// </summary>
        private IEnumerator BuildStreamingTerrain(GeoPackage package)
        {
            if (streamingTarget == null)
            {
                Fail(new InvalidOperationException("Streaming target/player is not configured."));
                yield break;
            }

            // When a streamer already exists, this resets its streaming instead of destroying a
            // terrain directly.
            if (replaceExistingTerrain)
            {
                DestroyGeneratedTerrain();
            }

            // Reused across builds; created on this GameObject on first use.
            if (terrainStreamer == null)
            {
                terrainStreamer = GetComponent<ClientTerrainStreamer>();
                if (terrainStreamer == null)
                {
                    terrainStreamer = gameObject.AddComponent<ClientTerrainStreamer>();
                }
            }

            int seed = proceduralSeedOverride != 0
                ? proceduralSeedOverride
                : ProceduralTerrainGenerator.StableSeed(package.Manifest.location_id, package.Manifest.version);
            Vector3 startPosition = ResolveInitialStreamingPosition(package);
            if (NativeInstalledMap.IsMounted && package.Manifest.default_spawn == null)
            {
                Vector3 stalePosition = streamingTarget.position;
                if (Mathf.Abs(stalePosition.x - startPosition.x) > 0.01f ||
                    Mathf.Abs(stalePosition.z - startPosition.z) > 0.01f)
                {
                    streamingTarget.position = startPosition;
                    Physics.SyncTransforms();
                    Debug.Log(
                        $"Canonical bootstrap repositioned stale edge position ({stalePosition.x:0.##}, {stalePosition.z:0.##}) " +
                        $"to ({startPosition.x:0.##}, {startPosition.z:0.##}).",
                        this);
                }
            }

            // Resolutions are passed as configured; any rounding is left to the streamer.
            terrainStreamer.Configure(
                streamingTarget,
                terrainParent != null ? terrainParent : transform,
                package,
                surfaceRegistry,
                terrainMaterial,
                proceduralProfile,
                seed,
                heightmapResolution,
                alphamapResolution,
                rowsPerFrame,
                terrainGenerationProfile);
            // Waits until the streamer has built the area around the start position before
            // checking for the center terrain.
            yield return terrainStreamer.BuildInitialArea(startPosition);

            generatedTerrain = terrainStreamer.CenterTerrain;
            generatedData = generatedTerrain != null ? generatedTerrain.terrainData : null;
            if (generatedTerrain == null)
            {
                Fail(new InvalidOperationException("Chunk streamer did not create the center Terrain."));
                yield break;
            }

            CurrentPackage = package;
            Debug.Log($"Terrain streaming ready: seed={seed}, activeChunks={terrainStreamer.ActiveChunkCount}.", this);
            // Water errors are reported through Fail rather than escaping the coroutine; Built is
            // then not raised.
            try
            {
                SetupWater();
            }
            catch (Exception exception)
            {
                Fail(exception);
                yield break;
            }
            Built?.Invoke(generatedTerrain, package);
        }

        /// <summary>
        /// Manifest spawn y and z are swapped into Unity axes. Spawn (x = 100, y = 250, z = 12)
        /// becomes Vector3(100, 12, 250), so spawn z is the height. Without a spawn, the target's
        /// current position is used, or the origin if there is no target.
        /// </summary>
        private Vector3 ResolveInitialStreamingPosition(GeoPackage package)
        {
            if (package?.Manifest?.default_spawn != null)
            {
                return new Vector3(
                    package.Manifest.default_spawn.x,
                    package.Manifest.default_spawn.z,
                    package.Manifest.default_spawn.y);
            }

            return streamingTarget != null ? streamingTarget.position : Vector3.zero;
        }

        /// <summary>
        /// Water profile precedence: the explicit waterProfile, then
        /// terrainGenerationProfile.water, then a runtime default placed at an automatic level.
        /// </summary>
        private void SetupWater()
        {
            if (streamingTarget == null)
            {
                return;
            }

            WaterProfile resolvedWater = waterProfile != null
                ? waterProfile
                : terrainGenerationProfile != null ? terrainGenerationProfile.water : null;
            if (resolvedWater == null)
            {
                float automaticLevel = ResolveAutomaticWaterLevel();
                if (runtimeWaterProfile == null)
                {
                    runtimeWaterProfile = WaterProfile.CreateRuntimeDefault(automaticLevel);
                }
                else
                {
                    runtimeWaterProfile.baseLevel = automaticLevel;
                }
                resolvedWater = runtimeWaterProfile;
            }

            if (!resolvedWater.enabled)
            {
                if (waterSystem != null)
                {
                    waterSystem.gameObject.SetActive(false);
                }
                return;
            }

            if (waterSystem == null)
            {
                waterSystem = GetComponent<WorldWaterSystem>();
                if (waterSystem == null)
                {
                    waterSystem = gameObject.AddComponent<WorldWaterSystem>();
                }
            }

            // The seed is the override, else the stable seed of the current package, else 1; a
            // generation profile may then remap it through ResolveSeed.
            int waterSeed = proceduralSeedOverride != 0
                ? proceduralSeedOverride
                : CurrentPackage != null && CurrentPackage.Manifest != null
                    ? ProceduralTerrainGenerator.StableSeed(CurrentPackage.Manifest.location_id, CurrentPackage.Manifest.version)
                    : 1;
            if (terrainGenerationProfile != null)
            {
                waterSeed = terrainGenerationProfile.ResolveSeed(waterSeed);
            }

            // A mounted native map supplies water surfaces itself; otherwise water is generated
            // procedurally from the profile and seed.
            IWaterSurfaceProvider provider = NativeInstalledMap.IsMounted
                ? new NativeMapWaterSurfaceProvider()
                : (IWaterSurfaceProvider)new ProceduralWaterSurfaceProvider(resolvedWater, waterSeed);
            waterSystem.gameObject.SetActive(true);
            waterSystem.Configure(
                streamingTarget,
                waterParent != null ? waterParent : terrainParent != null ? terrainParent : transform,
                waterMaterial,
                new ProfileWaterDefinitionSource(resolvedWater),
                provider);
        }

        /// <summary>
        /// Places water 24% of the way up the manifest height range. [100, 300] gives 100 + 200 ×
        /// 0.24 = 148. An inverted range clamps the span to 0 and returns the minimum; a missing
        /// package or range returns 0.
        /// </summary>
        private float ResolveAutomaticWaterLevel()
        {
            if (CurrentPackage == null || CurrentPackage.Manifest == null)
            {
                return 0f;
            }

            float[] range = CurrentPackage.Manifest.height_range;
            if (range == null || range.Length < 2)
            {
                return 0f;
            }

            float minimum = range[0];
            float maximum = range[1];
            return minimum + Mathf.Max(0f, maximum - minimum) * 0.24f;
        }

        /// <summary>
        /// Listeners receive only the message; the log receives the full exception with this
        /// component as context.
        /// </summary>
        private void Fail(Exception exception)
        {
            Failed?.Invoke(exception.Message);
            Debug.LogError(exception, this);
        }

        /// <summary>
        /// Destroy is deferred and for play mode; outside play mode DestroyImmediate is used
        /// instead.
        /// </summary>
        private void CleanupTexture(Texture2D texture)
        {
            if (texture == null) return;
            if (Application.isPlaying)
            {
                Destroy(texture);
            }
            else
            {
                DestroyImmediate(texture);
            }
        }

        private void CleanupData(TerrainData data)
        {
            if (data == null) return;
            if (Application.isPlaying)
            {
                Destroy(data);
            }
            else
            {
                DestroyImmediate(data);
            }
        }

        private void OnDestroy()
        {
            DestroyGeneratedTerrain();
            if (runtimeWaterProfile != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(runtimeWaterProfile);
                }
                else
                {
                    DestroyImmediate(runtimeWaterProfile);
                }
            }
        }

        /// <summary>
        /// With a streamer, its chunks are left to ResetStreaming and only the references are
        /// dropped. Otherwise the GameObject and the TerrainData are destroyed separately, since
        /// TerrainData is its own object.
        /// </summary>
        private void DestroyGeneratedTerrain()
        {
            if (terrainStreamer != null)
            {
                terrainStreamer.ResetStreaming(destroyRoot: false);
                generatedTerrain = null;
                generatedData = null;
                return;
            }

            if (generatedTerrain != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(generatedTerrain.gameObject);
                }
                else
                {
                    DestroyImmediate(generatedTerrain.gameObject);
                }

                generatedTerrain = null;
            }

            if (generatedData != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(generatedData);
                }
                else
                {
                    DestroyImmediate(generatedData);
                }

                generatedData = null;
            }
        }
    }
}
