/*
 * Builds and keeps up a ring of eight low-detail Unity terrains around the chunk that holds a
 * followed transform, leaving a square hole in the middle. Configure must run first. After that,
 * Update watches the target's chunk, and RequestRebuild queues the regions of a new RingBuild. A
 * single BuildWorker coroutine runs them as tasks and turns their results into hidden terrains,
 * within limits per frame. The old ring is swapped out only when every region of the new one has
 * succeeded. A shared generation counter and a lifetime cancellation source let disable, destroy
 * or a new configuration drop work still in flight.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Garrovan.Game.Geo
{
    /// <summary>
    /// A quality-only ring of low-resolution Unity terrain around the high-resolution core.
    /// These terrains never keep colliders, trees or foliage. Bounded scheduling limits how
    /// many regions are generated and applied per frame.
    /// </summary>
    public sealed class FarTerrainRing : MonoBehaviour
    {
        /// <summary>
        /// Read on every rebuild; NormalizeSettings rewrites some fields in place, so values seen
        /// in the Inspector can change after Configure or RefreshSettings.
        /// </summary>
        [Serializable]
        public sealed class Settings
        {
            public bool enabled = true;
            /// <summary>
            /// Used only as a power of two plus one: 50 becomes 65 and 100 becomes 129 (see
            /// NormalizeResolution).
            /// </summary>
            [Range(33, 129)] public int heightmapResolution = 33;
            /// <summary>
            /// Raised to at least the near radius plus two, so the outer band is at least two
            /// chunks wide.
            /// </summary>
            [Range(4, 32)] public int outerRadiusChunks = 10;
            [Range(1, 8)] public int recenterStepChunks = 2;
            [Range(1, 128)] public float pixelError = 40f;
            [Min(200f)] public float basemapDistance = 250f;
            /// <summary>
            /// StartJobs clamps this to 1–4 again, so values outside the attribute range are still
            /// bounded.
            /// </summary>
            [Range(1, 4)] public int maxConcurrentJobs = 2;
            /// <summary>
            /// Finished regions BuildWorker turns into terrains per frame; zero or less is treated
            /// as one.
            /// </summary>
            [Range(1, 4)] public int maxAppliesPerFrame = 1;
        }

        /// <summary>
        /// One rectangle of the ring. Index runs 0–7 in CreateRegions order, origin is its minimum
        /// x/z corner at minHeight in world space, and size holds its x and z extents.
        /// </summary>
        private readonly struct Region
        {
            public readonly int index;
            public readonly Vector3 origin;
            public readonly Vector2 size;

            public Region(int index, Vector3 origin, Vector2 size)
            {
                this.index = index;
                this.origin = origin;
                this.size = size;
            }
        }

        /// <summary>
        /// One rebuild attempt: regions still waiting, jobs in flight, and terrains already made
        /// but kept hidden until the whole ring is ready.
        /// </summary>
        private sealed class RingBuild
        {
            public int generation;
            public Vector2Int centerChunk;
            public readonly Queue<Region> pending = new Queue<Region>();
            public readonly List<RegionJob> running = new List<RegionJob>();
            public readonly List<GameObject> objects = new List<GameObject>();
            public int completed;
            /// <summary>
            /// Set when any region task faults; the finished build is then destroyed instead of
            /// shown.
            /// </summary>
            public bool failed;
        }

        private sealed class RegionJob
        {
            public Region region;
            /// <summary>
            /// Generation of the build that started the job; a mismatch with the component's
            /// current counter makes BuildWorker drop the result.
            /// </summary>
            public int generation;
            /// <summary>
            /// Linked to the lifetime source, so cancelling either stops the task; disposed in
            /// DisposeJob once the job is taken or cancelled.
            /// </summary>
            public System.Threading.CancellationTokenSource cancellation;
            public System.Threading.Tasks.Task<float[,]> task;
        }

        [SerializeField] private Settings settings = new Settings();

        private Transform target;
        private Transform ringParent;
        private TerrainGenerationSnapshot snapshot;
        private TerrainLayer[] layers;
        private Material terrainMaterial;
        private float chunkSize;
        private int nearRadiusChunks;
        private float minHeight;
        private float verticalRange;
        private float originX;
        private float originZ;
        /// <summary>
        /// int.MinValue on both axes means no ring has been shown yet, which Update treats as
        /// needing a build.
        /// </summary>
        private Vector2Int displayedCenter = new Vector2Int(int.MinValue, int.MinValue);
        /// <summary>
        /// The ring on screen; its objects are replaced only as a whole in SwapDisplayedRing.
        /// </summary>
        private readonly List<GameObject> displayed = new List<GameObject>();
        private RingBuild build;
        /// <summary>
        /// Parent of every job's token; cancelled on disable, on destroy and on each reset, so all
        /// generation in flight stops together.
        /// </summary>
        private System.Threading.CancellationTokenSource lifetime;
        private Coroutine worker;
        /// <summary>
        /// Raised by every new build, lifetime reset, disable and destroy; jobs carrying an older
        /// value are dropped when they complete.
        /// </summary>
        private int generation;
        private bool configured;

        public int DisplayedRegionCount => displayed.Count;
        public bool IsBuilding => build != null;
        public Settings RingSettings => settings;

        /// <summary>
        /// Must run before the ring does anything; RequestRebuild, Update, OnEnable and Start
        /// return early until it has. Chunk size is kept at 64 or more and the vertical range at 1
        /// or more, so WorldToChunk never divides by zero and the terrain height is never zero.
        /// </summary>
        public void Configure(
            Transform followTarget,
            Transform parent,
            TerrainGenerationSnapshot generationSnapshot,
            TerrainLayer[] terrainLayers,
            Material material,
            float gameplayChunkSize,
            int gameplayVisibleRadius,
            float worldOriginX,
            float worldOriginZ,
            float worldMinHeight,
            float worldVerticalRange)
        {
            target = followTarget;
            ringParent = parent != null ? parent : transform;
            snapshot = generationSnapshot;
            layers = terrainLayers;
            terrainMaterial = material;
            chunkSize = Mathf.Max(64f, gameplayChunkSize);
            nearRadiusChunks = Mathf.Max(1, gameplayVisibleRadius);
            originX = worldOriginX;
            originZ = worldOriginZ;
            minHeight = worldMinHeight;
            verticalRange = Mathf.Max(1f, worldVerticalRange);
            // Runs after nearRadiusChunks is set, because the outer radius is raised relative to
            // it.
            NormalizeSettings();
            // Cancels jobs tied to the previous token and raises generation, so results from the
            // old snapshot are dropped.
            ResetLifetime();
            configured = true;
            // A build still in progress belongs to the old configuration; it is restarted so its
            // stale regions are not taken for a finished, empty ring.
            if (build != null) RequestRebuild(force: true);
        }

        /// <summary>
        /// Re-applies the settings and forces the ring to be rebuilt.
        /// </summary>
        public void RefreshSettings()
        {
            NormalizeSettings();
            // With the shown centre reset, Update sees a move on the next frame even if the forced
            // build below is later cancelled.
            displayedCenter = new Vector2Int(int.MinValue, int.MinValue);
            RequestRebuild(force: true);
        }

        private void OnEnable()
        {
            if (!configured) return;
            // OnDisable cancelled the old lifetime source, and a token linked to it would start
            // already cancelled, so a fresh source is needed before new jobs.
            ResetLifetime();
            RequestRebuild(force: true);
        }

        private void Start()
        {
            // Configure restarts only a build that already exists, so when it ran before the first
            // frame this forced request starts the first ring.
            if (configured) RequestRebuild(force: true);
        }

        private void Update()
        {
            if (!configured || !settings.enabled || target == null) return;

            Vector2Int center = WorldToChunk(target.position);
            int step = Mathf.Max(1, settings.recenterStepChunks);
            // A rebuild starts only after the target has moved step chunks on either axis. With
            // step 2 and a ring at (5,5), moving to (6,5) keeps the ring and (7,5) starts a build.
            if (displayedCenter.x == int.MinValue ||
                Mathf.Abs(center.x - displayedCenter.x) >= step ||
                Mathf.Abs(center.y - displayedCenter.y) >= step)
                RequestRebuild(force: false);
        }

        /// <summary>
        /// Requests that are not forced are skipped when a build already targets the same chunk or
        /// the shown ring is already there. Forced requests always cancel the current build and
        /// start over.
        /// </summary>
        private void RequestRebuild(bool force)
        {
            if (!configured || !isActiveAndEnabled) return;
            if (!settings.enabled)
            {
                CancelBuild();
                // Hides the shown terrains without destroying them.
                SetDisplayedActive(false);
                return;
            }

            Vector2Int center = target != null ? WorldToChunk(target.position) : Vector2Int.zero;
            if (!force && build != null && build.centerChunk == center) return;
            if (!force && displayedCenter == center) return;

            CancelBuild();
            // The new number makes any job from an earlier build stale, even if its task still
            // completes.
            generation++;
            build = new RingBuild
            {
                generation = generation,
                centerChunk = center
            };

            foreach (Region region in CreateRegions(center))
                build.pending.Enqueue(region);

            // Only one worker runs; an existing one picks up the new build on its next pass
            // because it reads the field each time.
            if (worker == null) worker = StartCoroutine(BuildWorker());
        }

        /// <summary>
        /// Each frame it tops up running jobs, turns a bounded number of finished jobs into
        /// terrains, then either finishes the build or yields. The build field is read afresh each
        /// pass, so a build replaced by RequestRebuild is dropped without ending the coroutine;
        /// once the field is null the loop exits and worker is cleared.
        /// </summary>
        private IEnumerator BuildWorker()
        {
            while (build != null)
            {
                StartJobs(build);

                int applyBudget = Mathf.Max(1, settings.maxAppliesPerFrame);
                // The budget is decremented before TryTakeCompleted, so a budget of 1 takes at
                // most one job; unfinished jobs stay in running.
                while (applyBudget-- > 0 && TryTakeCompleted(build, out RegionJob completed))
                {
                    if (completed.task.IsCanceled || completed.generation != generation)
                    {
                        DisposeJob(completed);
                        continue;
                    }
                    if (completed.task.IsFaulted)
                    {
                        Debug.LogWarning("Far terrain region " + completed.region.index + " failed: " +
                                         completed.task.Exception?.GetBaseException().Message, this);
                        DisposeJob(completed);
                        build.completed++;
                        // One failed region marks the whole build as failed, but the remaining
                        // jobs still run to completion before it is thrown away.
                        build.failed = true;
                        continue;
                    }

                    GameObject created = CreateTerrainRegion(completed.region, completed.task.Result);
                    DisposeJob(completed);
                    if (created != null) build.objects.Add(created);
                    build.completed++;
                }

                if (build.pending.Count == 0 && build.running.Count == 0)
                {
                    // Cleared before the swap so IsBuilding reports false and the loop ends after
                    // this pass.
                    RingBuild finished = build;
                    build = null;
                    if (finished.failed)
                    {
                        // The old ring stays on screen and displayedCenter is unchanged, so a
                        // later Update that still sees the target away from it requests another
                        // build.
                        foreach (GameObject go in finished.objects) DestroyTerrainObject(go);
                    }
                    else
                    {
                        SwapDisplayedRing(finished);
                    }
                }
                else
                {
                    yield return null;
                }
            }
            worker = null;
        }

        private void StartJobs(RingBuild current)
        {
            int maxConcurrent = Mathf.Clamp(settings.maxConcurrentJobs, 1, 4);
            while (current.running.Count < maxConcurrent && current.pending.Count > 0)
            {
                Region region = current.pending.Dequeue();
                // Linking to lifetime lets ResetLifetime, OnDisable and OnDestroy cancel every job
                // at once, while the job's own source lets CancelBuild stop just this build.
                var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                var job = new RegionJob
                {
                    region = region,
                    generation = current.generation,
                    cancellation = linked,
                    task = ProceduralTerrainGenerator.GenerateRegionAsync(
                        snapshot,
                        NormalizeResolution(settings.heightmapResolution),
                        region.origin.x,
                        region.origin.z,
                        region.size.x,
                        region.size.y,
                        linked.Token)
                };
                // Attached at once, so a fault is observed even if the job is cancelled and
                // BuildWorker never reads it.
                ObserveFault(job.task);
                current.running.Add(job);
            }
        }

        /// <summary>
        /// Takes the first completed job in list order, which is not necessarily the first to
        /// finish, and removes it from running.
        /// </summary>
        private static bool TryTakeCompleted(RingBuild current, out RegionJob result)
        {
            for (int i = 0; i < current.running.Count; i++)
            {
                if (!current.running[i].task.IsCompleted) continue;
                result = current.running[i];
                current.running.RemoveAt(i);
                return true;
            }
            result = null;
            return false;
        }

        /// <summary>
        /// Builds a hidden, render-only terrain from a height grid whose first dimension sets the
        /// heightmap resolution. The origin sits at minHeight and the vertical size is
        /// verticalRange, so Unity's normalised heights of 0–1 span minHeight to minHeight +
        /// verticalRange.
        /// </summary>
        private GameObject CreateTerrainRegion(Region region, float[,] heights)
        {
            var data = new TerrainData
            {
                heightmapResolution = heights.GetLength(0),
                size = new Vector3(region.size.x, verticalRange, region.size.y),
                terrainLayers = layers
            };
            data.SetHeights(0, 0, heights);

            if (layers != null && layers.Length > 0)
            {
                // With layers assigned, a 16×16 splat map gives the first layer full weight
                // everywhere and leaves the others at zero.
                data.alphamapResolution = 16;
                data.baseMapResolution = 16;
                var alpha = new float[16, 16, layers.Length];
                for (int z = 0; z < 16; z++)
                    for (int x = 0; x < 16; x++)
                        alpha[z, x, 0] = 1f;
                data.SetAlphamaps(0, 0, alpha);
            }

            GameObject go = Terrain.CreateTerrainGameObject(data);
            go.name = "FarTerrain_" + region.index;
            go.transform.SetParent(ringParent, false);
            go.transform.position = region.origin;

            var terrain = go.GetComponent<Terrain>();
            var collider = go.GetComponent<TerrainCollider>();
            // Removing the collider that Terrain.CreateTerrainGameObject adds keeps the far ring
            // out of physics.
            if (collider != null) Destroy(collider);

            terrain.drawInstanced = true;
            // Auto-connection is off and the grouping ID changes with generation, which keeps
            // these tiles apart from the terrains of other builds.
            terrain.allowAutoConnect = false;
            terrain.groupingID = GetTerrainGroupingId();
            terrain.heightmapPixelError = settings.pixelError;
            terrain.basemapDistance = settings.basemapDistance;
            terrain.drawTreesAndFoliage = false;
            terrain.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (terrainMaterial != null && terrainMaterial.shader != null && terrainMaterial.shader.isSupported)
                terrain.materialTemplate = terrainMaterial;
            terrain.Flush();
            // Kept inactive until the whole build is swapped in, so a half-built ring is never
            // shown.
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// Mixes generation and the rounded world origin into an id with unchecked overflow; a
        /// result of zero is replaced by 1, so the id is never 0.
        /// </summary>
        private int GetTerrainGroupingId()
        {
            unchecked
            {
                int id = 23;
                id = id * 31 + generation;
                id = id * 31 + Mathf.RoundToInt(originX);
                id = id * 31 + Mathf.RoundToInt(originZ);
                return id == 0 ? 1 : id;
            }
        }

        /// <summary>
        /// Yields eight rectangles that cover a square of half-width outer around the centre of
        /// centerChunk, minus a square of half-width inner. With chunk size 64, near radius 2,
        /// outer radius 10, origin 0 and centre chunk (0,0): centre 32, inner 160, outer 672, band
        /// 512. Region 0 starts at (-128, 192) and is 320 by 512, reaching z = 704 = 32 + 672.
        /// </summary>
        private IEnumerable<Region> CreateRegions(Vector2Int centerChunk)
        {
            float centerX = originX + (centerChunk.x + .5f) * chunkSize;
            float centerZ = originZ + (centerChunk.y + .5f) * chunkSize;
            float inner = (nearRadiusChunks + .5f) * chunkSize;
            // The same lower bound as NormalizeSettings, applied again so the band stays at least
            // two chunks wide even if the settings were edited since.
            float outer = (Mathf.Max(settings.outerRadiusChunks, nearRadiusChunks + 2) + .5f) * chunkSize;
            float band = outer - inner;
            float y = minHeight;
            int i = 0;

            // Four side bands plus four corners around the hole covered by the core terrain.
            yield return new Region(i++, new Vector3(centerX - inner, y, centerZ + inner), new Vector2(inner * 2f, band));
            yield return new Region(i++, new Vector3(centerX - inner, y, centerZ - outer), new Vector2(inner * 2f, band));
            yield return new Region(i++, new Vector3(centerX + inner, y, centerZ - inner), new Vector2(band, inner * 2f));
            yield return new Region(i++, new Vector3(centerX - outer, y, centerZ - inner), new Vector2(band, inner * 2f));
            yield return new Region(i++, new Vector3(centerX + inner, y, centerZ + inner), new Vector2(band, band));
            yield return new Region(i++, new Vector3(centerX - outer, y, centerZ + inner), new Vector2(band, band));
            yield return new Region(i++, new Vector3(centerX + inner, y, centerZ - outer), new Vector2(band, band));
            yield return new Region(i, new Vector3(centerX - outer, y, centerZ - outer), new Vector2(band, band));
        }

        private void SwapDisplayedRing(RingBuild completed)
        {
            // The old ring is destroyed only now, after the new one is complete, so the far view
            // never goes empty between builds.
            for (int i = 0; i < displayed.Count; i++) DestroyTerrainObject(displayed[i]);
            displayed.Clear();
            displayed.AddRange(completed.objects);
            displayedCenter = completed.centerChunk;
            // The new objects were created inactive and are shown only if the ring is still
            // enabled.
            SetDisplayedActive(settings.enabled);
        }

        private void SetDisplayedActive(bool value)
        {
            for (int i = 0; i < displayed.Count; i++)
                if (displayed[i] != null) displayed[i].SetActive(value);
        }

        /// <summary>
        /// Cancels and disposes running jobs and destroys the terrains this build has already made;
        /// the shown ring is untouched.
        /// </summary>
        private void CancelBuild()
        {
            if (build == null) return;
            foreach (RegionJob job in build.running)
            {
                job.cancellation.Cancel();
                DisposeJob(job);
            }
            foreach (GameObject go in build.objects) DestroyTerrainObject(go);
            build.running.Clear();
            build.pending.Clear();
            build = null;
        }

        /// <summary>
        /// Flooring puts negative offsets in the right chunk: x = -10 with origin 0 and chunk size
        /// 64 gives chunk -1, not 0.
        /// </summary>
        private Vector2Int WorldToChunk(Vector3 position) => new Vector2Int(
            Mathf.FloorToInt((position.x - originX) / chunkSize),
            Mathf.FloorToInt((position.z - originZ) / chunkSize));

        private void NormalizeSettings()
        {
            settings.heightmapResolution = NormalizeResolution(settings.heightmapResolution);
            settings.outerRadiusChunks = Mathf.Max(settings.outerRadiusChunks, nearRadiusChunks + 2);
            settings.recenterStepChunks = Mathf.Max(1, settings.recenterStepChunks);
        }

        /// <summary>
        /// Clamps to 33–129, then rounds to the nearest power of two plus one: 50 → 49 → 64 → 65,
        /// and 100 → 99 → 128 → 129.
        /// </summary>
        private static int NormalizeResolution(int requested)
        {
            int clamped = Mathf.Clamp(requested, 33, 129);
            int pot = Mathf.ClosestPowerOfTwo(clamped - 1);
            return pot + 1;
        }

        private static void ObserveFault(System.Threading.Tasks.Task task)
        {
            // Reading Exception marks a faulted task as observed, so .NET does not later report it
            // as an unobserved task exception.
            task.ContinueWith(faulted => { var _ = faulted.Exception; },
                System.Threading.CancellationToken.None,
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted |
                System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously,
                System.Threading.Tasks.TaskScheduler.Default);
        }

        private static void DisposeJob(RegionJob job)
        {
            if (job != null) job.cancellation?.Dispose();
        }

        /// <summary>
        /// The TerrainData is read first and destroyed as well, because it is a separate object
        /// from the GameObject.
        /// </summary>
        private static void DestroyTerrainObject(GameObject go)
        {
            if (go == null) return;
            var terrain = go.GetComponent<Terrain>();
            var data = terrain != null ? terrain.terrainData : null;
            Destroy(go);
            if (data != null) Destroy(data);
        }

        /// <summary>
        /// Cancels every job from the old source before replacing it; raising generation also makes
        /// results that have already finished stale.
        /// </summary>
        private void ResetLifetime()
        {
            lifetime?.Cancel();
            lifetime?.Dispose();
            lifetime = new System.Threading.CancellationTokenSource();
            generation++;
        }

        private void OnDisable()
        {
            generation++;
            lifetime?.Cancel();
            CancelBuild();
            // Stopped and cleared so RequestRebuild starts a fresh worker after re-enabling; the
            // shown ring stays in place.
            if (worker != null) StopCoroutine(worker);
            worker = null;
        }

        private void OnDestroy()
        {
            generation++;
            lifetime?.Cancel();
            CancelBuild();
            lifetime?.Dispose();
            lifetime = null;
            // Unlike OnDisable, destroy also removes the shown terrains and their data.
            for (int i = 0; i < displayed.Count; i++) DestroyTerrainObject(displayed[i]);
            displayed.Clear();
        }
    }
}
