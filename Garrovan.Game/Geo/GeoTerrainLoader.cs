/*
 * Runs one world load on a Unity object: it fetches a geo package, has a presenter build a Terrain
 * from it, applies the zone environment, and only then lets the player move. ReloadLocation
 * configures the package loader and the presenter and starts the fetch. Progress and failures come
 * back through the loader's events, and the finished terrain through the presenter's Built event.
 * OnTerrainBuilt starts a coroutine that sets the environment, then places or keeps the player and
 * probes the TerrainCollider until the surface is confirmed. Meanwhile a PlayerSpawnGate on the
 * player is held closed and is released only after a verified hit. Every failure goes through
 * FailLoading, which clears IsLoading so the coroutine does not report completion.
 */
using System;
using System.Collections;
using UnityEngine;
using Garrovan.Game.WorldEnvironment;

namespace Garrovan.Game.Geo
{
    /// <summary>
    /// Оркестратор загрузки: пакет → Terrain → окружение → игрок. Рендер вынесен в GeoTerrainPresenter.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GeoTerrainLoader : MonoBehaviour
    {
        [Header("Server")]
        [SerializeField] private string geoBaseUrl = "https://game-server.example/geo";
        [SerializeField] private string locationId = "first_haven";
        /// <summary>
        /// Floored at 1 again when it is passed to the package loader, because a runtime or
        /// inspector value can bypass the Min attribute.
        /// </summary>
        [SerializeField, Min(1)] private int requestTimeoutSeconds = 30;

        [Header("Scene")]
        [SerializeField] private Transform player;

        [Header("Terrain Surface")]
        [Tooltip("URP Terrain/Lit material. Surface textures are taken from the generated registry.")]
        [SerializeField] private Material terrainMaterial;
        /// <summary>
        /// This field is only read to log that it is being ignored; the registry supplies the
        /// TerrainLayers.
        /// </summary>
        [Tooltip("Deprecated. The verified surface registry now controls TerrainLayers.")]
        [SerializeField] private TerrainLayer terrainLayer;

        [Header("Terrain")]
        [SerializeField] private int terrainResolution = 513;
        [SerializeField, Min(16)] private int alphamapResolution = 256;
        [SerializeField, Min(0f)] private float playerSpawnOffset = 2f;
        /// <summary>
        /// Allowed gap, in metres, between a collider hit and the canonical ground height, and
        /// between the player's Y and the expected standing Y. Each use applies its own floor of
        /// 0.25 or 0.05.
        /// </summary>
        [SerializeField, Min(0.25f)] private float authoritativeGroundTolerance = 2.5f;
        /// <summary>
        /// Allowed gap between the Unity-sampled height and the native canonical sample before
        /// probing starts; floored at 0.01 when used.
        /// </summary>
        [SerializeField, Min(0.01f)] private float canonicalSurfaceTolerance = 0.15f;

        [Header("Spawn Safety")]
        [SerializeField, Min(1f)] private float surfaceReadyTimeoutSeconds = 20f;
        [SerializeField, Min(1f)] private float surfaceProbeHeight = 10f;
        [SerializeField, Min(1f)] private float surfaceProbeDistance = 50f;
        /// <summary>
        /// Counts consecutive good collider hits; a miss or a hit at the wrong height resets the
        /// count.
        /// </summary>
        [SerializeField, Range(1, 4)] private int requiredSurfaceConfirmations = 2;

        private GeoPackageLoader packageLoader;
        private GeoTerrainPresenter terrainPresenter;
        private ZoneEnvironmentRuntime environmentRuntime;
        private SurfacePresentationRegistry surfaceRegistry;
        /// <summary>
        /// Keeps repeated ResolvePipeline calls from attaching the handlers twice.
        /// </summary>
        private bool subscribed;
        /// <summary>
        /// Cached gate of the current player, refreshed by ResolveSpawnGate when the player
        /// changes.
        /// </summary>
        private PlayerSpawnGate spawnGate;
        /// <summary>
        /// Held so that a new ReloadLocation can stop a finish coroutine that is still probing.
        /// </summary>
        private Coroutine finishRoutine;

        public event Action<string> StatusChanged;
        public event Action<float> ProgressChanged;
        public event Action<string> DebugMessageAdded;
        public event Action LoadingCompleted;
        public event Action<string> LoadingFailed;
        public event Action<bool> LoadingStateChanged;

        /// <summary>
        /// Set only when FinishWorldBuild reaches its end; cleared by every reload and every
        /// failure.
        /// </summary>
        public bool IsLoaded { get; private set; }
        public bool IsLoading { get; private set; }
        public string LastError { get; private set; } = string.Empty;

        public string GeoBaseUrl => geoBaseUrl ?? string.Empty;
        public string LocationId => locationId ?? string.Empty;
        public string CurrentManifestVersion
        {
            // Empty until the package loader holds a package with a manifest.
            get { return packageLoader?.Current?.Manifest?.version ?? string.Empty; }
        }
        public string CurrentManifestServerChecksum
        {
            get { return packageLoader?.Current?.Manifest?.server_checksum ?? string.Empty; }
        }
        public Transform Player => player;

        private void Awake()
        {
            ResolvePipeline();
        }

        /// <summary>
        /// Applies runtime settings and then makes sure the companion components exist. The load
        /// itself starts only through ReloadLocation.
        /// </summary>
        public void ConfigureRuntime(
            string runtimeGeoBaseUrl,
            string runtimeLocationId,
            Transform runtimePlayer,
            SurfacePresentationRegistry runtimeSurfaceRegistry,
            Material runtimeTerrainMaterial,
            int runtimeTerrainResolution,
            int runtimeAlphamapResolution)
        {
            // A blank value keeps the current URL. Otherwise spaces and trailing slashes are
            // removed, so "…/geo/" is stored as "…/geo".
            geoBaseUrl = string.IsNullOrWhiteSpace(runtimeGeoBaseUrl)
                ? geoBaseUrl
                : runtimeGeoBaseUrl.Trim().TrimEnd('/');

            locationId = string.IsNullOrWhiteSpace(runtimeLocationId)
                ? locationId
                : runtimeLocationId.Trim();

            // Replaced even when null; a load with no player then fails in
            // PreparePlayerOnVerifiedSurface.
            player = runtimePlayer;

            // With no runtime registry the one already held is passed to the provider instead.
            surfaceRegistry = SurfacePresentationRegistryProvider.Resolve(
                runtimeSurfaceRegistry ?? surfaceRegistry,
                this);

            // Assigned as given, so a null runtime material replaces the inspector one.
            terrainMaterial = runtimeTerrainMaterial;
            terrainResolution = NormalizeTerrainResolution(runtimeTerrainResolution);
            // The same 16–2048 clamp is applied again when ReloadLocation configures the
            // presenter.
            alphamapResolution = Mathf.Clamp(runtimeAlphamapResolution, 16, 2048);

            ResolvePipeline();
        }

        private void OnDestroy()
        {
            // Detaches the handlers so the loader's and presenter's events do not reach this
            // destroyed object.
            Unsubscribe();
        }

        [ContextMenu("Reload Location")]
        public void ReloadLocation()
        {
            // StartCoroutine needs an active, enabled component, so a load is refused here instead
            // of stopping halfway.
            if (!isActiveAndEnabled)
            {
                Debug.LogError("GeoTerrainLoader отключён или его объект неактивен.", this);
                return;
            }

            ResolvePipeline();
            surfaceRegistry = SurfacePresentationRegistryProvider.Resolve(surfaceRegistry, this);

            // All three are needed before anything is configured; otherwise the load fails and the
            // gate and flags are set by FailLoading.
            if (packageLoader == null || terrainPresenter == null || surfaceRegistry == null)
            {
                FailLoading("Новый terrain pipeline не готов. Выполни Garrovan Game → Surfaces → Rebuild Generated Presentations и проверь наличие Assets/Resources/Garrovan/Geo/SurfacePresentationRegistry.asset.");
                return;
            }

            // An earlier load still verifying its surface is stopped, so it cannot open the gate on
            // the old terrain or complete this load.
            if (finishRoutine != null)
            {
                StopCoroutine(finishRoutine);
            }
            // The gate is closed before the fetch, so the player cannot move over a terrain that
            // is being replaced.
            CloseSpawnGate("waiting for verified terrain surface");
            IsLoaded = false;
            IsLoading = true;
            LastError = string.Empty;
            LoadingStateChanged?.Invoke(true);

            ReportStatus("Подготовка загрузки мира...", 0.02f);
            // The URL and ID are normalised again because inspector edits bypass
            // ConfigureRuntime's trimming.
            packageLoader.Configure(
                (geoBaseUrl ?? string.Empty).Trim().TrimEnd('/'),
                (locationId ?? string.Empty).Trim(),
                Mathf.Max(1, requestTimeoutSeconds));

            // The player is given to the presenter as its streaming target before the build
            // configuration.
            terrainPresenter.ConfigureStreamingTarget(player);
            terrainPresenter.Configure(
                packageLoader,
                surfaceRegistry,
                terrainMaterial,
                NormalizeTerrainResolution(terrainResolution),
                Mathf.Clamp(alphamapResolution, 16, 2048));

            ReportDebug("Используется verified GeoPackage pipeline.");
            ReportDebug($"Surface registry: {surfaceRegistry.name}; entries={surfaceRegistry.Entries.Count}");
            if (terrainLayer != null)
            {
                ReportDebug("Старый TerrainLayer '" + terrainLayer.name +
                            "' проигнорирован. Поверхности управляются native terrain_class_u8 и generated registry.");
            }
            // Returns before the work is done; results arrive through OnPackageProgress,
            // OnPackageFailed, OnTerrainBuilt and OnTerrainFailed.
            packageLoader.Reload();
        }

        /// <summary>
        /// Finds each companion component on this object, or adds it if it is missing; references
        /// already held are kept. It can run again from Awake, ConfigureRuntime or ReloadLocation
        /// without attaching the handlers twice.
        /// </summary>
        private void ResolvePipeline()
        {
            if (packageLoader == null)
            {
                packageLoader = GetComponent<GeoPackageLoader>();
                if (packageLoader == null)
                {
                    packageLoader = gameObject.AddComponent<GeoPackageLoader>();
                }
            }

            if (terrainPresenter == null)
            {
                terrainPresenter = GetComponent<GeoTerrainPresenter>();
                if (terrainPresenter == null)
                {
                    terrainPresenter = gameObject.AddComponent<GeoTerrainPresenter>();
                }
            }

            if (environmentRuntime == null)
            {
                environmentRuntime = GetComponent<ZoneEnvironmentRuntime>();
                if (environmentRuntime == null)
                {
                    environmentRuntime = gameObject.AddComponent<ZoneEnvironmentRuntime>();
                }
            }

            surfaceRegistry = SurfacePresentationRegistryProvider.Resolve(surfaceRegistry, this);

            Subscribe();
        }

        private void Subscribe()
        {
            // Without both components there is nothing to attach to. The flag stays false, so a
            // later call can still subscribe.
            if (subscribed || packageLoader == null || terrainPresenter == null)
            {
                return;
            }

            packageLoader.Progress += OnPackageProgress;
            packageLoader.Failed += OnPackageFailed;
            terrainPresenter.Built += OnTerrainBuilt;
            terrainPresenter.Failed += OnTerrainFailed;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            // Nothing was attached, so there is nothing to detach.
            if (!subscribed)
            {
                return;
            }

            if (packageLoader != null)
            {
                packageLoader.Progress -= OnPackageProgress;
                packageLoader.Failed -= OnPackageFailed;
            }

            if (terrainPresenter != null)
            {
                terrainPresenter.Built -= OnTerrainBuilt;
                terrainPresenter.Failed -= OnTerrainFailed;
            }

            subscribed = false;
        }

        private void OnPackageProgress(float progress, string message)
        {
            // The package stage fills 5%–78% of the bar. For example, progress 0.5 gives 0.05 +
            // 0.73 × 0.5 = 0.415; values outside 0–1 are clamped first.
            float mapped = Mathf.Lerp(0.05f, 0.78f, Mathf.Clamp01(progress));
            ReportStatus(string.IsNullOrWhiteSpace(message) ? "Загрузка геодаты..." : message, mapped);
        }

        private void OnPackageFailed(string message)
        {
            FailLoading("Ошибка GeoPackage: " + message);
        }

        private void OnTerrainFailed(string message)
        {
            FailLoading("Ошибка построения Terrain: " + message);
        }

        private void OnTerrainBuilt(Terrain terrain, GeoPackage package)
        {
            // An empty result is treated as a build failure, so the probe coroutine never runs
            // without a terrain and a manifest.
            if (terrain == null || package?.Manifest == null)
            {
                FailLoading("GeoTerrainPresenter вернул пустой Terrain или manifest.");
                return;
            }

            // The handle is kept so that ReloadLocation can stop this run if another load begins.
            finishRoutine = StartCoroutine(FinishWorldBuild(terrain, package));
        }

        private IEnumerator FinishWorldBuild(Terrain terrain, GeoPackage package)
        {
            ReportStatus("Terrain и поверхности созданы", 0.88f);

            // A hub state with no water bodies counts as not received, and the manifest water
            // level is used instead.
            var environment = ZoneEnvironmentHub.Current;
            if (environment == null || environment.WaterBodies.Count == 0)
            {
                // Серверное состояние ещё не получено: используем уровень воды из manifest.
                environment = ZoneEnvironmentState.FromLegacyManifest(package.Manifest.water_level);
                ReportDebug("ZoneEnvironment ещё не получен; используется manifest.water_level.");
            }
            else
            {
                ReportDebug($"Получен серверный ZoneEnvironment revision={environment.Revision}; " +
                            $"waterBodies={environment.WaterBodies.Count}.");
            }
            // The environment is applied before the player is placed, so it is already set when
            // the gate opens.
            environmentRuntime.SetState(environment);

            WorldWaterSystem water = terrainPresenter != null ? terrainPresenter.WaterSystem : null;
            ReportDebug(water != null && water.IsReady
                ? $"Water renderer ready: nativeMap={NativeInstalledMap.IsMounted}, level={water.SeaLevel:0.###} м."
                : "Water renderer disabled or no liquid surface is available.");

            // Runs the nested probe to its end. It can return after FailLoading, or with the gate
            // still held for a corrected pose; only the first case clears IsLoading.
            yield return PreparePlayerOnVerifiedSurface(terrain, package.Manifest);
            // FailLoading has already reported the error, so completion must not be announced as
            // well.
            if (!IsLoading)
            {
                yield break;
            }

            // Компонент добавляется только после проверки поверхности.
            var safety = GetComponent<TerrainPlayerSafety>();
            if (safety == null)
            {
                safety = gameObject.AddComponent<TerrainPlayerSafety>();
            }
            // Reuses an existing TerrainPlayerSafety if there is one, and points it at this
            // terrain, player and streamer.
            safety.Configure(player, terrain, playerSpawnOffset, terrainPresenter.TerrainStreamer);

            // Checked again because Configure runs other code that could end the load through a
            // failure event.
            if (!IsLoading)
            {
                yield break;
            }

            // Reached both when the gate opened and when it is still held for a corrected pose; in
            // the second case input stays blocked by the gate.
            LoadingStateChanged?.Invoke(false);
            IsLoading = false;
            IsLoaded = true;
            LastError = string.Empty;
            ReportStatus("Мир загружен", 1f);
            ReportDebug("Локация загружена: " + package.Manifest.display_name + "; " +
                        $"TerrainLayers={terrain.terrainData.terrainLayers.Length}; " +
                        $"Water={terrainPresenter != null && terrainPresenter.WaterSystem != null && terrainPresenter.WaterSystem.IsReady}");
            LoadingCompleted?.Invoke();
        }

        /// <summary>
        /// Chooses the spawn X/Z, checks it against the terrain and the native map, and then
        /// raycasts the collider once per fixed step until enough hits agree with the canonical
        /// height. It ends either by releasing the gate, by holding it for a corrected pose, or
        /// through FailLoading.
        /// </summary>
        private IEnumerator PreparePlayerOnVerifiedSurface(Terrain terrain, GeoManifest manifest)
        {
            if (player == null)
            {
                FailLoading("Player не назначен в GeoTerrainLoader.");
                yield break;
            }

            Vector3 terrainPosition = terrain.transform.position;
            Vector3 terrainSize = terrain.terrainData.size;
            // The player is left where it is only when the native map is mounted and the manifest
            // has no spawn. Without the native map the player's X/Z is still used, but the player
            // is moved to the sampled ground.
            bool preserveAuthoritativePose = NativeInstalledMap.IsMounted && manifest.default_spawn == null;
            float serverX;
            float serverNorth;

            if (manifest.default_spawn != null)
            {
                serverX = manifest.default_spawn.x;
                // The manifest spawn's y is read as the world Z (north) coordinate.
                serverNorth = manifest.default_spawn.y;
            }
            else
            {
                // Without a manifest spawn the current player X/Z is kept as the
                // authoritative position instead of being overwritten.
                serverX = player.position.x;
                serverNorth = player.position.z;
                ReportDebug("Canonical map: preserving authoritative X/Z " +
                            $"({serverX:0.###}, {serverNorth:0.###}).");
            }

            // Bounds are inclusive. On a terrain at x 0 with width 1000, X = 1000 is accepted and
            // X = 1000.01 is rejected.
            bool insideChunk = serverX >= terrainPosition.x &&
                               serverX <= terrainPosition.x + terrainSize.x &&
                               serverNorth >= terrainPosition.z &&
                               serverNorth <= terrainPosition.z + terrainSize.z;
            if (!insideChunk)
            {
                FailLoading(
                    $"Spawn/probe point ({serverX:0.###}, {serverNorth:0.###}) is outside the current " +
                    $"Terrain chunk [{terrainPosition.x:0.###}..{terrainPosition.x + terrainSize.x:0.###}] x " +
                    $"[{terrainPosition.z:0.###}..{terrainPosition.z + terrainSize.z:0.###}].");
                yield break;
            }

            // Both the probes and the later safety component depend on this collider.
            TerrainCollider collider = terrain.GetComponent<TerrainCollider>();
            if (collider == null)
            {
                FailLoading("Созданный Terrain не содержит TerrainCollider.");
                yield break;
            }

            // The terrain and its collider are forced on, and pending changes are pushed to
            // physics, so the first probe sees the new heights.
            terrain.gameObject.SetActive(true);
            terrain.enabled = true;
            collider.enabled = true;
            terrain.Flush();
            Physics.SyncTransforms();

            // If the native bridge is mounted, the Unity terrain height at the spawn point must
            // match the canonical map sample. The collider distance check below remains
            // an independent safety gate.
            float colliderSpawnY = terrain.SampleHeight(new Vector3(
                serverX,
                terrainPosition.y,
                serverNorth)) + terrainPosition.y;
            // Without the native map the canonical height is just the Unity sample, so the later
            // checks only compare the collider with the terrain data.
            float canonicalSpawnY = colliderSpawnY;
            if (NativeInstalledMap.IsMounted)
            {
                // Only the height is used; the byte and uint outputs are discarded.
                if (!NativeInstalledMap.TrySampleWorld(
                        serverX,
                        serverNorth,
                        out canonicalSpawnY,
                        out byte _,
                        out uint _))
                {
                    KeepSpawnGateClosed("canonical spawn sample unavailable");
                    FailLoading(
                        "Spawn Gate не может выпустить игрока: canonical map не содержит точку " +
                        $"({serverX:0.###}, {serverNorth:0.###}). Сервер должен выполнить recovery relocation.");
                    yield break;
                }

                // For example, Unity at 12.40 and canonical at 12.20 give a delta of 0.20, which
                // exceeds the default 0.15, so the terrain is rejected before any probe.
                float initialDelta = Mathf.Abs(colliderSpawnY - canonicalSpawnY);
                if (initialDelta > Mathf.Max(0.01f, canonicalSurfaceTolerance))
                {
                    KeepSpawnGateClosed("terrain/native height mismatch");
                    FailLoading(
                        $"Spawn Gate отклонил Terrain: UnityY={colliderSpawnY:0.###}, " +
                        $"canonicalY={canonicalSpawnY:0.###}, delta={initialDelta:0.###} m.");
                    yield break;
                }
            }

            bool preserveControllerWhileChunkLoads = preserveAuthoritativePose;
            // A preserved controller keeps its exact pose. Otherwise the player is put at the
            // sampled ground plus the spawn offset as a first guess.
            Vector3 provisionalPosition = preserveControllerWhileChunkLoads
                ? player.position
                : new Vector3(serverX, colliderSpawnY + playerSpawnOffset, serverNorth);
            bool authoritativePosePending = false;

            if (preserveControllerWhileChunkLoads)
            {
                // If the player's height differs from the canonical ground by an implausible
                // amount, keep input/physics closed and wait for a corrected authoritative pose.
                float authoritativeGroundY = canonicalSpawnY;
                // The player is expected to stand one spawn offset above the canonical ground.
                float expectedPlayerY = authoritativeGroundY + playerSpawnOffset;
                // For example, ground 10 with offset 2 expects Y 12; a player at 15 is off by 3,
                // over the default 2.5, so the pose is marked pending.
                float authoritativePoseError = Mathf.Abs(player.position.y - expectedPlayerY);
                // A pending pose does not stop the checks; it only decides, at the end, whether
                // the gate is released or held.
                if (authoritativePoseError > Mathf.Max(0.25f, authoritativeGroundTolerance))
                {
                    authoritativePosePending = true;
                    KeepSpawnGateClosed("waiting for corrected authoritative activation pose");
                    ReportDebug("Spawn Gate: authoritative pose is stale, but terrain verification will continue. " +
                                $"playerY={player.position.y:0.###}; groundY={colliderSpawnY:0.###}; " +
                                $"expectedStandingY={expectedPlayerY:0.###}; delta={authoritativePoseError:0.###}m.");
                }
            }

            // A preserved pose is never written, so the player cannot be teleported away from
            // where the authoritative position put it.
            if (!preserveControllerWhileChunkLoads)
            {
                player.SetPositionAndRotation(provisionalPosition, Quaternion.identity);
                Physics.SyncTransforms();
            }

            ReportStatus("Ожидание физической поверхности...", 0.97f);
            // Called again after any earlier hold, so the gate shows why it is closed at this
            // step.
            KeepSpawnGateClosed("waiting for TerrainCollider verification");
            ReportDebug("Spawn Gate закрыт: controller/gravity/input/presentation удерживаются до подтверждения TerrainCollider.");

            // Let one FixedUpdate observe the closed gate before the first probe. While the time
            // scale is zero no fixed step runs, so each wait here is a frame instead.
            yield return Time.timeScale > 0f ? new WaitForFixedUpdate() : null;
            // Pushes the results of that fixed step to physics before the first raycast.
            Physics.SyncTransforms();

            // The configured timeout is floored at one second.
            float deadline = Time.realtimeSinceStartup + Mathf.Max(1f, surfaceReadyTimeoutSeconds);
            int confirmations = 0;
            RaycastHit lastHit = new RaycastHit();

            while (Time.realtimeSinceStartup < deadline)
            {
                // The ray starts above both the provisional position and the terrain top. With a
                // player at 100, probe height 10 and a terrain at y 0 that is 600 high, it starts
                // at 601.
                float rayY = Mathf.Max(provisionalPosition.y + Mathf.Max(1f, surfaceProbeHeight),
                                       terrainPosition.y + terrainSize.y + 1f);
                Ray ray = new Ray(new Vector3(serverX, rayY, serverNorth), Vector3.down);
                // The length always reaches five metres below the terrain base; in that example it
                // is max(50, 606) = 606.
                float distance = Mathf.Max(surfaceProbeDistance, rayY - terrainPosition.y + 5f);

                // Only this collider is raycast, so other scene geometry cannot count as the
                // ground.
                if (collider.enabled &&
                    collider.gameObject.activeInHierarchy &&
                    collider.Raycast(ray, out RaycastHit hit, distance))
                {
                    lastHit = hit;
                    confirmations++;
                    // With the default of 2, two hits in a row are needed before the spawn is
                    // taken from the latest hit.
                    if (confirmations >= Mathf.Max(1, requiredSurfaceConfirmations))
                    {
                        // The standing position is one spawn offset above the confirmed hit point.
                        Vector3 finalPosition = hit.point + Vector3.up * playerSpawnOffset;
                        // The player is moved before the height check. On a mismatch it therefore
                        // stays at this point while the count starts again.
                        if (!preserveControllerWhileChunkLoads)
                        {
                            player.SetPositionAndRotation(finalPosition, Quaternion.identity);
                            Physics.SyncTransforms();
                        }

                        float expectedPointY = canonicalSpawnY;
                        float pointDelta = Mathf.Abs(hit.point.y - expectedPointY);
                        // The last hit must still match the canonical height. Otherwise the count
                        // restarts and probing goes on until the deadline.
                        if (pointDelta > Mathf.Max(0.05f, authoritativeGroundTolerance))
                        {
                            confirmations = 0;
                            ReportDebug(
                                $"Spawn Gate: collider/native mismatch {pointDelta:0.###} m; " +
                                $"hitY={hit.point.y:0.###}; canonicalY={expectedPointY:0.###}.");
                            yield return Time.timeScale > 0f ? new WaitForFixedUpdate() : null;
                            continue;
                        }

                        // The gate receives the standing point and a tolerance no lower than 0.25
                        // m.
                        PlayerSpawnGate gate = ResolveSpawnGate();
                        gate?.ConfirmVerifiedSurface(finalPosition, Mathf.Max(0.25f, authoritativeGroundTolerance));
                        ReportDebug($"Физическая поверхность подтверждена: point={hit.point}; " +
                                    $"confirmations={confirmations}; authoritativePose={preserveAuthoritativePose}; " +
                                    $"player={player.position}; colliderDelta={pointDelta:0.###}m");

                        // The surface is ready but the player's pose is not, so the gate is held
                        // and the load still ends as complete in FinishWorldBuild.
                        if (authoritativePosePending)
                        {
                            gate?.StagePresentationAtVerifiedSurface();
                            KeepSpawnGateClosed("surface ready; waiting for corrected authoritative pose");
                            ReportDebug("Spawn Gate: Terrain/Collider готовы. " +
                                        "Игрок временно припаркован на verified surface, но input/physics " +
                                        "остаются закрыты до server-authoritative reconciliation.");
                            yield break;
                        }

                        // The only path that releases the gate: enough consecutive hits, and the
                        // final hit within tolerance.
                        OpenSpawnGate();
                        yield break;
                    }
                    // An earlier hit that disagrees with the canonical height is not counted either.
                    if (Mathf.Abs(hit.point.y - canonicalSpawnY) > Mathf.Max(0.05f, authoritativeGroundTolerance))
                    {
                        // A hit at the wrong height cannot help build the count toward the
                        // required confirmations.
                        confirmations = 0;
                    }
                }
                else
                {
                    // A miss, or a disabled or inactive collider, resets the count, so only
                    // consecutive hits are counted.
                    confirmations = 0;
                }

                // While the time scale is zero, each wait is one frame instead of a fixed step.
                yield return Time.timeScale > 0f ? new WaitForFixedUpdate() : null;
                Physics.SyncTransforms();
            }

            // The last hit point is added to the error only if at least one hit happened.
            string hitDetails = lastHit.collider != null ? $" Последнее попадание: {lastHit.point}." : string.Empty;
            KeepSpawnGateClosed("TerrainCollider verification timed out");
            FailLoading(
                $"TerrainCollider не подтвердил поверхность под точкой появления за " +
                $"{surfaceReadyTimeoutSeconds:0.#} сек.{hitDetails}");
        }

        /// <summary>
        /// The same message goes to the status listeners and to the debug log with a whole percent;
        /// for example 0.415 is shown as 42%.
        /// </summary>
        private void ReportStatus(string message, float progress)
        {
            float normalized = Mathf.Clamp01(progress);
            StatusChanged?.Invoke(message);
            ProgressChanged?.Invoke(normalized);
            ReportDebug($"{message} ({Mathf.RoundToInt(normalized * 100f)}%)");
        }

        /// <summary>
        /// Every line is stamped with local wall-clock time and goes both to the Unity console and
        /// to DebugMessageAdded listeners.
        /// </summary>
        private void ReportDebug(string message)
        {
            string line = $"[{DateTime.Now:HH:mm:ss}] {message}";
            Debug.Log(line, this);
            DebugMessageAdded?.Invoke(line);
        }

        /// <summary>
        /// The gate component is cached after the first lookup for the current player. If it is
        /// absent, it is added to the player. With no player, every gate call does nothing.
        /// </summary>
        private PlayerSpawnGate ResolveSpawnGate()
        {
            if (player == null)
            {
                return null;
            }

            // A cached gate is looked up again when it belongs to another transform, for example
            // after ConfigureRuntime changed the player, or when Unity reports it destroyed.
            if (spawnGate == null || spawnGate.transform != player)
            {
                spawnGate = player.GetComponent<PlayerSpawnGate>();
                if (spawnGate == null) spawnGate = player.gameObject.AddComponent<PlayerSpawnGate>();
            }
            return spawnGate;
        }

        /// <summary>
        /// Each of the three gate helpers only resolves the player's gate and forwards the call
        /// with its reason.
        /// </summary>
        private void CloseSpawnGate(string reason)
        {
            PlayerSpawnGate gate = ResolveSpawnGate();
            gate?.Close(reason);
        }

        private void KeepSpawnGateClosed(string reason)
        {
            PlayerSpawnGate gate = ResolveSpawnGate();
            gate?.KeepClosed(reason);
        }

        private void OpenSpawnGate()
        {
            PlayerSpawnGate gate = ResolveSpawnGate();
            gate?.Release();
        }

        /// <summary>
        /// Every failure path comes through here. The gate stays closed, both flags are cleared,
        /// and listeners are told the status, the detailed line and the raw message.
        /// </summary>
        private void FailLoading(string message)
        {
            KeepSpawnGateClosed("world loading failed");
            IsLoaded = false;
            IsLoading = false;
            // A null message is stored as an empty string.
            LastError = message ?? string.Empty;
            LoadingStateChanged?.Invoke(false);

            string line = $"[{DateTime.Now:HH:mm:ss}] ОШИБКА: {message}";
            Debug.LogError(line, this);
            StatusChanged?.Invoke("Ошибка загрузки мира");
            DebugMessageAdded?.Invoke(line);
            LoadingFailed?.Invoke(message);
        }

        /// <summary>
        /// Turns any request into 2^n+1 within 33–4097. For example, 600 → 599 → nearest power of
        /// two 512 → 513; 10 → 33 → 32 → 33; and 5000 → 4097.
        /// </summary>
        private static int NormalizeTerrainResolution(int requestedResolution)
        {
            int clamped = Mathf.Clamp(requestedResolution, 33, 4097);
            int power = Mathf.ClosestPowerOfTwo(clamped - 1);
            return Mathf.Clamp(power + 1, 33, 4097);
        }
    }
}
