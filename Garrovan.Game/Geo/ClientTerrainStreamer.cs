/*
 * Keeps a square of terrain chunks loaded around a moving target, rebuilding a chunk when its
 * distance tier changes and dropping it when it goes too far. Configure must run first: it picks
 * native or procedural heights, resolves the graphics profile into settings, and builds the shared
 * surface palette. BuildInitialArea then loads the starting area in one go. From then on, Update
 * recentres when the target enters another chunk and calls Pump, which feeds the pending queue
 * into worker tasks and applies finished results on the main thread. ResetStreaming cancels the
 * tasks and destroys everything built; it runs on each Configure and on destroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace Garrovan.Game.Geo
{
    /// <summary>
    /// The streamer's current settings: the chunk grid, the radii (in chunks) and the per-tier
    /// heightmap, alphamap and pixel-error values taken from the terrain graphics profile.
    /// </summary>
    [Serializable]
    public sealed class TerrainStreamingSettings
    {
        /// <summary>
        /// chunkSize and movementCheckInterval are the only serialized values kept; every other
        /// field is overwritten from the graphics profile on each Configure.
        /// </summary>
        [Min(64f)] public float chunkSize = 256f;
        [Min(0.05f)] public float movementCheckInterval = 0.25f;
        /// <summary>
        /// Radii are counted in chunks with Chebyshev distance, so each one covers a square.
        /// </summary>
        public int visibleRadius;
        public int unloadRadius;
        public int highDetailRadius;
        public int mediumDetailRadius;
        public int colliderRadius;
        /// <summary>
        /// Heightmap sizes are always 2^n + 1; alphamap sizes are clamped to the range 16 to 2048.
        /// </summary>
        public int heightmapResolution;
        public int mediumHeightmapResolution;
        public int lowHeightmapResolution;
        public int alphamapResolution;
        public int mediumAlphamapResolution;
        public int lowAlphamapResolution;
        public float highDetailPixelError;
        public float mediumDetailPixelError;
        public float lowDetailPixelError;
    }

    /// <summary>
    /// Streams square terrain chunks around a target in three detail tiers. Heights come from the
    /// mounted native map, else from the procedural generator, on worker tasks; chunks are applied
    /// on the main thread. Every chunk uses one surface palette. Chunks within the collider radius
    /// keep their TerrainCollider. A FarTerrainRing draws the land beyond the visible radius.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ClientTerrainStreamer : MonoBehaviour
    {
        /// <summary>
        /// Detail by distance from the centre chunk: High within highDetailRadius, Medium within
        /// mediumDetailRadius, Low out to the visible radius.
        /// </summary>
        private enum Tier { High, Medium, Low }

        /// <summary>
        /// A shown chunk and the tier it was built at; when its tier changes it is built again.
        /// </summary>
        private sealed class Chunk
        {
            /// <summary>
            /// The tier the chunk was built at, compared with the current tier to decide whether to
            /// rebuild it.
            /// </summary>
            public Tier tier;
            public Terrain terrain;
        }

        /// <summary>
        /// A chunk being built on worker tasks: its heights and, from a native map, its surface
        /// classes. It keeps the alphamap resolution the classes were sampled at.
        /// </summary>
        private sealed class Job
        {
            public Vector2Int coordinate;
            public Tier tier;
            /// <summary>
            /// Kept on the job because the classes array holds alphaResolution squared values and
            /// must be read at that size.
            /// </summary>
            public int alphaResolution;
            public Task<float[,]> heights;
            public Task<byte[]> classes;
            /// <summary>
            /// Procedural jobs have no class task, so for them only the heights must finish.
            /// </summary>
            public bool IsCompleted => heights.IsCompleted && (classes == null || classes.IsCompleted);
        }

        [SerializeField] private TerrainStreamingSettings settings = new TerrainStreamingSettings();
        [Tooltip("Optional; the built-in presets are used without it.")]
        [SerializeField] private TerrainGraphicsProfileSet graphicsProfiles;
        /// <summary>
        /// At most this many chunks are sampled at once; the rest wait in pending.
        /// </summary>
        [SerializeField, Range(1, 4)] private int maxConcurrentJobs = 2;
        /// <summary>
        /// Finished chunks applied per frame while streaming; BuildInitialArea applies them without
        /// a limit.
        /// </summary>
        [SerializeField, Range(1, 8)] private int maxAppliesPerFrame = 2;

        /// <summary>
        /// chunks holds built terrain, pending holds coordinates still to start, nearest first, and
        /// running holds jobs in flight; one coordinate can be in both chunks and running while a
        /// new tier is built.
        /// </summary>
        private readonly Dictionary<Vector2Int, Chunk> chunks = new Dictionary<Vector2Int, Chunk>();
        private readonly List<Vector2Int> pending = new List<Vector2Int>();
        private readonly List<Job> running = new List<Job>();

        private Transform target;
        private Transform root;
        private Material terrainMaterial;
        private TerrainGraphicsProfile graphics;
        private TerrainGenerationSnapshot snapshot;
        private TerrainSurfacePalette.Result palette;
        private FarTerrainRing farRing;
        /// <summary>
        /// Cancelled and replaced on each reset, so jobs from an earlier configuration stop and are
        /// never applied.
        /// </summary>
        private CancellationTokenSource lifetime;
        private bool nativeHeights;
        private byte defaultSurface;
        private float originX;
        private float originZ;
        /// <summary>
        /// Heights are normalized 0 to 1 and placed between minHeight and minHeight +
        /// verticalRange: with -20 and 400, a value of 0.5 stands at 180 m.
        /// </summary>
        private float minHeight;
        private float verticalRange;
        private int chunkCountX;
        private int chunkCountZ;
        /// <summary>
        /// False until BuildInitialArea finishes, so Update neither recentres nor pumps before the
        /// initial area exists.
        /// </summary>
        private bool streaming;
        private float nextMovementCheck;

        public TerrainStreamingSettings StreamingSettings => settings;
        public bool IsConfigured { get; private set; }
        public Vector2Int CurrentCenterCoordinate { get; private set; }
        /// <summary>
        /// Null until the centre chunk has been applied.
        /// </summary>
        public Terrain CenterTerrain =>
            chunks.TryGetValue(CurrentCenterCoordinate, out Chunk chunk) ? chunk.terrain : null;
        public int ActiveChunkCount => chunks.Count;
        public int PendingChunkCount => pending.Count;
        public int RunningHeightJobCount => running.Count;
        public int HighDetailChunkCount => CountTier(Tier.High);
        public int MediumDetailChunkCount => CountTier(Tier.Medium);
        public int LowDetailChunkCount => CountTier(Tier.Low);

        public void Configure(
            Transform streamTarget,
            Transform parent,
            GeoPackage package,
            SurfacePresentationRegistry registry,
            Material material,
            ProceduralTerrainProfile profile,
            int seed,
            int heightmapResolution,
            int alphamapResolution,
            int rowsPerFrame,
            TerrainGenerationProfile generationProfile)
        {
            if (streamTarget == null) throw new ArgumentNullException(nameof(streamTarget));
            if (package?.Manifest == null) throw new ArgumentNullException(nameof(package));
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            // The reset comes after the argument checks, so a missing argument leaves the old
            // chunks in place; a later throw leaves the streamer reset and unconfigured.
            ResetStreaming(destroyRoot: false);

            target = streamTarget;
            terrainMaterial = material;
            GeoManifest manifest = package.Manifest;
            snapshot = new TerrainGenerationSnapshot(
                manifest,
                profile,
                generationProfile != null ? generationProfile.ResolveSeed(seed) : seed);
            // Whether heights come from the mounted native map is fixed here for every job of this
            // configuration.
            nativeHeights = NativeInstalledMap.IsMounted;
            originX = snapshot.OriginX;
            originZ = snapshot.OriginZ;
            minHeight = nativeHeights ? NativeInstalledMap.MinHeightMeters : snapshot.MinHeight;
            // The range is at least 0.01, so a flat map still gets a terrain with a nonzero
            // height.
            verticalRange = Mathf.Max(0.01f, nativeHeights
                ? NativeInstalledMap.MaxHeightMeters - NativeInstalledMap.MinHeightMeters
                : snapshot.MaxHeight - snapshot.MinHeight);

            ApplyGraphicsProfile(heightmapResolution, alphamapResolution);
            // A partial chunk counts as a whole one: a 1000 m wide world with 256 m chunks gives 4
            // columns.
            chunkCountX = Mathf.Max(1, Mathf.CeilToInt(snapshot.WorldWidth / settings.chunkSize));
            chunkCountZ = Mathf.Max(1, Mathf.CeilToInt(snapshot.WorldNorth / settings.chunkSize));

            // One palette over every catalogued surface: all chunks share the same layer order.
            TerrainLayer[] globalLayers = registry.BuildTerrainLayers(
                package.SurfaceCatalog,
                out Dictionary<int, int> layerBySurface);
            if (globalLayers == null || globalLayers.Length == 0)
            {
                throw new InvalidOperationException("Surface registry produced no TerrainLayers.");
            }

            // Surface ids are taken in catalogue order as bytes, the same type the native class
            // samples use.
            var surfaceIds = new byte[package.SurfaceCatalog.Surfaces.Count];
            for (int i = 0; i < surfaceIds.Length; i++)
            {
                surfaceIds[i] = (byte)package.SurfaceCatalog.Surfaces[i].id;
            }

            palette = TerrainSurfacePalette.Build(surfaceIds, globalLayers, layerBySurface);
            // Texels with no native class, which includes every procedural texel, use this
            // surface.
            defaultSurface = (byte)package.SurfaceCatalog.DefaultSurfaceId;

            // Without destroyRoot, the root survives a reset, so a reconfigure reuses it.
            if (root == null)
            {
                root = new GameObject("TerrainChunks").transform;
                root.SetParent(parent != null ? parent : transform, false);
            }
            // A fresh token is needed because the reset above disposed the previous one.
            lifetime = new CancellationTokenSource();
            IsConfigured = true;
        }

        /// <summary>
        /// Loads every visible chunk around the start position, then starts following the target
        /// and shows the far ring. Job failures are logged; a missing centre chunk is the caller's
        /// signal that the build failed.
        /// </summary>
        public IEnumerator BuildInitialArea(Vector3 startPosition)
        {
            // Without Configure there is nothing to stream, and the coroutine ends at once.
            if (!IsConfigured) yield break;
            // Streaming stays off so Update does not recentre or pump alongside this loop.
            streaming = false;
            Recenter(WorldToChunk(startPosition));
            while (pending.Count > 0 || running.Count > 0)
            {
                // No per-frame limit applies here: every finished job is applied, and the
                // coroutine waits a frame for the rest.
                Pump(int.MaxValue);
                if (pending.Count > 0 || running.Count > 0) yield return null;
            }

            CreateFarRing();
            // The first movement check is one interval away, since the area was just built around
            // the start position.
            nextMovementCheck = Time.unscaledTime + settings.movementCheckInterval;
            streaming = true;
        }

        public bool TrySampleHeight(Vector3 worldPosition, out float worldHeight)
        {
            if (chunks.TryGetValue(WorldToChunk(worldPosition), out Chunk chunk) && chunk.terrain != null)
            {
                // SampleHeight is relative to the terrain's position, so the terrain's y is added
                // back.
                worldHeight = chunk.terrain.SampleHeight(worldPosition) + chunk.terrain.transform.position.y;
                return true;
            }
            // Outside loaded chunks there is no height, and the caller gets false with 0.
            worldHeight = 0f;
            return false;
        }

        /// <summary>
        /// Stops streaming and destroys every chunk with its TerrainData and the far ring;
        /// destroyRoot also removes the chunk root.
        /// </summary>
        public void ResetStreaming(bool destroyRoot)
        {
            streaming = false;
            IsConfigured = false;
            // Cancelling signals the worker tasks through the token, and clearing the running list
            // means any result still arriving is never applied.
            lifetime?.Cancel();
            lifetime?.Dispose();
            lifetime = null;
            pending.Clear();
            running.Clear();
            // Chunk TerrainData was created here, so DestroyTerrain destroys it along with the
            // GameObject.
            foreach (Chunk chunk in chunks.Values) DestroyTerrain(chunk.terrain);
            chunks.Clear();
            if (farRing != null) Destroy(farRing.gameObject);
            farRing = null;
            if (destroyRoot && root != null)
            {
                Destroy(root.gameObject);
                root = null;
            }
        }

        private void Update()
        {
            if (!streaming || target == null) return;
            // Movement is checked only every movementCheckInterval seconds, and a recentre happens
            // only when the target has crossed into another chunk.
            if (Time.unscaledTime >= nextMovementCheck)
            {
                nextMovementCheck = Time.unscaledTime + settings.movementCheckInterval;
                Vector2Int center = WorldToChunk(target.position);
                if (center != CurrentCenterCoordinate) Recenter(center);
            }
            // At least one result is applied per frame, even if maxAppliesPerFrame is set below
            // one.
            Pump(Mathf.Max(1, maxAppliesPerFrame));
        }

        private void OnDestroy()
        {
            ResetStreaming(destroyRoot: true);
        }

        private void ApplyGraphicsProfile(int heightmapResolution, int alphamapResolution)
        {
            int level = QualitySettings.GetQualityLevel();
            int count = QualitySettings.names.Length;
            // Without a profile set, the built-in presets are chosen by the same quality level and
            // platform.
            graphics = graphicsProfiles != null
                ? graphicsProfiles.Resolve(level, count, Application.isMobilePlatform)
                : TerrainGraphicsProfileSet.ResolveBuiltIn(level, count, Application.isMobilePlatform);

            // The configured resolutions cap the detailed tier.
            settings.highDetailRadius = Mathf.Max(0, graphics.detailedRadiusChunks);
            // Medium is never smaller than High, so the tiers stay nested.
            settings.mediumDetailRadius = Mathf.Max(settings.highDetailRadius, graphics.mediumRadiusChunks);
            // Visible reaches one ring past Medium, which leaves a band of Low chunks. Unload
            // reaches one ring further, so chunks just left behind stay until the target moves
            // another chunk away: detailed 1 and medium 3 give visible 4 and unload 5.
            settings.visibleRadius = settings.mediumDetailRadius + 1;
            settings.unloadRadius = settings.visibleRadius + 1;
            settings.colliderRadius = Mathf.Max(0, graphics.colliderRadiusChunks);
            // The smaller of the profile's and the caller's resolutions is used and then fitted to
            // a valid size: 513 and 300 give 300, which becomes 257.
            settings.heightmapResolution =
                HeightmapSize(Mathf.Min(graphics.detailedHeightmapResolution, heightmapResolution));
            settings.mediumHeightmapResolution = HeightmapSize(graphics.mediumHeightmapResolution);
            settings.lowHeightmapResolution = HeightmapSize(graphics.backgroundHeightmapResolution);
            // Alphamap sizes are not fitted to 2^n + 1; they are only clamped to 16 to 2048.
            settings.alphamapResolution =
                Mathf.Clamp(Mathf.Min(graphics.detailedAlphamapResolution, alphamapResolution), 16, 2048);
            settings.mediumAlphamapResolution = Mathf.Clamp(graphics.mediumAlphamapResolution, 16, 2048);
            settings.lowAlphamapResolution = Mathf.Clamp(graphics.backgroundAlphamapResolution, 16, 2048);
            settings.highDetailPixelError = graphics.detailedHeightmapPixelError;
            settings.mediumDetailPixelError = graphics.mediumHeightmapPixelError;
            settings.lowDetailPixelError = graphics.backgroundHeightmapPixelError;
            // Serialized values are clamped here as well, so values set from code below the
            // inspector minimums are raised.
            settings.chunkSize = Mathf.Max(64f, settings.chunkSize);
            settings.movementCheckInterval = Mathf.Max(0.05f, settings.movementCheckInterval);
        }

        /// <summary>
        /// Moves the centre: drops chunks beyond the unload radius, sets colliders, and queues
        /// missing chunks and chunks whose tier changed, nearest first.
        /// </summary>
        private void Recenter(Vector2Int center)
        {
            CurrentCenterCoordinate = center;
            // Stale keys are collected first because the dictionary cannot change while it is
            // being enumerated.
            var stale = new List<Vector2Int>();
            foreach (KeyValuePair<Vector2Int, Chunk> pair in chunks)
            {
                int distance = Distance(pair.Key, center);
                if (distance > settings.unloadRadius)
                {
                    stale.Add(pair.Key);
                    continue;
                }
                // Kept chunks switch their colliders at once; newly built chunks get theirs in
                // ApplyChunk.
                SetCollider(pair.Value.terrain, distance <= settings.colliderRadius);
            }
            foreach (Vector2Int coordinate in stale)
            {
                DestroyTerrain(chunks[coordinate].terrain);
                chunks.Remove(coordinate);
            }

            // The queue is rebuilt from scratch for the new centre, dropping requests made for the
            // old one.
            pending.Clear();
            for (int z = center.y - settings.visibleRadius; z <= center.y + settings.visibleRadius; z++)
            {
                for (int x = center.x - settings.visibleRadius; x <= center.x + settings.visibleRadius; x++)
                {
                    var coordinate = new Vector2Int(x, z);
                    // Coordinates outside the world grid are never queued, so near the map's edges
                    // the square holds fewer chunks.
                    if (x < 0 || z < 0 || x >= chunkCountX || z >= chunkCountZ) continue;
                    Tier tier = TierAt(coordinate);
                    // A chunk already at the right tier needs nothing; one at another tier stays
                    // visible until its rebuild is applied.
                    if (chunks.TryGetValue(coordinate, out Chunk chunk) && chunk.tier == tier) continue;
                    // A job already building this coordinate at this tier is left to finish
                    // instead of being queued twice.
                    if (running.Exists(job => job.coordinate == coordinate && job.tier == tier)) continue;
                    pending.Add(coordinate);
                }
            }
            // Nearest first: with centre (5,5), chunk (5,6) at distance 1 starts before (8,5) at
            // distance 3.
            pending.Sort((a, b) => Distance(a, center).CompareTo(Distance(b, center)));
        }

        /// <summary>
        /// Starts jobs up to the concurrency limit and applies up to maxApplies finished ones.
        /// </summary>
        private void Pump(int maxApplies)
        {
            // Jobs start from the front of the queue, so the nearest chunks start first; the tier
            // is read at start time.
            while (running.Count < Mathf.Max(1, maxConcurrentJobs) && pending.Count > 0)
            {
                Vector2Int coordinate = pending[0];
                pending.RemoveAt(0);
                running.Add(StartJob(coordinate, TierAt(coordinate)));
            }

            for (int i = 0; i < running.Count && maxApplies > 0; i++)
            {
                Job job = running[i];
                if (!job.IsCompleted) continue;
                // Removing at i and stepping back keeps the loop on the next job.
                running.RemoveAt(i--);
                maxApplies--;
                // A failed chunk is logged and stays unbuilt until a later recentre queues it
                // again.
                if (job.heights.IsFaulted || job.classes != null && job.classes.IsFaulted)
                {
                    Exception error = (job.heights.Exception ?? job.classes.Exception)?.GetBaseException();
                    Debug.LogError($"Terrain chunk {job.coordinate} failed: {error?.Message}", this);
                    continue;
                }
                // Cancelled jobs come from a reset and are dropped without a message.
                if (job.heights.IsCanceled || job.classes != null && job.classes.IsCanceled) continue;
                // A result for a chunk that left the visible area or changed tier meanwhile is dropped.
                if (Distance(job.coordinate, CurrentCenterCoordinate) > settings.visibleRadius ||
                    TierAt(job.coordinate) != job.tier)
                {
                    continue;
                }

                try
                {
                    ApplyChunk(job);
                }
                catch (Exception exception)
                {
                    Debug.LogError(
                        $"Terrain chunk {job.coordinate} could not be built: {exception.Message}",
                        this);
                }
            }
        }

        private Job StartJob(Vector2Int coordinate, Tier tier)
        {
            // The heightmap and alphamap sizes follow the tier: High uses the full settings, while
            // Medium and Low use their reduced ones.
            int heightResolution = ByTier(
                tier,
                settings.heightmapResolution,
                settings.mediumHeightmapResolution,
                settings.lowHeightmapResolution);
            int alphaResolution = ByTier(
                tier,
                settings.alphamapResolution,
                settings.mediumAlphamapResolution,
                settings.lowAlphamapResolution);
            // These are the chunk's minimum-x, minimum-z corner in world space: with origin (0,0)
            // and 256 m chunks, chunk (2,3) starts at x 512, z 768.
            float x = originX + coordinate.x * settings.chunkSize;
            float z = originZ + coordinate.y * settings.chunkSize;
            float size = settings.chunkSize;
            // The token is captured here, so a later reset cancels this job's tasks.
            CancellationToken ct = lifetime.Token;
            // Procedural jobs sample no classes, so ApplyChunk gives all their texels the default
            // surface.
            return new Job
            {
                coordinate = coordinate,
                tier = tier,
                alphaResolution = alphaResolution,
                heights = nativeHeights
                    ? NativeInstalledMap.SampleNormalizedHeightsAsync(heightResolution, x, z, size, size, ct)
                    : ProceduralTerrainGenerator.GenerateRegionAsync(
                        snapshot,
                        heightResolution,
                        x,
                        z,
                        size,
                        size,
                        ct),
                classes = nativeHeights
                    ? NativeInstalledMap.SampleTerrainClassesAsync(alphaResolution, x, z, size, size, ct)
                    : null
            };
        }

        private void ApplyChunk(Job job)
        {
            float[,] heights = job.heights.Result;
            byte[] classes = job.classes?.Result;
            int alpha = job.alphaResolution;

            // The heightmap resolution is taken from the array, so it matches whatever the sampler
            // returned.
            var data = new TerrainData
            {
                heightmapResolution = heights.GetLength(0),
                alphamapResolution = alpha,
                baseMapResolution = alpha
            };
            // The size's height is the vertical range; the terrain's y position supplies
            // minHeight.
            data.size = new Vector3(settings.chunkSize, verticalRange, settings.chunkSize);
            data.SetHeights(0, 0, heights);
            data.terrainLayers = palette.Layers;
            // Native classes are row-major with z outer; without them every texel is the default surface.
            var splat = new float[alpha, alpha, palette.Layers.Length];
            for (int z = 0; z < alpha; z++)
            {
                for (int x = 0; x < alpha; x++)
                {
                    // The index runs along x within each z row: at alpha 4, texel x 1, z 2 reads
                    // classes[9].
                    byte surface = classes != null ? classes[z * alpha + x] : defaultSurface;
                    // Each texel gets full weight on one layer; a surface missing from the palette
                    // falls back to layer 0.
                    splat[z, x, palette.LocalLayerBySurface.TryGetValue(surface, out int local) ? local : 0] = 1f;
                }
            }
            data.SetAlphamaps(0, 0, splat);

            GameObject terrainObject = Terrain.CreateTerrainGameObject(data);
            // The object is named by its coordinate, for example TerrainChunk_2_3.
            terrainObject.name = $"TerrainChunk_{job.coordinate.x}_{job.coordinate.y}";
            terrainObject.transform.SetParent(root, false);
            // The world position is set after parenting, at the chunk's corner and at the map's
            // minimum height.
            terrainObject.transform.position = new Vector3(
                originX + job.coordinate.x * settings.chunkSize,
                minHeight,
                originZ + job.coordinate.y * settings.chunkSize);
            Terrain terrain = terrainObject.GetComponent<Terrain>();
            // Auto-connect lets neighbouring chunks join their edges.
            terrain.allowAutoConnect = true;
            terrain.drawInstanced = graphics.drawInstanced;
            // Pixel error, basemap distance and shadows all follow the chunk's tier.
            terrain.heightmapPixelError = ByTier(
                job.tier,
                settings.highDetailPixelError,
                settings.mediumDetailPixelError,
                settings.lowDetailPixelError);
            terrain.basemapDistance = ByTier(
                job.tier,
                graphics.detailedBasemapDistance,
                graphics.mediumBasemapDistance,
                graphics.backgroundBasemapDistance);
            bool shadows = ByTier(
                job.tier,
                graphics.detailedShadows,
                graphics.mediumShadows,
                graphics.backgroundShadows);
            terrain.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            TerrainMaterialBinding.Apply(terrain, terrainMaterial);

            TerrainCollider collider = terrainObject.GetComponent<TerrainCollider>();
            // A collider is added only if the created object lacks one, and it always points at
            // this chunk's data.
            if (collider == null) collider = terrainObject.AddComponent<TerrainCollider>();
            collider.terrainData = data;
            // The collider follows the current centre, which may have moved since the job started.
            SetCollider(terrain, Distance(job.coordinate, CurrentCenterCoordinate) <= settings.colliderRadius);
            // Flush pushes the changed data to the terrain's rendering.
            terrain.Flush();

            // A rebuilt chunk replaces the old one only once the new terrain exists.
            if (chunks.TryGetValue(job.coordinate, out Chunk previous)) DestroyTerrain(previous.terrain);
            // The new record replaces the old one under the same key.
            chunks[job.coordinate] = new Chunk { tier = job.tier, terrain = terrain };
        }

        private void CreateFarRing()
        {
            var ringObject = new GameObject("FarTerrainRing");
            ringObject.transform.SetParent(root, false);
            farRing = ringObject.AddComponent<FarTerrainRing>();
            // The ring starts at the visible radius so it meets the streamed chunks; its height
            // range comes from the procedural snapshot.
            farRing.Configure(
                target,
                root,
                snapshot,
                palette.Layers,
                terrainMaterial,
                settings.chunkSize,
                settings.visibleRadius,
                originX,
                originZ,
                snapshot.MinHeight,
                snapshot.MaxHeight - snapshot.MinHeight);
        }

        private Tier TierAt(Vector2Int coordinate)
        {
            int distance = Distance(coordinate, CurrentCenterCoordinate);
            // With highDetailRadius 1 and mediumDetailRadius 3, distances 0 to 1 are High, 2 to 3
            // are Medium, and 4 or more are Low.
            return distance <= settings.highDetailRadius ? Tier.High
                : distance <= settings.mediumDetailRadius ? Tier.Medium
                : Tier.Low;
        }

        private static T ByTier<T>(Tier tier, T high, T medium, T low) =>
            tier == Tier.High ? high : tier == Tier.Medium ? medium : low;

        /// <summary>
        /// Flooring maps positions west or south of the origin to negative coordinates, which
        /// Recenter skips: with 256 m chunks, originX + 300 is column 1 and originX - 10 is column
        /// -1.
        /// </summary>
        private Vector2Int WorldToChunk(Vector3 position) => new Vector2Int(
            Mathf.FloorToInt((position.x - originX) / settings.chunkSize),
            Mathf.FloorToInt((position.z - originZ) / settings.chunkSize));

        /// <summary>Chebyshev distance in chunks, so the radii are squares.</summary>
        private static int Distance(Vector2Int a, Vector2Int b) =>
            Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y));

        /// <summary>
        /// Each tier count scans every chunk, so each tier property costs one pass over the
        /// dictionary.
        /// </summary>
        private int CountTier(Tier tier)
        {
            int count = 0;
            foreach (Chunk chunk in chunks.Values) if (chunk.tier == tier) count++;
            return count;
        }

        /// <summary>The nearest heightmap size the engine takes: 2^n + 1, from 33 to 4097.</summary>
        private static int HeightmapSize(int requested) =>
            Mathf.ClosestPowerOfTwo(Mathf.Clamp(requested, 33, 4097) - 1) + 1;

        private static void SetCollider(Terrain terrain, bool enabled)
        {
            // Null terrains and terrains without a collider are ignored.
            TerrainCollider collider = terrain != null ? terrain.GetComponent<TerrainCollider>() : null;
            if (collider != null) collider.enabled = enabled;
        }

        private static void DestroyTerrain(Terrain terrain)
        {
            // The TerrainData is a separate object from the GameObject, so it is destroyed as
            // well.
            if (terrain == null) return;
            TerrainData data = terrain.terrainData;
            Destroy(terrain.gameObject);
            if (data != null) Destroy(data);
        }
    }
}
