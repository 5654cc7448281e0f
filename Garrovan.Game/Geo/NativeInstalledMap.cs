/*
 * Keeps one opened native map package per process, chosen by location id from the installed
 * content channel, and serves height, terrain-class, water, world-object and streaming queries
 * against it. Every call converts float meters to integer millimeters, asks the package, and
 * converts the answers back. Each access to the mounted package, its root and the
 * deferred-disposal list goes through the Sync lock; the grid samplers run on the thread pool but
 * still hold that lock for the native call. The streaming update is the exception: it takes its
 * own reference to the package and works on it outside the lock. A remount swaps in the new
 * package and disposes the old one at once, or queues it until every in-flight streaming update
 * has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Garrovan.Game.ContentUpdates;
using Alteren.Protocol;

namespace Garrovan.Game.Geo
{
    /// <summary>
    /// Single mounted native map for the installed location.  Unity receives
    /// small authority samples and never opens the large native binary.
    /// </summary>
    public static class NativeInstalledMap
    {
        /// <summary>
        /// Guards package, mountedRoot and DeferredDisposals, and orders the prefetchRunning
        /// increments and decrements against remounts.
        /// </summary>
        static readonly object Sync = new object();
        /// <summary>
        /// Null means nothing is mounted; most members then return false, zero or empty, while
        /// Metadata and the async samplers throw.
        /// </summary>
        static NativeMapPackage package;
        /// <summary>
        /// Compared case-insensitively in TryMount, so mounting the same channel root again is a
        /// no-op.
        /// </summary>
        static string mountedRoot = string.Empty;
        /// <summary>
        /// Packages replaced while a streaming update may still hold them; the last finishing
        /// update disposes them and clears the list.
        /// </summary>
        static readonly List<NativeMapPackage> DeferredDisposals = new List<NativeMapPackage>();
        /// <summary>
        /// Count of UpdateStreamingAsync tasks in flight; only changed while Sync is held.
        /// </summary>
        static int prefetchRunning;

        public static bool IsMounted
        {
            get
            {
                lock (Sync) return package != null;
            }
        }

        public static NativeMapPackageMetadata Metadata
        {
            get
            {
                lock (Sync)
                {
                    // Throws when unmounted, unlike WorldEdgeMeters and the height properties,
                    // which report 0.
                    if (package == null) throw new InvalidOperationException("Native map package is not mounted.");
                    return package.Metadata;
                }
            }
        }


        public static string WorldChecksum
        {
            get { lock (Sync) return package?.WorldChecksum ?? string.Empty; }
        }

        public static string PackageChecksum
        {
            get { lock (Sync) return package?.PackageChecksum ?? string.Empty; }
        }

        /// <summary>
        /// Only the presence of map_package.json is checked before locking; parsing and opening
        /// happen in NativeMapPackage.Open, and any exception it throws becomes the returned error
        /// message.
        /// </summary>
        public static bool TryMount(string locationId, out string error)
        {
            var channelRoot = ContentUpdatePaths.ChannelRoot(ContentUpdatePaths.MapChannel(locationId));
            var metadataPath = Path.Combine(channelRoot, "map_package.json");
            if (!File.Exists(metadataPath))
            {
                error = "Installed map_package.json not found: " + metadataPath;
                return false;
            }

            lock (Sync)
            {
                // The same root already mounted returns success without reopening; a different
                // location, or the first mount, opens a new package.
                if (package != null && string.Equals(mountedRoot, channelRoot, StringComparison.OrdinalIgnoreCase))
                {
                    error = string.Empty;
                    return true;
                }

                try
                {
                    // The new package is opened before anything is swapped, so a failing open
                    // leaves the previous package and mountedRoot in place.
                    var next = NativeMapPackage.Open(channelRoot);
                    var previous = package;
                    package = next;
                    mountedRoot = channelRoot;
                    if (previous != null)
                    {
                        // A streaming task may still be using the previous package outside the
                        // lock, so it is disposed later by UpdateStreamingAsync rather than here.
                        if (Volatile.Read(ref prefetchRunning) != 0) DeferredDisposals.Add(previous);
                        else previous.Dispose();
                    }
                    error = string.Empty;
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Samples a resolution-by-resolution grid that includes both edges: the step is span
        /// divided by (resolution - 1) in whole millimeters. For example, 100 m at resolution 5
        /// gives a 25000 mm step, sampling at 0, 25000, ..., 100000 mm from the origin.
        /// </summary>
        public static Task<float[,]> SampleNormalizedHeightsAsync(
            int resolution,
            float originXMeters,
            float originZMeters,
            float sizeXMeters,
            float sizeZMeters,
            CancellationToken cancellationToken)
        {
            // Resolution must be at least 2 because the step divides by resolution - 1; a zero or
            // negative size is rejected.
            if (resolution < 2) throw new ArgumentOutOfRangeException(nameof(resolution));
            if (sizeXMeters <= 0f) throw new ArgumentOutOfRangeException(nameof(sizeXMeters));
            if (sizeZMeters <= 0f) throw new ArgumentOutOfRangeException(nameof(sizeZMeters));

            return Task.Run(() =>
            {
                // Checked before waiting on the lock, and again after the native call, so a
                // cancelled request skips the conversion work.
                cancellationToken.ThrowIfCancellationRequested();
                lock (Sync)
                {
                    if (package == null) throw new InvalidOperationException("Native map package is not mounted.");
                    var metadata = package.Metadata;
                    var originX = MetersToMillimeters(originXMeters);
                    var originZ = MetersToMillimeters(originZMeters);
                    var spanX = MetersToMillimeters(sizeXMeters);
                    var spanZ = MetersToMillimeters(sizeZMeters);
                    // Integer division truncates; 1 m at resolution 4 gives 333 mm, so the last
                    // sample lands at 999 mm rather than 1000 mm.
                    var stepX = spanX / (resolution - 1);
                    var stepZ = spanZ / (resolution - 1);
                    // The result is read as a flat array with row z starting at z * resolution.
                    var samples = checked(package.SampleHeightGridMillimeters(originX, originZ, stepX, stepZ, (uint)resolution, (uint)resolution));
                    cancellationToken.ThrowIfCancellationRequested();

                    // Heights are mapped to 0..1 against the package's world Y range. With min -50
                    // m, max 450 m and a sample of 200000 mm: (200 + 50) / 500 = 0.5.
                    var min = metadata.WorldMinYMillimeters / 1000f;
                    var range = (metadata.WorldMaxYMillimeters - metadata.WorldMinYMillimeters) / 1000f;
                    // Keeps the divisor above zero when the metadata gives equal minimum and
                    // maximum heights.
                    if (range < 0.001f) range = 0.001f;
                    var heights = new float[resolution, resolution];
                    for (var z = 0; z < resolution; z++)
                    {
                        var row = z * resolution;
                        for (var x = 0; x < resolution; x++)
                        {
                            var value = (samples[row + x] / 1000f - min) / range;
                            // Clamped so samples outside the metadata's Y range still fall within
                            // 0..1.
                            heights[z, x] = value < 0f ? 0f : value > 1f ? 1f : value;
                        }
                    }
                    return heights;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Reads a single point as a 1x1 grid with zero step; an unmounted package or any exception
        /// yields false with height 0.
        /// </summary>
        public static bool TrySampleHeightMeters(float worldX, float worldZ, out float heightMeters)
        {
            lock (Sync)
            {
                if (package == null)
                {
                    heightMeters = 0f;
                    return false;
                }

                try
                {
                    var samples = package.SampleHeightGridMillimeters(
                        MetersToMillimeters(worldX),
                        MetersToMillimeters(worldZ),
                        0L,
                        0L,
                        1u,
                        1u);
                    heightMeters = samples[0] / 1000f;
                    return true;
                }
                catch
                {
                    heightMeters = 0f;
                    return false;
                }
            }
        }

        /// <summary>
        /// Unlike the height sampler, resolution 1 is allowed (one sample at the origin) and zero
        /// sizes are accepted; the byte array is returned as the package produced it.
        /// </summary>
        public static Task<byte[]> SampleTerrainClassesAsync(
            int resolution,
            float originXMeters,
            float originZMeters,
            float sizeXMeters,
            float sizeZMeters,
            CancellationToken cancellationToken)
        {
            if (resolution < 1) throw new ArgumentOutOfRangeException(nameof(resolution));
            if (sizeXMeters < 0f) throw new ArgumentOutOfRangeException(nameof(sizeXMeters));
            if (sizeZMeters < 0f) throw new ArgumentOutOfRangeException(nameof(sizeZMeters));

            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                lock (Sync)
                {
                    if (package == null) throw new InvalidOperationException("Native map package is not mounted.");
                    var originX = MetersToMillimeters(originXMeters);
                    var originZ = MetersToMillimeters(originZMeters);
                    var spanX = MetersToMillimeters(sizeXMeters);
                    var spanZ = MetersToMillimeters(sizeZMeters);
                    // With resolution 1 the step is 0, so the only sample is at the origin.
                    var stepX = resolution > 1 ? spanX / (resolution - 1) : 0L;
                    var stepZ = resolution > 1 ? spanZ / (resolution - 1) : 0L;
                    var classes = checked(package.SampleTerrainClassGrid(originX, originZ, stepX, stepZ, (uint)resolution, (uint)resolution));
                    cancellationToken.ThrowIfCancellationRequested();
                    return classes;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Same single-point pattern as TrySampleHeightMeters, returning class 0 on failure.
        /// </summary>
        public static bool TrySampleTerrainClass(float worldX, float worldZ, out byte terrainClass)
        {
            lock (Sync)
            {
                if (package == null)
                {
                    terrainClass = 0;
                    return false;
                }

                try
                {
                    var classes = package.SampleTerrainClassGrid(
                        MetersToMillimeters(worldX),
                        MetersToMillimeters(worldZ),
                        0L,
                        0L,
                        1u,
                        1u);
                    terrainClass = classes[0];
                    return true;
                }
                catch
                {
                    terrainClass = 0;
                    return false;
                }
            }
        }


        /// <summary>
        /// Reads height, terrain class and partition of one point in a single package call, with
        /// all outputs zeroed on failure.
        /// </summary>
        public static bool TrySampleWorld(float worldX, float worldZ, out float heightMeters, out byte terrainClass, out uint partitionId)
        {
            lock (Sync)
            {
                if (package == null)
                {
                    heightMeters = 0f;
                    terrainClass = 0;
                    partitionId = 0;
                    return false;
                }
                try
                {
                    var sample = package.SampleWorldGrid(MetersToMillimeters(worldX), MetersToMillimeters(worldZ), 0L, 0L, 1u, 1u)[0];
                    heightMeters = sample.HeightMillimeters / 1000f;
                    terrainClass = sample.TerrainClass;
                    partitionId = sample.PartitionId;
                    return true;
                }
                catch
                {
                    heightMeters = 0f; terrainClass = 0; partitionId = 0; return false;
                }
            }
        }

        /// <summary>
        /// The caller passes the step itself in meters, not a size, and every step value is
        /// converted independently; a non-positive width or height returns an empty array before
        /// the lock is taken.
        /// </summary>
        public static bool TrySampleWaterGrid(float originX, float originZ, float stepX, float stepZ,
            int width, int height, out NativeWaterSample[] samples)
        {
            if (width <= 0 || height <= 0) { samples = Array.Empty<NativeWaterSample>(); return false; }
            lock (Sync)
            {
                if (package == null) { samples = Array.Empty<NativeWaterSample>(); return false; }
                try
                {
                    samples = checked(package.SampleWaterGrid(
                        MetersToMillimeters(originX), MetersToMillimeters(originZ),
                        MetersToMillimeters(stepX), MetersToMillimeters(stepZ), (uint)width, (uint)height));
                    return true;
                }
                catch { samples = Array.Empty<NativeWaterSample>(); return false; }
            }
        }

        /// <summary>
        /// Returns the sample's HasWater flag, so false can also mean the query succeeded and the
        /// point is dry; the sample is still filled in then.
        /// </summary>
        public static bool TrySampleWater(float worldX, float worldZ, out NativeWaterSample sample)
        {
            lock (Sync)
            {
                if (package == null) { sample = default; return false; }
                try
                {
                    var samples = package.SampleWaterGrid(
                        MetersToMillimeters(worldX), MetersToMillimeters(worldZ), 0L, 0L, 1u, 1u);
                    sample = samples[0];
                    return sample.HasWater;
                }
                catch { sample = default; return false; }
            }
        }

        public static void ResetStreaming()
        {
            lock (Sync)
            {
                if (package == null) return;
                package.ResetStreaming();
            }
        }

        /// <summary>
        /// Captures the current package under the lock, then runs prefetch and update on the thread
        /// pool without holding Sync, so sampling calls are not blocked by streaming. When nothing
        /// is mounted a completed task with a default update is returned.
        /// </summary>
        public static Task<NativeMapStreamUpdate> UpdateStreamingAsync(
            float worldX, float worldZ, float directionX, float directionZ)
        {
            NativeMapPackage current;
            // Counted under the same lock that reads the package, so a remount after this point
            // already sees an update in flight and defers disposing it.
            lock (Sync) { current = package; if (current != null) Interlocked.Increment(ref prefetchRunning); }
            if (current == null) return Task.FromResult(default(NativeMapStreamUpdate));
            return Task.Run(() =>
            {
                try
                {
                    // Direction components are clamped to -1..1 and sent as integer thousandths:
                    // 0.7071 becomes 707, 2.5 becomes 1000, -3 becomes -1000.
                    var dirX = (int)Math.Round(Math.Max(-1.0, Math.Min(1.0, directionX)) * 1000.0);
                    var dirZ = (int)Math.Round(Math.Max(-1.0, Math.Min(1.0, directionZ)) * 1000.0);
                    // A failing prefetch is ignored; UpdateStreaming still runs, and its
                    // exceptions fault the returned task.
                    try { current.PrefetchStreamingPolicy(MetersToMillimeters(worldX), MetersToMillimeters(worldZ), dirX, dirZ); }
                    catch { }
                    return current.UpdateStreaming(MetersToMillimeters(worldX), MetersToMillimeters(worldZ), dirX, dirZ);
                }
                finally
                {
                    // Decrementing under Sync keeps TryMount from queueing a package between the
                    // count reaching zero and the disposal loop; the last task to finish disposes
                    // every deferred package.
                    lock (Sync)
                    {
                        if (Interlocked.Decrement(ref prefetchRunning) == 0)
                        {
                            foreach (var disposal in DeferredDisposals) disposal.Dispose();
                            DeferredDisposals.Clear();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Converts the meter box to millimeters and returns an empty array when unmounted;
        /// exceptions from the package are not caught here.
        /// </summary>
        public static NativeWorldObject[] QueryWorldObjects(float minX, float minZ, float maxX, float maxZ)
        {
            lock (Sync)
            {
                if (package == null) return Array.Empty<NativeWorldObject>();
                return package.QueryWorldObjects(MetersToMillimeters(minX), MetersToMillimeters(minZ), MetersToMillimeters(maxX), MetersToMillimeters(maxZ));
            }
        }

        public static bool TryGetCacheStats(out NativeMapTileCacheStats stats)
        {
            lock (Sync)
            {
                if (package == null)
                {
                    stats = default;
                    return false;
                }
                try
                {
                    stats = package.GetCacheStats();
                    return true;
                }
                catch
                {
                    stats = default;
                    return false;
                }
            }
        }

        /// <summary>
        /// WorldEdgeMeters, MinHeightMeters and MaxHeightMeters report 0 when unmounted instead of
        /// throwing.
        /// </summary>
        public static float WorldEdgeMeters
        {
            get
            {
                lock (Sync) return package != null ? package.Metadata.WorldEdgeMillimeters / 1000f : 0f;
            }
        }

        public static float MinHeightMeters
        {
            get
            {
                lock (Sync) return package != null ? package.Metadata.WorldMinYMillimeters / 1000f : 0f;
            }
        }

        public static float MaxHeightMeters
        {
            get
            {
                lock (Sync) return package != null ? package.Metadata.WorldMaxYMillimeters / 1000f : 0f;
            }
        }

        /// <summary>
        /// Rounds to the nearest millimeter with halves going away from zero; the checked cast
        /// throws OverflowException for NaN or values beyond the long range, which the Try methods
        /// turn into false and the async samplers into a faulted task.
        /// </summary>
        static long MetersToMillimeters(float meters)
        {
            return checked((long)Math.Round((double)meters * 1000.0, MidpointRounding.AwayFromZero));
        }
    }
}
