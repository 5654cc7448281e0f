/*
 * Collects a text snapshot of the terrain runtime for debugging: quality settings, content-update
 * version checks, terrain streamer counters, cameras, every scene terrain, height samples compared
 * against the native installed map, terrain layer textures and alphamap weights around the player.
 * A hidden recorder object created after the first scene load subscribes to Unity's log stream
 * and, when watch mode is on, samples a one-line streamer/camera signature once per second.
 * Filtered log lines and watch lines go into two bounded queues that are shared static state.
 * BuildSummary, BuildCameraSummary and BuildRecentLogs each return text on demand, and DumpToFile
 * writes all three with device details to a file under the persistent data path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Garrovan.Game.ContentUpdates;
using UnityEngine;
using UnityEngine.Rendering;

namespace Garrovan.Game.Geo
{
    public static partial class TerrainRuntimeDiagnostics
    {
        /// <summary>
        /// Cap on filtered log entries kept; an error with a stack trace uses two of these slots,
        /// one for the message and one for its first frame.
        /// </summary>
        const int MaxCapturedLogLines = 120;
        /// <summary>
        /// Cap on watch lines kept; older lines are dropped first once the queue is full.
        /// </summary>
        const int MaxWatchSnapshots = 120;

        /// <summary>
        /// Filtered Unity log lines in arrival order, filled by CaptureUnityLog from the log
        /// callback and read by BuildRecentLogs.
        /// </summary>
        static readonly Queue<string> CapturedLogs = new Queue<string>();
        /// <summary>
        /// Watch signatures and watch on/off markers in arrival order, filled by AddWatchSnapshot.
        /// </summary>
        static readonly Queue<string> WatchSnapshots = new Queue<string>();

        /// <summary>
        /// Single recorder component; stays null until Install runs, either at startup or through
        /// EnsureRecorder.
        /// </summary>
        static TerrainDiagnosticsRecorder recorder;

        /// <summary>
        /// False when no recorder exists yet, so reading this never creates one.
        /// </summary>
        public static bool WatchEnabled => recorder != null && recorder.WatchEnabled;

        /// <summary>
        /// Unity calls this once after the first scene has loaded; the null check also makes later
        /// calls from EnsureRecorder do nothing when a recorder already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (recorder != null)
                return;

            // The host object is marked DontDestroyOnLoad so the log subscription and watch
            // sampling survive scene changes.
            var host = new GameObject("TerrainRuntimeDiagnostics");
            UnityEngine.Object.DontDestroyOnLoad(host);
            recorder = host.AddComponent<TerrainDiagnosticsRecorder>();
        }

        /// <summary>
        /// Creates the recorder first if needed, so watch mode can be switched before the startup
        /// hook has run, then records a marker line so the watch log shows when sampling started or
        /// stopped.
        /// </summary>
        public static void SetWatch(bool enabled)
        {
            EnsureRecorder();
            recorder.SetWatch(enabled);
            AddWatchSnapshot($"watch={(enabled ? "on" : "off")} time={Time.realtimeSinceStartup:F1}");
        }

        /// <summary>
        /// Builds the main report in a fixed section order; Camera.main is looked up separately for
        /// the camera and terrain sections. Passing verbose raises the terrain listing from 8 to 48
        /// entries and adds per-terrain height probes.
        /// </summary>
        public static string BuildSummary(bool verbose)
        {
            var sb = new StringBuilder(4096);
            AppendQuality(sb);
            AppendContentVersionProbe(sb);
            AppendStreamer(sb);
            AppendCamera(sb, Camera.main);
            AppendTerrains(sb, Camera.main, verbose);
            AppendNativeSample(sb);
            AppendSurfaceProbe(sb);
            AppendWaterProbe(sb);
            return sb.ToString().TrimEnd();
        }

        public static string BuildCameraSummary()
        {
            var sb = new StringBuilder(2048);
            // FindObjectsOfTypeAll also returns objects that are not in a loaded scene; the scene
            // validity check keeps only scene cameras. Sorting by the boolean puts the main camera
            // first, then the rest by ordinal name.
            var cameras = Resources.FindObjectsOfTypeAll<Camera>()
                .Where(camera => camera != null && camera.gameObject.scene.IsValid())
                .OrderByDescending(camera => camera == Camera.main)
                .ThenBy(camera => camera.name, StringComparer.Ordinal)
                .ToArray();
            // The count is of all matching cameras, while only the first 16 get a detail line.
            sb.Append("cameras=").Append(cameras.Length).AppendLine();
            foreach (var camera in cameras.Take(16))
                AppendCamera(sb, camera);
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns a fixed message when both queues are empty; otherwise the watch section comes
        /// before the log section and an empty section is left out.
        /// </summary>
        public static string BuildRecentLogs()
        {
            if (CapturedLogs.Count == 0 && WatchSnapshots.Count == 0)
                return "terrain diagnostics log is empty";
            var sb = new StringBuilder(8192);
            if (WatchSnapshots.Count > 0)
            {
                sb.AppendLine("--- terrain watch ---");
                foreach (var line in WatchSnapshots)
                    sb.AppendLine(line);
            }
            if (CapturedLogs.Count > 0)
            {
                sb.AppendLine("--- filtered Unity logs ---");
                foreach (var line in CapturedLogs)
                    sb.AppendLine(line);
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// The file name has one-second resolution, so a second dump in the same UTC second writes
        /// to the same path and replaces the earlier file.
        /// </summary>
        public static string DumpToFile()
        {
            var directory = Path.Combine(Application.persistentDataPath, "diagnostics");
            Directory.CreateDirectory(directory);
            var name = "terrain-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".log";
            var path = Path.Combine(directory, name);

            // Sized for a verbose summary, where up to 48 terrains each add several probe lines.
            var sb = new StringBuilder(128 * 1024);
            sb.AppendLine("ALTEREN TERRAIN DIAGNOSTICS");
            sb.Append("utc=").AppendLine(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            sb.Append("unity=").AppendLine(Application.unityVersion);
            sb.Append("platform=").AppendLine(Application.platform.ToString());
            sb.Append("graphics_device=").Append(SystemInfo.graphicsDeviceName)
                .Append(" api=").Append(SystemInfo.graphicsDeviceType)
                .Append(" vendor=").AppendLine(SystemInfo.graphicsDeviceVendor);
            sb.Append("resolution=").Append(Screen.width).Append('x').Append(Screen.height)
                .Append(" fullscreen=").AppendLine(Screen.fullScreenMode.ToString());
            sb.AppendLine();
            sb.AppendLine(BuildSummary(verbose: true));
            sb.AppendLine();
            sb.AppendLine(BuildCameraSummary());
            sb.AppendLine();
            sb.AppendLine(BuildRecentLogs());
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Formats the compact state line used by watch mode. Missing streamer fields print as
        /// "missing" or zero and missing terrain or camera positions as the origin, so the line can
        /// always be built. The text must begin with the time and a space, because the recorder
        /// strips everything up to the first space to compare only the state part.
        /// </summary>
        internal static string BuildWatchSignature()
        {
            var streamer = UnityEngine.Object.FindAnyObjectByType<ClientTerrainStreamer>();
            var camera = Camera.main;
            var terrain = streamer?.CenterTerrain;
            var cameraPosition = camera != null ? camera.transform.position : Vector3.zero;
            var terrainPosition = terrain != null ? terrain.transform.position : Vector3.zero;
            return string.Format(
                CultureInfo.InvariantCulture,
                "t={0:F1} center={1} active={2} pending={3} jobs={4} terrain=({5:F1},{6:F1},{7:F1}) camera=({8:F1},{9:F1},{10:F1})",
                Time.realtimeSinceStartup,
                streamer != null ? streamer.CurrentCenterCoordinate.ToString() : "missing",
                streamer?.ActiveChunkCount ?? 0,
                streamer?.PendingChunkCount ?? 0,
                streamer?.RunningHeightJobCount ?? 0,
                terrainPosition.x, terrainPosition.y, terrainPosition.z,
                cameraPosition.x, cameraPosition.y, cameraPosition.z);
        }

        /// <summary>
        /// Bounded to MaxWatchSnapshots, so the oldest lines drop out first.
        /// </summary>
        internal static void AddWatchSnapshot(string line)
        {
            EnqueueBounded(WatchSnapshots, line, MaxWatchSnapshots);
        }

        /// <summary>
        /// Receives every Unity log message through the recorder's subscription. Errors, exceptions
        /// and asserts are always kept; any other message is kept only if its lowercase text
        /// contains one of the listed keywords. A null message is treated as empty, so it is kept
        /// only for those three types.
        /// </summary>
        internal static void CaptureUnityLog(string condition, string stackTrace, LogType type)
        {
            var lower = condition?.ToLowerInvariant() ?? string.Empty;
            var interesting = type == LogType.Error || type == LogType.Exception || type == LogType.Assert ||
                lower.Contains("terrain") || lower.Contains("geo") || lower.Contains("height") ||
                lower.Contains("shader") || lower.Contains("material") || lower.Contains("stream") ||
                lower.Contains("native_map") || lower.Contains("map package") ||
                lower.Contains("render") || lower.Contains("content update") || lower.Contains("pack-surfaces");
            if (!interesting)
                return;

            // Timestamp is UTC with milliseconds so entries can be matched against the device log.
            var line = $"[{DateTime.UtcNow:HH:mm:ss.fff}] {type}: {condition}";
            EnqueueBounded(CapturedLogs, line, MaxCapturedLogLines);
            // Only the first stack frame is stored, and only for errors and exceptions, to keep
            // each entry short inside the bounded queue; carriage returns are removed so Windows
            // line endings do not leave a stray character.
            if ((type == LogType.Error || type == LogType.Exception) && !string.IsNullOrWhiteSpace(stackTrace))
            {
                var firstFrame = stackTrace.Replace('\r', ' ').Split('\n').FirstOrDefault() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(firstFrame))
                    EnqueueBounded(CapturedLogs, "  " + firstFrame.Trim(), MaxCapturedLogLines);
            }
        }

        /// <summary>
        /// The name lookup is range-checked, so an out-of-range level index prints as "unknown"
        /// with the raw index in parentheses.
        /// </summary>
        static void AppendQuality(StringBuilder sb)
        {
            var quality = QualitySettings.GetQualityLevel();
            var names = QualitySettings.names;
            var name = quality >= 0 && quality < names.Length ? names[quality] : "unknown";
            sb.Append("quality=").Append(name).Append('(').Append(quality).Append(')')
                .Append(" vSync=").Append(QualitySettings.vSyncCount)
                .Append(" lodBias=").Append(QualitySettings.lodBias.ToString("F2", CultureInfo.InvariantCulture))
                .Append(" maxLOD=").Append(QualitySettings.maximumLODLevel)
                .Append(" shadowDistance=").Append(QualitySettings.shadowDistance.ToString("F0", CultureInfo.InvariantCulture))
                .AppendLine();
        }

        /// <summary>
        /// Prints one line of live streamer counters and one line of its configured settings; the
        /// lod triple is high/medium/low detail chunk counts and the resolution and pixel-error
        /// triples follow the same order.
        /// </summary>
        static void AppendStreamer(StringBuilder sb)
        {
            var streamer = UnityEngine.Object.FindAnyObjectByType<ClientTerrainStreamer>();
            if (streamer == null)
            {
                sb.AppendLine("streamer=missing");
                return;
            }

            var settings = streamer.StreamingSettings;
            sb.Append("streamer=configured:").Append(streamer.IsConfigured)
                .Append(" center=").Append(streamer.CurrentCenterCoordinate)
                .Append(" active=").Append(streamer.ActiveChunkCount)
                .Append(" pending=").Append(streamer.PendingChunkCount)
                .Append(" jobs=").Append(streamer.RunningHeightJobCount)
                .Append(" lod=").Append(streamer.HighDetailChunkCount).Append('/')
                .Append(streamer.MediumDetailChunkCount).Append('/')
                .Append(streamer.LowDetailChunkCount)
                .AppendLine();
            sb.Append("stream_settings chunk=").Append(settings.chunkSize.ToString("F0", CultureInfo.InvariantCulture))
                .Append(" visibleRadius=").Append(settings.visibleRadius)
                .Append(" unloadRadius=").Append(settings.unloadRadius)
                .Append(" detailRadius=").Append(settings.highDetailRadius).Append('/').Append(settings.mediumDetailRadius)
                .Append(" hm=").Append(settings.heightmapResolution).Append('/').Append(settings.mediumHeightmapResolution).Append('/').Append(settings.lowHeightmapResolution)
                .Append(" alpha=").Append(settings.alphamapResolution).Append('/').Append(settings.mediumAlphamapResolution).Append('/').Append(settings.lowAlphamapResolution)
                .Append(" pixelError=").Append(settings.highDetailPixelError.ToString("F1", CultureInfo.InvariantCulture)).Append('/')
                .Append(settings.mediumDetailPixelError.ToString("F1", CultureInfo.InvariantCulture)).Append('/')
                .Append(settings.lowDetailPixelError.ToString("F1", CultureInfo.InvariantCulture))
                .Append(" check=").Append(settings.movementCheckInterval.ToString("F2", CultureInfo.InvariantCulture)).Append('s')
                .AppendLine();
        }

        /// <summary>
        /// Shared by the summary and the camera listing; a null camera prints a single "missing"
        /// line instead of details. The culling mask is printed as eight hex digits, one bit per
        /// layer.
        /// </summary>
        static void AppendCamera(StringBuilder sb, Camera camera)
        {
            if (camera == null)
            {
                sb.AppendLine("camera=missing");
                return;
            }

            var p = camera.transform.position;
            sb.Append("camera=").Append(camera.name)
                .Append(" active=").Append(camera.isActiveAndEnabled)
                .Append(" tag=").Append(camera.tag)
                .Append(" pos=(").Append(p.x.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                .Append(p.y.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                .Append(p.z.ToString("F2", CultureInfo.InvariantCulture)).Append(')')
                .Append(" near/far=").Append(camera.nearClipPlane.ToString("F2", CultureInfo.InvariantCulture)).Append('/')
                .Append(camera.farClipPlane.ToString("F0", CultureInfo.InvariantCulture))
                .Append(" fov=").Append(camera.fieldOfView.ToString("F1", CultureInfo.InvariantCulture))
                .Append(" mask=0x").Append(camera.cullingMask.ToString("X8", CultureInfo.InvariantCulture))
                .Append(" depth=").Append(camera.depth.ToString("F1", CultureInfo.InvariantCulture))
                .AppendLine();
        }

        /// <summary>
        /// Lists scene terrains ordered by horizontal distance to the camera, or to the world
        /// origin when there is no camera, since the position then defaults to zero. The totals
        /// line counts all scene terrains before the limit is applied.
        /// </summary>
        static void AppendTerrains(StringBuilder sb, Camera camera, bool verbose)
        {
            var terrains = Resources.FindObjectsOfTypeAll<Terrain>()
                .Where(terrain => terrain != null && terrain.gameObject.scene.IsValid())
                .ToArray();
            sb.Append("terrains_total=").Append(terrains.Length)
                .Append(" activeHierarchy=").Append(terrains.Count(t => t.gameObject.activeInHierarchy))
                .Append(" enabled=").Append(terrains.Count(t => t.enabled))
                .Append(" drawHeightmap=").Append(terrains.Count(t => t.drawHeightmap))
                .AppendLine();
            if (terrains.Length == 0)
                return;

            // Frustum planes stay null without a camera, which makes every frustum test report
            // false.
            var planes = camera != null ? GeometryUtility.CalculateFrustumPlanes(camera) : null;
            var cameraPosition = camera != null ? camera.transform.position : Vector3.zero;
            var loader = UnityEngine.Object.FindAnyObjectByType<GeoTerrainLoader>();
            var player = loader != null ? loader.Player : null;
            var playerPosition = player != null ? player.position : Vector3.zero;
            // Squared XZ distance gives the same order as true distance without a square root per
            // terrain.
            var ordered = terrains
                .OrderBy(t => HorizontalDistanceSquared(t.transform.position, cameraPosition))
                .ToArray();
            // Verbose mode lists up to 48 terrains, otherwise 8; the rest are reported only as a
            // count after the loop.
            var limit = verbose ? 48 : 8;
            var index = 0;
            foreach (var terrain in ordered.Take(limit))
            {
                var data = terrain.terrainData;
                var origin = terrain.transform.position;
                var size = data != null ? data.size : Vector3.zero;
                // Axis-aligned box from the terrain's origin to origin plus size; a terrain
                // without data gets a zero-size box at its origin.
                var bounds = new Bounds(origin + size * 0.5f, size);
                var inFrustum = planes != null && GeometryUtility.TestPlanesAABB(planes, bounds);
                // With no camera the layer test passes, so visibleByCamera then depends only on
                // the frustum result, which is false.
                var mask = camera == null || (camera.cullingMask & (1 << terrain.gameObject.layer)) != 0;
                // Distance to the box centre in the XZ plane; for example, a camera at (0,y,0) and
                // a 1000x1000 terrain at the origin give the centre (500,500) and a distance of
                // about 707.1.
                var distanceXZ = camera != null ? Vector2.Distance(
                    new Vector2(cameraPosition.x, cameraPosition.z),
                    new Vector2(bounds.center.x, bounds.center.z)) : 0f;
                var material = terrain.materialTemplate;
                var shader = material != null ? material.shader : null;
                var collider = terrain.GetComponent<TerrainCollider>();
                sb.Append("terrain[").Append(index++).Append("]")
                    .Append(" name=").Append(terrain.name)
                    .Append(" layer=").Append(terrain.gameObject.layer)
                    .Append(" active=").Append(terrain.gameObject.activeInHierarchy)
                    .Append(" enabled=").Append(terrain.enabled)
                    .Append(" visibleByCamera=").Append(inFrustum && mask)
                    .Append(" frustum=").Append(inFrustum)
                    .Append(" layerMask=").Append(mask)
                    .Append(" distanceXZ=").Append(distanceXZ.ToString("F1", CultureInfo.InvariantCulture))
                    .AppendLine();
                sb.Append("  origin=(")
                    .Append(origin.x.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                    .Append(origin.y.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                    .Append(origin.z.ToString("F1", CultureInfo.InvariantCulture))
                    .Append(") size=(")
                    .Append(size.x.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                    .Append(size.y.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                    .Append(size.z.ToString("F1", CultureInfo.InvariantCulture))
                    .Append(')')
                    .Append(" drawHeightmap=").Append(terrain.drawHeightmap)
                    .Append(" drawFoliage=").Append(terrain.drawTreesAndFoliage)
                    .Append(" instanced=").Append(terrain.drawInstanced)
                    .Append(" pixelError=").Append(terrain.heightmapPixelError.ToString("F1", CultureInfo.InvariantCulture))
                    .Append(" basemap=").Append(terrain.basemapDistance.ToString("F0", CultureInfo.InvariantCulture))
                    .Append(" collider=").Append(collider != null && collider.enabled)
                    .AppendLine();
                // Data-dependent lines and height probes are skipped when the terrain has no data;
                // a null material template prints as "pipeline-default" and a null shader counts
                // as supported.
                if (data != null)
                {
                    sb.Append("  data hm=").Append(data.heightmapResolution)
                        .Append(" alpha=").Append(data.alphamapResolution)
                        .Append(" base=").Append(data.baseMapResolution)
                        .Append(" layers=").Append(data.terrainLayers != null ? data.terrainLayers.Length : 0)
                        .Append(" material=").Append(material != null ? material.name : "pipeline-default")
                        .Append(" shader=").Append(shader != null ? shader.name : "default")
                        .Append(" shaderSupported=").Append(shader == null || shader.isSupported)
                        .AppendLine();
                    // Height probes run only in verbose mode and only for terrains active in the
                    // hierarchy.
                    if (verbose && terrain.gameObject.activeInHierarchy)
                        AppendChunkHeightProbe(sb, terrain, player != null, playerPosition);
                }
            }

            if (terrains.Length > limit)
                sb.Append("terrain_more=").Append(terrains.Length - limit).AppendLine();
        }

        /// <summary>
        /// Compares the installed version of the "resources" content channel with the last observed
        /// remote manifest, then checks the one tracked surface bundle file by size and SHA-256. If
        /// the channel was never observed, only the startup-check flags are printed.
        /// </summary>
        static void AppendContentVersionProbe(StringBuilder sb)
        {
            if (!ContentUpdateRuntimeState.TryGetChannel("resources", out var remote))
            {
                sb.Append("content_resources remote=UNOBSERVED startupInProgress=")
                    .Append(ContentUpdateRuntimeState.StartupCheckInProgress)
                    .Append(" startupCompleted=")
                    .Append(ContentUpdateRuntimeState.StartupCheckCompleted)
                    .AppendLine();
                return;
            }

            var installedVersion = ReadInstalledContentVersion(remote.StorageChannel);
            // Exact ordinal comparison, so versions that differ only in case report MISMATCH; the
            // sentinel strings from ReadInstalledContentVersion also compare against the remote
            // version here.
            var versionStatus = string.Equals(
                installedVersion,
                remote.RemoteVersion,
                StringComparison.Ordinal)
                ? "MATCH"
                : "MISMATCH";
            sb.Append("content_resources remoteVersion=").Append(remote.RemoteVersion)
                .Append(" localVersion=").Append(installedVersion)
                .Append(" versionStatus=").Append(versionStatus)
                .Append(" downloads=").Append(remote.DownloadCount)
                .Append(" deletes=").Append(remote.DeleteCount)
                .Append(" observedUtc=")
                .Append(remote.ObservedUtc.ToString("O", CultureInfo.InvariantCulture))
                .AppendLine();
            sb.Append("  manifestUrl=").AppendLine(remote.ManifestUrl);

            // A blank tracked path means the manifest did not list the bundle, so no local file
            // check is made.
            if (string.IsNullOrWhiteSpace(remote.TrackedFilePath))
            {
                sb.Append("  surface_bundle=")
                    .Append(ContentPackNames.SurfacePresentationBundle)
                    .AppendLine(" remoteStatus=NOT_IN_MANIFEST");
                return;
            }

            var localPath = ContentUpdatePaths.FilePath(
                remote.StorageChannel,
                remote.TrackedFilePath);
            var exists = File.Exists(localPath);
            // A missing file reports -1 bytes and the hash text "MISSING", and both match flags
            // stay false.
            var localBytes = exists ? new FileInfo(localPath).Length : -1L;
            var localSha = exists ? ComputeSha256(localPath) : "MISSING";
            var bytesMatch = exists && localBytes == remote.TrackedFileBytes;
            // The hash comparison ignores case, so an uppercase remote hash still matches the
            // lowercase local one from ComputeSha256.
            var shaMatch = exists && string.Equals(
                localSha,
                remote.TrackedFileSha256,
                StringComparison.OrdinalIgnoreCase);
            // MATCH needs both the byte count and the hash to agree; a hash error string from
            // ComputeSha256 never equals a hex hash, so it yields MISMATCH.
            var fileStatus = bytesMatch && shaMatch ? "MATCH" : "MISMATCH";
            sb.Append("  surface_bundle path=").Append(remote.TrackedFilePath)
                .Append(" fileStatus=").Append(fileStatus)
                .Append(" expectedBytes=").Append(remote.TrackedFileBytes)
                .Append(" localBytes=").Append(localBytes)
                .AppendLine();
            sb.Append("    remoteSha256=").AppendLine(remote.TrackedFileSha256);
            sb.Append("    localSha256=").AppendLine(localSha);
            sb.Append("    localPath=").AppendLine(localPath);
        }

        /// <summary>
        /// Returns the version field from the channel's state file, or a sentinel: "MISSING" when
        /// there is no file, "UNKNOWN" when the field is empty, and "INVALID" when reading or
        /// parsing throws.
        /// </summary>
        static string ReadInstalledContentVersion(string storageChannel)
        {
            var path = ContentUpdatePaths.StatePath(storageChannel);
            if (!File.Exists(path))
                return "MISSING";

            try
            {
                var state = JsonUtility.FromJson<InstalledStateHeader>(File.ReadAllText(path));
                return string.IsNullOrWhiteSpace(state?.version)
                    ? "UNKNOWN"
                    : state.version;
            }
            catch
            {
                return "INVALID";
            }
        }

        /// <summary>
        /// Hashes the whole file as a stream and returns 64 lowercase hex characters with the
        /// dashes from BitConverter removed; any failure returns "ERROR:" plus the exception type
        /// name instead of throwing.
        /// </summary>
        static string ComputeSha256(string path)
        {
            try
            {
                using var sha256 = SHA256.Create();
                using var stream = File.OpenRead(path);
                return BitConverter.ToString(sha256.ComputeHash(stream))
                    .Replace("-", string.Empty)
                    .ToLowerInvariant();
            }
            catch (Exception e)
            {
                return "ERROR:" + e.GetType().Name;
            }
        }

        /// <summary>
        /// Minimal shape for JsonUtility: only the version field is read from the state file and
        /// all other JSON fields are ignored.
        /// </summary>
        [Serializable]
        sealed class InstalledStateHeader
        {
            public string version;
        }

        /// <summary>
        /// Prints the heightmap scale and the terrain's world Y range, then samples five fixed
        /// points (centre and four points inset by one eighth of the size from each corner) plus
        /// the player position when it lies over this terrain. The resolution guard requires at
        /// least two height samples per side.
        /// </summary>
        static void AppendChunkHeightProbe(
            StringBuilder sb,
            Terrain terrain,
            bool hasPlayer,
            Vector3 playerPosition)
        {
            var data = terrain.terrainData;
            if (data == null || data.heightmapResolution <= 1)
                return;

            var origin = terrain.transform.position;
            var size = data.size;
            sb.Append("  chunk_probe hmScale=(")
                .Append(data.heightmapScale.x.ToString("F4", CultureInfo.InvariantCulture)).Append(',')
                .Append(data.heightmapScale.y.ToString("F4", CultureInfo.InvariantCulture)).Append(',')
                .Append(data.heightmapScale.z.ToString("F4", CultureInfo.InvariantCulture))
                .Append(')')
                .Append(" rawRangeY=")
                .Append(origin.y.ToString("F2", CultureInfo.InvariantCulture)).Append("..")
                .Append((origin.y + size.y).ToString("F2", CultureInfo.InvariantCulture))
                .AppendLine();

            // For a terrain at origin x=0 with size 1000, the centre is sampled at x=500 and the
            // corner points at x=125 and x=875.
            AppendChunkPoint(sb, terrain, "center", origin.x + size.x * 0.5f, origin.z + size.z * 0.5f);
            AppendChunkPoint(sb, terrain, "sw", origin.x + size.x * 0.125f, origin.z + size.z * 0.125f);
            AppendChunkPoint(sb, terrain, "se", origin.x + size.x * 0.875f, origin.z + size.z * 0.125f);
            AppendChunkPoint(sb, terrain, "nw", origin.x + size.x * 0.125f, origin.z + size.z * 0.875f);
            AppendChunkPoint(sb, terrain, "ne", origin.x + size.x * 0.875f, origin.z + size.z * 0.875f);

            if (hasPlayer && ContainsXZ(terrain, playerPosition))
                AppendChunkPoint(sb, terrain, "player", playerPosition.x, playerPosition.z);
        }

        /// <summary>
        /// Samples one world XZ point three ways on the Unity terrain and once on the native map so
        /// the results can be compared. All Unity values have the terrain's origin Y added to give
        /// world heights.
        /// </summary>
        static void AppendChunkPoint(
            StringBuilder sb,
            Terrain terrain,
            string label,
            float worldX,
            float worldZ)
        {
            var data = terrain.terrainData;
            var origin = terrain.transform.position;
            var size = data.size;
            // Normalised position inside the terrain, clamped to 0..1; a zero size gives 0 instead
            // of dividing by zero.
            var u = size.x > 0f ? Mathf.Clamp01((worldX - origin.x) / size.x) : 0f;
            var v = size.z > 0f ? Mathf.Clamp01((worldZ - origin.z) / size.z) : 0f;
            var resolution = data.heightmapResolution;
            // Fractional heightmap sample coordinate; for example u=0.125 at resolution 513 gives
            // 0.125*512 = 64.00, which rounds to sample 64.
            var hmX = u * (resolution - 1);
            var hmZ = v * (resolution - 1);
            var nearestX = Mathf.Clamp(Mathf.RoundToInt(hmX), 0, resolution - 1);
            var nearestZ = Mathf.Clamp(Mathf.RoundToInt(hmZ), 0, resolution - 1);
            // SampleHeight returns a height relative to the terrain's position, so adding origin.y
            // gives a world height.
            var unityInterpolated = terrain.SampleHeight(new Vector3(worldX, 0f, worldZ)) + origin.y;
            // Interpolated height from normalised coordinates, read directly from the terrain
            // data.
            var dataInterpolated = data.GetInterpolatedHeight(u, v) + origin.y;
            // Height of the nearest single sample without interpolation, showing the effect of
            // interpolation when compared with the values above.
            var rawNearest = data.GetHeight(nearestX, nearestZ) + origin.y;

            sb.Append("    ").Append(label)
                .Append(" world=(").Append(worldX.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                .Append(worldZ.ToString("F2", CultureInfo.InvariantCulture)).Append(')')
                .Append(" local=(").Append((worldX - origin.x).ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                .Append((worldZ - origin.z).ToString("F2", CultureInfo.InvariantCulture)).Append(')')
                .Append(" uv=(").Append(u.ToString("F5", CultureInfo.InvariantCulture)).Append(',')
                .Append(v.ToString("F5", CultureInfo.InvariantCulture)).Append(')')
                .Append(" hmPixel=(").Append(hmX.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                .Append(hmZ.ToString("F2", CultureInfo.InvariantCulture)).Append(")->(")
                .Append(nearestX).Append(',').Append(nearestZ).Append(')')
                .Append(" unitySample=").Append(unityInterpolated.ToString("F2", CultureInfo.InvariantCulture))
                .Append(" unityInterp=").Append(dataInterpolated.ToString("F2", CultureInfo.InvariantCulture))
                .Append(" unityNearest=").Append(rawNearest.ToString("F2", CultureInfo.InvariantCulture));

            // The native lookup runs only while the map is mounted; an unmounted map and a failed
            // lookup both print "native=FAILED". The delta is the Unity sampled height minus the
            // native height.
            if (NativeInstalledMap.IsMounted &&
                NativeInstalledMap.TrySampleWorld(worldX, worldZ, out var nativeHeight, out var nativeClass, out var nativePartition))
            {
                sb.Append(" native=").Append(nativeHeight.ToString("F2", CultureInfo.InvariantCulture))
                    .Append(" deltaUnityNative=").Append((unityInterpolated - nativeHeight).ToString("F2", CultureInfo.InvariantCulture))
                    .Append(" class=").Append(nativeClass)
                    .Append(" partition=").Append(nativePartition);
            }
            else
            {
                sb.Append(" native=FAILED");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Samples the native map under the player from the terrain loader; a missing player, an
        /// unmounted map and a failed lookup each print a distinct single line. deltaY is the
        /// player's Y minus the native ground height, so a positive value means the player is above
        /// the ground.
        /// </summary>
        static void AppendNativeSample(StringBuilder sb)
        {
            var loader = UnityEngine.Object.FindAnyObjectByType<GeoTerrainLoader>();
            var player = loader != null ? loader.Player : null;
            if (player == null)
            {
                sb.AppendLine("native_sample=player_missing");
                return;
            }

            var position = player.position;
            if (!NativeInstalledMap.IsMounted)
            {
                sb.AppendLine("native_sample=map_unmounted");
                return;
            }

            if (NativeInstalledMap.TrySampleWorld(
                position.x,
                position.z,
                out var height,
                out var surfaceClass,
                out var partition))
            {
                sb.Append("native_sample player=(")
                    .Append(position.x.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                    .Append(position.y.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                    .Append(position.z.ToString("F2", CultureInfo.InvariantCulture)).Append(')')
                    .Append(" ground=").Append(height.ToString("F2", CultureInfo.InvariantCulture))
                    .Append(" deltaY=").Append((position.y - height).ToString("F2", CultureInfo.InvariantCulture))
                    .Append(" class=").Append(surfaceClass)
                    .Append(" partition=").Append(partition)
                    .AppendLine();
            }
            else
            {
                sb.Append("native_sample=FAILED x=")
                    .Append(position.x.ToString("F2", CultureInfo.InvariantCulture))
                    .Append(" z=")
                    .Append(position.z.ToString("F2", CultureInfo.InvariantCulture))
                    .AppendLine();
            }
        }

        /// <summary>
        /// Describes the surface under the player: the first active terrain whose XZ rectangle
        /// contains the player, its material setup, each terrain layer with a pixel probe of its
        /// diffuse texture, and the alphamap weights in a window of up to 9x9 cells around the
        /// player.
        /// </summary>
        static void AppendSurfaceProbe(StringBuilder sb)
        {
            var loader = UnityEngine.Object.FindAnyObjectByType<GeoTerrainLoader>();
            var player = loader != null ? loader.Player : null;
            if (player == null)
            {
                sb.AppendLine("surface_probe=player_missing");
                return;
            }

            // ContainsXZ includes the edges, so a player exactly on a shared edge matches both
            // neighbours and the first in activeTerrains order is chosen.
            var terrain = Terrain.activeTerrains.FirstOrDefault(candidate =>
                candidate != null &&
                candidate.terrainData != null &&
                candidate.gameObject.activeInHierarchy &&
                ContainsXZ(candidate, player.position));
            if (terrain == null)
            {
                sb.AppendLine("surface_probe=terrain_missing_at_player");
                return;
            }

            var data = terrain.terrainData;
            // A null layer array is treated as empty, which leads to the "alphamap=unavailable"
            // line below.
            var layers = data.terrainLayers ?? Array.Empty<TerrainLayer>();
            var materialTemplate = terrain.materialTemplate;
            var splatBase = terrain.splatBaseMaterial;
            sb.Append("surface_probe terrain=").Append(terrain.name)
                .Append(" layers=").Append(layers.Length)
                .Append(" materialBinding=").Append(TerrainMaterialBinding.Describe(terrain))
                .Append(" splatBase=").Append(splatBase != null ? splatBase.name : "MISSING")
                .Append(" splatShader=").Append(splatBase != null && splatBase.shader != null ? splatBase.shader.name : "MISSING");
            // The layer count property is read only when the template material has it, so other
            // shaders print nothing for it.
            if (materialTemplate != null && materialTemplate.HasProperty("_NumLayersCount"))
                sb.Append(" templateNumLayers=")
                    .Append(materialTemplate.GetFloat("_NumLayersCount").ToString("F0", CultureInfo.InvariantCulture));
            sb.AppendLine();

            for (var layerIndex = 0; layerIndex < layers.Length; layerIndex++)
            {
                var layer = layers[layerIndex];
                var diffuse = layer != null ? layer.diffuseTexture : null;
                sb.Append("  layer[").Append(layerIndex).Append("] name=")
                    .Append(layer != null ? layer.name : "MISSING")
                    .Append(" diffuse=").Append(diffuse != null ? diffuse.name : "MISSING");
                if (diffuse != null)
                    sb.Append('(').Append(diffuse.width).Append('x').Append(diffuse.height).Append(')');
                if (layer != null)
                {
                    sb.Append(" tile=")
                        .Append(layer.tileSize.x.ToString("F1", CultureInfo.InvariantCulture)).Append('x')
                        .Append(layer.tileSize.y.ToString("F1", CultureInfo.InvariantCulture))
                        .Append(" diffuseRemap=").Append(FormatVector4(layer.diffuseRemapMin))
                        .Append("..")
                        .Append(FormatVector4(layer.diffuseRemapMax));
                }
                sb.AppendLine();
                // Runs even for a missing layer or texture; the probe then prints its "missing"
                // form.
                AppendTexturePixelProbe(sb, diffuse, "    diffuse_probe");
            }

            if (layers.Length == 0 || data.alphamapResolution <= 0)
            {
                sb.AppendLine("  alphamap=unavailable");
                return;
            }

            var local = player.position - terrain.transform.position;
            // Player position mapped to the nearest alphamap cell and clamped to the map; for
            // example local x 250 on a 1000-wide terrain with a 512-cell map gives round(0.25*511)
            // = 128.
            var mapX = Mathf.Clamp(Mathf.RoundToInt(local.x / data.size.x * (data.alphamapWidth - 1)), 0, data.alphamapWidth - 1);
            var mapZ = Mathf.Clamp(Mathf.RoundToInt(local.z / data.size.z * (data.alphamapHeight - 1)), 0, data.alphamapHeight - 1);
            // The 9x9 window is centred on the player cell but shifted to stay inside the map: at
            // x=510 in a 512-wide map the start is clamped to 503, and for maps narrower than 9
            // cells it starts at 0 with the width below reduced to the map width.
            var startX = Mathf.Clamp(mapX - 4, 0, Mathf.Max(0, data.alphamapWidth - 9));
            var startZ = Mathf.Clamp(mapZ - 4, 0, Mathf.Max(0, data.alphamapHeight - 9));
            var width = Mathf.Min(9, data.alphamapWidth - startX);
            var height = Mathf.Min(9, data.alphamapHeight - startZ);
            // The returned array is indexed [z, x, layer], matching the loop order below.
            var samples = data.GetAlphamaps(startX, startZ, width, height);
            var sums = new double[layers.Length];
            // The dominant layer is the one holding the single largest weight in any cell; when
            // every weight is zero it stays layer 0 with maxWeight 0.
            var dominantWeight = 0f;
            var dominantLayer = 0;
            for (var z = 0; z < height; z++)
            {
                for (var x = 0; x < width; x++)
                {
                    for (var layerIndex = 0; layerIndex < layers.Length; layerIndex++)
                    {
                        var weight = samples[z, x, layerIndex];
                        sums[layerIndex] += weight;
                        if (weight > dominantWeight)
                        {
                            dominantWeight = weight;
                            dominantLayer = layerIndex;
                        }
                    }
                }
            }

            // Averages are taken over the number of cells in the window; the Max guard only
            // prevents division by zero.
            var count = Math.Max(1, width * height);
            sb.Append("  alphamap_probe xy=").Append(mapX).Append(',').Append(mapZ)
                .Append(" size=").Append(width).Append('x').Append(height)
                .Append(" dominant=").Append(dominantLayer)
                .Append(" maxWeight=")
                .Append(dominantWeight.ToString("F3", CultureInfo.InvariantCulture))
                .AppendLine();
            for (var layerIndex = 0; layerIndex < sums.Length; layerIndex++)
            {
                var average = sums[layerIndex] / count;
                // Layers with an average weight below 0.0001 are left out to keep the output
                // short.
                if (average < 0.0001)
                    continue;
                sb.Append("    weight[").Append(layerIndex).Append("] avg=")
                    .Append(average.ToString("F3", CultureInfo.InvariantCulture))
                    .AppendLine();
            }
        }

        /// <summary>
        /// Prints a texture's import settings, then downsamples it on the GPU into a 32x32 render
        /// texture and reads those 1024 pixels back to estimate whether it carries visible detail;
        /// because the read goes through a blit, the source texture does not need to be
        /// CPU-readable. Errors during the readback are printed instead of thrown.
        /// </summary>
        static void AppendTexturePixelProbe(
            StringBuilder sb,
            Texture2D texture,
            string prefix)
        {
            if (texture == null)
            {
                sb.Append(prefix).AppendLine("=missing");
                return;
            }

            sb.Append(prefix)
                .Append(" name=").Append(texture.name)
                .Append(" size=").Append(texture.width).Append('x').Append(texture.height)
                .Append(" format=").Append(texture.format)
                .Append(" graphicsFormat=").Append(texture.graphicsFormat)
                .Append(" readable=").Append(texture.isReadable)
                .Append(" mipmaps=").Append(texture.mipmapCount)
                .Append(" filter=").Append(texture.filterMode)
                .Append(" wrap=").Append(texture.wrapMode)
                .Append(" aniso=").Append(texture.anisoLevel);

            // ReadPixels reads from the active render texture, so the previous one is saved and
            // restored in the finally block to leave rendering state unchanged.
            var previous = RenderTexture.active;
            RenderTexture temporary = null;
            Texture2D readback = null;
            try
            {
                temporary = RenderTexture.GetTemporary(32, 32, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(texture, temporary);
                RenderTexture.active = temporary;
                readback = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                readback.ReadPixels(new Rect(0, 0, 32, 32), 0, 0, false);
                readback.Apply(false, false);
                var pixels = readback.GetPixels32();
                double sumR = 0, sumG = 0, sumB = 0;
                double sumLinearLuma = 0, sumSquaredLinearLuma = 0;
                double minLinearLuma = 1, maxLinearLuma = 0;
                var quantized = new HashSet<int>();
                for (var index = 0; index < pixels.Length; index++)
                {
                    var pixel = pixels[index];
                    var r = pixel.r / 255.0;
                    var g = pixel.g / 255.0;
                    var b = pixel.b / 255.0;
                    // Luminance uses the Rec. 709 weights applied to the 8-bit channels scaled to
                    // 0..1.
                    var luma = 0.2126 * r + 0.7152 * g + 0.0722 * b;
                    sumR += r;
                    sumG += g;
                    sumB += b;
                    sumLinearLuma += luma;
                    sumSquaredLinearLuma += luma * luma;
                    minLinearLuma = Math.Min(minLinearLuma, luma);
                    maxLinearLuma = Math.Max(maxLinearLuma, luma);
                    // Each channel is reduced to its top 4 bits and packed into a 12-bit key, so
                    // qColors counts coarse colour buckets; with 1024 pixels it is at most 1024.
                    quantized.Add((pixel.r >> 4 << 8) | (pixel.g >> 4 << 4) | (pixel.b >> 4));
                }

                var count = Math.Max(1, pixels.Length);
                var meanLinearLuma = sumLinearLuma / count;
                // Variance as the mean of squares minus the squared mean; the clamp at zero
                // absorbs small negative results from floating-point rounding.
                var variance = Math.Max(0, sumSquaredLinearLuma / count - meanLinearLuma * meanLinearLuma);
                // The texture is called FLAT when its luminance barely varies, either a variance
                // below 0.00008 or a luminance spread below 0.025; for example a solid grey
                // texture has variance 0 and spread 0.
                var textureState = variance < 0.00008 || maxLinearLuma - minLinearLuma < 0.025 ? "FLAT" : "TEXTURED";
                sb.Append(" avgRgb=(")
                    .Append((sumR / count).ToString("F3", CultureInfo.InvariantCulture)).Append(',')
                    .Append((sumG / count).ToString("F3", CultureInfo.InvariantCulture)).Append(',')
                    .Append((sumB / count).ToString("F3", CultureInfo.InvariantCulture)).Append(')')
                    .Append(" lumRange=").Append(minLinearLuma.ToString("F3", CultureInfo.InvariantCulture))
                    .Append("..").Append(maxLinearLuma.ToString("F3", CultureInfo.InvariantCulture))
                    .Append(" variance=").Append(variance.ToString("F6", CultureInfo.InvariantCulture))
                    .Append(" qColors=").Append(quantized.Count)
                    .Append(" signal=").Append(textureState)
                    .AppendLine();
            }
            catch (Exception exception)
            {
                sb.Append(" probeError=").Append(exception.GetType().Name)
                    .Append(':').Append(exception.Message)
                    .AppendLine();
            }
            finally
            {
                // Cleanup runs on success and failure alike: the temporary render texture goes
                // back to Unity's pool and the readback texture is destroyed.
                RenderTexture.active = previous;
                if (temporary != null)
                    RenderTexture.ReleaseTemporary(temporary);
                if (readback != null)
                    UnityEngine.Object.Destroy(readback);
            }
        }

        /// <summary>
        /// Two decimals per component with invariant culture, so the decimal separator is always a
        /// dot.
        /// </summary>
        static string FormatVector4(Vector4 value)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "({0:F2},{1:F2},{2:F2},{3:F2})",
                value.x, value.y, value.z, value.w);
        }

        /// <summary>
        /// Inclusive bounds test in the XZ plane against the rectangle from the terrain origin to
        /// origin plus size; the caller must make sure the terrain has data, since the size comes
        /// from it.
        /// </summary>
        static bool ContainsXZ(Terrain terrain, Vector3 worldPosition)
        {
            var origin = terrain.transform.position;
            var size = terrain.terrainData.size;
            return worldPosition.x >= origin.x && worldPosition.x <= origin.x + size.x &&
                   worldPosition.z >= origin.z && worldPosition.z <= origin.z + size.z;
        }

        /// <summary>
        /// Squared distance in the XZ plane, used only for ordering, where skipping the square root
        /// does not change the order.
        /// </summary>
        static float HorizontalDistanceSquared(Vector3 a, Vector3 b)
        {
            var dx = a.x - b.x;
            var dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        static void EnsureRecorder()
        {
            if (recorder != null)
                return;
            Install();
        }

        /// <summary>
        /// Adds the value and then removes from the front until the count is within the maximum, so
        /// the queue keeps the newest entries.
        /// </summary>
        static void EnqueueBounded(Queue<string> queue, string value, int maximum)
        {
            queue.Enqueue(value);
            while (queue.Count > maximum)
                queue.Dequeue();
        }

        /// <summary>
        /// Scene component that owns the log subscription and drives watch sampling from Update.
        /// Subscribing in OnEnable and unsubscribing in OnDisable keeps the static callback
        /// attached only while the component is enabled.
        /// </summary>
        sealed class TerrainDiagnosticsRecorder : MonoBehaviour
        {
            /// <summary>
            /// Minimum spacing between watch samples, measured in unscaled time so sampling
            /// continues while the game's time scale is zero.
            /// </summary>
            const float WatchIntervalSeconds = 1f;

            float nextWatchAt;
            /// <summary>
            /// State part of the last recorded signature, without its leading time, used to
            /// suppress unchanged samples.
            /// </summary>
            string lastSignature = string.Empty;

            public bool WatchEnabled { get; private set; }

            void OnEnable()
            {
                Application.logMessageReceived += CaptureUnityLog;
            }

            void OnDisable()
            {
                Application.logMessageReceived -= CaptureUnityLog;
            }

            /// <summary>
            /// Resetting the next sample time to zero makes the next Update sample immediately, and
            /// clearing the last signature makes sure that first sample is recorded.
            /// </summary>
            public void SetWatch(bool enabled)
            {
                WatchEnabled = enabled;
                nextWatchAt = 0f;
                lastSignature = string.Empty;
            }

            void Update()
            {
                // Sampling is skipped while watch mode is off or the interval has not passed since
                // the last sample.
                if (!WatchEnabled || Time.unscaledTime < nextWatchAt)
                    return;

                nextWatchAt = Time.unscaledTime + WatchIntervalSeconds;
                var signature = BuildWatchSignature();
                // A new snapshot is added only when the signature text after its leading time
                // differs from the last one recorded.
                var state = signature.Substring(signature.IndexOf(' ') + 1);
                if (string.Equals(state, lastSignature, StringComparison.Ordinal))
                    return;

                lastSignature = state;
                AddWatchSnapshot(signature);
            }
        }
    }
}
