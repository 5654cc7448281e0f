/*
 * Loads the terrain package for one location as a Unity coroutine, preferring a natively installed
 * map and otherwise downloading a legacy manifest plus three data files over HTTP. Reload stops
 * any running load and starts Load, which briefly waits for a startup content check and then
 * either builds a compatibility package from native map metadata or hands off to LoadLegacy.
 * LoadLegacy fetches and validates the manifest, then takes each file from a disk cache or
 * downloads it with retries and integrity checks. Outcomes surface through the Progress, Loaded
 * and Failed events, and routine is cleared whenever a load ends. Awake creates the cache, so it
 * must run before a legacy load or ClearCache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Alteren.Protocol;
using Garrovan.Game.Content;
using UnityEngine;
using UnityEngine.Networking;

namespace Garrovan.Game.Geo
{
    public sealed class GeoPackageLoader : MonoBehaviour
    {
        [SerializeField] string geoBaseUrl = "https://maps.example/geo";
        [SerializeField] string locationId = "first_haven";
        /// <summary>
        /// Per-request timeout in seconds; Configure and Download both clamp it to at least 1.
        /// </summary>
        [SerializeField, Min(1)] int timeoutSeconds = 30;
        /// <summary>
        /// Handle of the running load, which Reload uses to stop it; reset to null when a load
        /// succeeds or fails.
        /// </summary>
        Coroutine routine;
        /// <summary>
        /// Created in Awake and used only by the legacy path and ClearCache.
        /// </summary>
        GeoCacheStore cache;
        /// <summary>
        /// Cleared when each load starts and set just before Loaded fires.
        /// </summary>
        public GeoPackage Current { get; private set; }
        /// <summary>
        /// Reports a completion fraction from 0 to 1 together with a status message.
        /// </summary>
        public event Action<float, string> Progress;
        public event Action<GeoPackage> Loaded;
        public event Action<string> Failed;

        /// <summary>
        /// Only stores settings and starts nothing; they apply on the next Reload. A timeout of 0
        /// becomes 1.
        /// </summary>
        public void Configure(string baseUrl, string location, int timeout = 30)
        {
            geoBaseUrl = baseUrl; locationId = location; timeoutSeconds = Mathf.Max(1, timeout);
        }

        public void LoadPackage() => Reload();

        void Awake()
        {
            cache = new GeoCacheStore(Path.Combine(Application.persistentDataPath, "GarrovanGame", "GeoCache"));
        }

        public void Reload()
        {
            // Stopping the previous coroutine keeps two loads from writing Current and raising
            // events concurrently.
            if (routine != null) StopCoroutine(routine);
            routine = StartCoroutine(Load());
        }

        /// <summary>
        /// Starts clearing with a default cancellation token and returns without waiting for it to
        /// finish.
        /// </summary>
        public void ClearCache() => cache.ClearAsync(default);

        IEnumerator Load()
        {
            Current = null;
            Progress?.Invoke(0.01f, "Checking map updates");
            // Waits up to 300 frames while the startup content check runs, then continues even if
            // it is still in progress.
            for (int contentWarmupFrame = 0; contentWarmupFrame < 300 && Garrovan.Game.ContentUpdates.ContentUpdateRuntimeState.StartupCheckInProgress; contentWarmupFrame++)
                yield return null;

            // Trailing slashes are trimmed so each later path join inserts exactly one '/'.
            string baseUrl = (geoBaseUrl ?? string.Empty).TrimEnd('/');
            string id = (locationId ?? string.Empty).Trim();
            // A blank id fails before any mount attempt or network request.
            if (string.IsNullOrWhiteSpace(id)) { Fail("Geo location is missing."); yield break; }

            // On a failed mount, nativeError is carried into the warning and, if there is no
            // legacy endpoint, into the failure message.
            if (NativeInstalledMap.TryMount(id, out string nativeError))
            {
                try
                {
                    Current = CreateNativeCompatibilityPackage(id);
                    NativeMapPackageMetadata native = NativeInstalledMap.Metadata;
                    Progress?.Invoke(1f, $"Native world map ready: revision {native.WorldRevision}, edge {native.WorldEdgeMillimeters / 1000f:0} m");
                    Loaded?.Invoke(Current);
                    // This success path does not go through Fail or a finally, so routine is
                    // cleared here.
                    routine = null;
                    yield break;
                }
                catch (Exception exception)
                {
                    // An exception while building the native package ends the load; it does not
                    // fall back to the legacy download.
                    Fail("Native map compatibility bootstrap failed: " + exception.Message);
                    yield break;
                }
            }

            Debug.LogWarning("Canonical installed map is unavailable; falling back to legacy /geo package: " + nativeError, this);
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                Fail("Canonical map is not installed and legacy geo endpoint is missing. Native error: " + nativeError);
                yield break;
            }

            yield return LoadLegacy(baseUrl, id);
        }

        /// <summary>
        /// Converts native millimetre metadata to metres; for example, an edge of 2048000 mm gives
        /// a 2048 m by 2048 m square starting at the origin.
        /// </summary>
        GeoPackage CreateNativeCompatibilityPackage(string id)
        {
            var nativeMetadata = NativeInstalledMap.Metadata;
            float edgeMeters = nativeMetadata.WorldEdgeMillimeters / 1000f;
            float minY = nativeMetadata.WorldMinYMillimeters / 1000f;
            float maxY = nativeMetadata.WorldMaxYMillimeters / 1000f;

            // cell_size_meters falls back to 0 when the partition edge is not positive, and
            // water_level is set to the world's lowest Y.
            var manifest = new GeoManifest
            {
                schema_version = "alteren-native-map/compat-v1",
                location_id = id,
                zone_id = id,
                display_name = id,
                version = "native-r" + nativeMetadata.WorldRevision,
                coordinate_system = new CoordinateSystem
                {
                    id = "alteren-world-mm",
                    space = "world",
                    units = "meters",
                    horizontal_x = "x",
                    horizontal_y = "z",
                    vertical = "y",
                    position_mode = "absolute",
                    position_anchor = "world-origin"
                },
                origin = new[] { 0f, 0f },
                size_meters = new[] { edgeMeters, edgeMeters },
                height_resolution = new[] { 0, 0 },
                cell_size_meters = nativeMetadata.PartitionEdgeMillimeters > 0
                    ? nativeMetadata.PartitionEdgeMillimeters / 1000f
                    : 0f,
                height_range = new[] { minY, maxY },
                default_spawn = null,
                water_level = minY,
                server_checksum = NativeInstalledMap.WorldChecksum,
                generated_at = string.Empty,
                files = new FileSet()
            };

            // The native package carries empty heightmap and terrain arrays, so its data comes
            // from the mounted map rather than from these blobs.
            return new GeoPackage(
                manifest,
                Array.Empty<byte>(),
                BuildNativeSurfaceCatalog(),
                Array.Empty<byte>());
        }

        SurfaceCatalog BuildNativeSurfaceCatalog()
        {
            var catalog = Resources.Load<ServerContentCatalog>("Garrovan/Content/ServerContentCatalog");
            if (catalog != null)
            {
                var loaded = new List<SurfaceDefinition>();
                foreach (ServerContentEntry entry in catalog.Entries)
                {
                    // Keeps only enabled, non-deprecated "surface" entries with a non-blank key
                    // and an id from 0 to 255.
                    if (entry == null || !entry.Enabled || entry.Deprecated || !string.Equals(entry.ContentType,"surface",StringComparison.OrdinalIgnoreCase) || entry.Id < 0 || entry.Id > 255 || string.IsNullOrWhiteSpace(entry.ContentKey))
                        continue;
                    loaded.Add(new SurfaceDefinition
                    {
                        id = entry.Id,
                        key = entry.ContentKey,
                        texture_key = entry.ContentKey,
                        walkable = true,
                        movement_multiplier = 1f,
                        navigation_cost = 1f,
                        friction = 1f,
                        stamina_multiplier = 1f,
                        noise_multiplier = 1f,
                        tags = Array.Empty<string>()
                    });
                }
                // The loaded catalog is used only if it defines id 0, the same id passed as the
                // second SurfaceCatalog argument.
                bool hasUnknownSurface = loaded.Exists(surface => surface.id == 0);
                if (loaded.Count > 0 && hasUnknownSurface)
                {
                    Debug.Log($"[TERRAIN][SURFACES] Native semantic catalog resolved {loaded.Count} surface IDs "
                              + $"from ServerContentCatalog v{catalog.Version}.", this);
                    return new SurfaceCatalog(loaded, 0);
                }
            }

            Debug.LogWarning("[TERRAIN][SURFACES] ServerContentCatalog has no usable surface entries; falling back to the presentation fallback layer for native terrain classes.", this);
            // Reached when the resource is absent, no entry passes the filter, or none has id 0.
            return BuildFallbackNativeSurfaceCatalog();
        }

        static SurfaceCatalog BuildFallbackNativeSurfaceCatalog()
        {
            var surfaces = new List<SurfaceDefinition>(256);
            // Covers every byte value from 0 to 255, and every entry shares one fallback texture
            // key.
            for (int id = 0; id <= 255; id++)
            {
                surfaces.Add(new SurfaceDefinition
                {
                    id = id,
                    key = "native_surface_" + id,
                    texture_key = "__native_fallback__",
                    walkable = true,
                    movement_multiplier = 1f,
                    navigation_cost = 1f,
                    friction = 1f,
                    stamina_multiplier = 1f,
                    noise_multiplier = 1f,
                    tags = Array.Empty<string>()
                });
            }

            return new SurfaceCatalog(surfaces, 0);
        }

        IEnumerator LoadLegacy(string root, string id)
        {
            byte[] manifestBytes = null;
            // The manifest uses progress 0.02–0.12 and passes no descriptor, so it gets no length
            // or hash check.
            yield return Download(root + "/locations/" + id + "/manifest.json", null, b => manifestBytes = b, 0.02f, 0.12f);
            // Download has already called Fail when it leaves no bytes.
            if (manifestBytes == null) yield break;

            GeoManifest manifest;
            IReadOnlyList<string> validationErrors;
            try
            {
                manifest = JsonUtility.FromJson<GeoManifest>(Encoding.UTF8.GetString(manifestBytes));
            }
            catch (Exception e)
            {
                Fail("Manifest JSON error: " + e.Message);
                yield break;
            }

            // Validation is run against the requested id as well as the parsed manifest.
            validationErrors = GeoManifestValidator.Validate(manifest, id);
            if (validationErrors.Count > 0)
            {
                Fail(string.Join("; ", validationErrors));
                yield break;
            }

            // Array order fixes each file's progress band: heightmap 0.15–0.31, surface catalog
            // 0.33–0.49, terrain 0.51–0.67.
            FileDescriptor[] files =
            {
                manifest.files.heightmap,
                manifest.files.surface_catalog,
                manifest.files.terrain
            };
            // Keyed by descriptor path, so two descriptors with the same path leave only the later
            // data.
            var blobs = new Dictionary<string, byte[]>(StringComparer.Ordinal);

            for (int i = 0; i < files.Length; i++)
            {
                FileDescriptor file = files[i];
                byte[] data = null;

                // The task is polled once per frame; a faulted read counts as a cache miss and
                // triggers a download.
                Task<byte[]> read = cache.TryReadVerifiedAsync(id, manifest.version, file, default);
                while (!read.IsCompleted) yield return null;
                if (!read.IsFaulted) data = read.Result;

                if (data == null)
                {
                    // For i = 2 this gives from = 0.51 and to = 0.67.
                    float from = 0.15f + i * 0.18f;
                    float to = from + 0.16f;
                    yield return Download(root + "/locations/" + id + "/" + file.path, file, x => data = x, from, to);
                    // A failed download has already reported through Fail.
                    if (data == null) yield break;

                    // Only freshly downloaded data is written back, and a failed write aborts the
                    // load.
                    Task write = cache.WriteVerifiedAsync(id, manifest.version, file, data, default);
                    while (!write.IsCompleted) yield return null;
                    if (write.IsFaulted) { Fail(write.Exception?.GetBaseException().Message ?? "Cache write failed."); yield break; }
                }

                blobs[file.path] = data;
            }

            try
            {
                // Parsing and assembly sit inside the try so that any exception is routed to Fail.
                SurfaceCatalog surfaces = SurfaceCatalogJson.Parse(
                    Encoding.UTF8.GetString(blobs[manifest.files.surface_catalog.path]));
                Current = new GeoPackage(
                    manifest,
                    blobs[manifest.files.heightmap.path],
                    surfaces,
                    blobs[manifest.files.terrain.path]);
                Progress?.Invoke(1f, "Legacy geo package ready");
                Loaded?.Invoke(Current);
            }
            catch (Exception e)
            {
                Fail(e.Message);
            }
            finally
            {
                // Clears routine for both success and parse failure on the legacy path.
                routine = null;
            }
        }

        IEnumerator Download(string url, FileDescriptor descriptor, Action<byte[]> done, float from, float to)
        {
            // Up to four attempts, each with a new request that is disposed at the end of its
            // iteration.
            for (int attempt = 1; attempt <= 4; attempt++)
            {
                using (UnityWebRequest request = UnityWebRequest.Get(url))
                {
                    request.timeout = Mathf.Max(1, timeoutSeconds);
                    UnityWebRequestAsyncOperation operation = request.SendWebRequest();

                    while (!operation.isDone)
                    {
                        // Maps request progress into the caller's band; with from 0.15, to 0.31
                        // and progress 0.5 it reports 0.23. Negative values are clamped to 0
                        // first.
                        Progress?.Invoke(
                            Mathf.Lerp(from, to, Mathf.Max(0f, request.downloadProgress)),
                            "Downloading " + url + (attempt > 1 ? $" (retry {attempt}/4)" : string.Empty));
                        yield return null;
                    }

                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        byte[] bytes = request.downloadHandler.data;
                        // The check runs only when a descriptor is given; a mismatch fails at once
                        // with no retry.
                        if (descriptor != null &&
                            (!GeoIntegrity.HasExpectedLength(bytes, descriptor.bytes) ||
                             !GeoIntegrity.MatchesSha256(bytes, descriptor.sha256)))
                        {
                            Fail("Integrity check failed: " + descriptor.path);
                            yield break;
                        }

                        done(bytes);
                        yield break;
                    }

                    // Connection errors, status 0, 408, 429 and any 5xx count as retryable; other
                    // statuses do not.
                    bool transient = request.result == UnityWebRequest.Result.ConnectionError ||
                                     request.responseCode == 0 ||
                                     request.responseCode == 408 ||
                                     request.responseCode == 429 ||
                                     request.responseCode >= 500;

                    // Non-retryable errors and failure on the fourth attempt both end the download
                    // without calling done.
                    if (!transient || attempt == 4)
                    {
                        Fail($"HTTP {request.responseCode}: {request.error} ({url})");
                        yield break;
                    }

                    // Backoff is 0.5 s, 1 s and 2 s after attempts one to three; the 4 s cap is
                    // never reached with four attempts.
                    float delay = Mathf.Min(4f, 0.5f * Mathf.Pow(2f, attempt - 1));
                    Progress?.Invoke(from, $"Geodata connection interrupted; retrying in {delay:0.0}s");
                    // Realtime waiting keeps the backoff running even when Time.timeScale is 0.
                    yield return new WaitForSecondsRealtime(delay);
                }
            }
        }

        /// <summary>
        /// Clears routine before raising Failed so a handler can call Reload, then logs the message
        /// as an error.
        /// </summary>
        void Fail(string message)
        {
            routine = null;
            Failed?.Invoke(message);
            Debug.LogError(message, this);
        }
    }
}
