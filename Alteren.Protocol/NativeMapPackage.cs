/*
 * Exposes a native map package through a disposable handle and copies its raw interop records into
 * read-only public structs; the metadata, file and catalog structs here copy native info fields
 * and cast numeric codes to enums. Open checks the ABI and opens the package root, and the
 * constructor reads the metadata, checksums and generator build once. Each grid sampler checks
 * size and steps, allocates a managed array of width × height elements for the native side to
 * fill, then wraps each element. World-object queries ask for a count before filling a buffer of
 * that size. Streaming keeps one event buffer across calls and enlarges it when the native side
 * reports it is too small.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Alteren.Protocol;

/// <summary>
/// Filled once when the package opens. Heights and edges are signed 64-bit millimetre values; the
/// counts are unsigned 32-bit.
/// </summary>
public readonly struct NativeMapPackageMetadata
{
    internal NativeMapPackageMetadata(NativeMapPackageInfo value)
    {
        WorldRevision = value.WorldRevision;
        WorldMinYMillimeters = value.WorldMinYMillimeters;
        WorldMaxYMillimeters = value.WorldMaxYMillimeters;
        WorldEdgeMillimeters = value.WorldEdgeMillimeters;
        PartitionEdgeMillimeters = value.PartitionEdgeMillimeters;
        PayloadFiles = value.PayloadFiles;
        PartitionCount = value.PartitionCount;
        TerrainTiles = value.TerrainTiles;
        HeightTiles = value.HeightTiles;
    }

    public ulong WorldRevision { get; }
    public long WorldMinYMillimeters { get; }
    public long WorldMaxYMillimeters { get; }
    public long WorldEdgeMillimeters { get; }
    public long PartitionEdgeMillimeters { get; }
    public uint PayloadFiles { get; }
    public uint PartitionCount { get; }
    public uint TerrainTiles { get; }
    public uint HeightTiles { get; }
}

/// <summary>
/// Joins the fixed-size file info with the path and hash strings. Those strings are copied in
/// separate native calls, using lengths taken from the info.
/// </summary>
public readonly struct NativeMapPackageFile
{
    internal NativeMapPackageFile(uint index, NativeMapFileInfo value, string path, string sha256)
    {
        Index = index;
        Bytes = value.Bytes;
        PartitionId = value.PartitionId;
        ArtifactKind = (NativeMapArtifactKind)value.ArtifactKind;
        Encoding = (NativeMapEncoding)value.Encoding;
        Path = path;
        Sha256 = sha256;
    }

    public uint Index { get; }
    public ulong Bytes { get; }
    public uint PartitionId { get; }
    public NativeMapArtifactKind ArtifactKind { get; }
    public NativeMapEncoding Encoding { get; }
    public string Path { get; }
    public string Sha256 { get; }
    /// <summary>
    /// A partition id of 0 marks a file that is not tied to any partition.
    /// </summary>
    public bool IsPartitionScoped => PartitionId != 0;
}

public readonly struct NativeContentCatalogMetadata
{
    /// <summary>
    /// The hash arrives as a separate string because its length is only known after the info has
    /// been read.
    /// </summary>
    internal NativeContentCatalogMetadata(NativeContentCatalogInfo value, string hash)
    {
        Version = value.Version;
        EntryCount = value.EntryCount;
        Hash = hash;
    }

    public uint Version { get; }
    public uint EntryCount { get; }
    public string Hash { get; }
}

public readonly struct NativeContentCatalogEntry
{
    internal NativeContentCatalogEntry(
        uint index,
        NativeContentEntryInfo value,
        string contentType,
        string contentKey,
        string displayName,
        string gameContentPath)
    {
        Index = index;
        Id = value.Id;
        Flags = (NativeContentEntryFlags)value.Flags;
        ContentType = contentType;
        ContentKey = contentKey;
        DisplayName = displayName;
        GameContentPath = gameContentPath;
    }

    public uint Index { get; }
    public long Id { get; }
    public NativeContentEntryFlags Flags { get; }
    public string ContentType { get; }
    public string ContentKey { get; }
    public string DisplayName { get; }
    public string GameContentPath { get; }
    /// <summary>
    /// Enabled and Deprecated test separate bits, so an entry can have both set, or neither.
    /// </summary>
    public bool Enabled => (Flags & NativeContentEntryFlags.Enabled) != 0;
    public bool Deprecated => (Flags & NativeContentEntryFlags.Deprecated) != 0;
}

public sealed class NativeMapPackage : IDisposable
{
    public const ushort ContractVersion = 4;

    private ulong handle;
    /// <summary>
    /// Reused by every UpdateStreaming call. It starts at 256 events and only grows, keeping its
    /// largest size for later calls.
    /// </summary>
    private NativeMapWorldObjectStreamEvent[] streamBuffer =
        new NativeMapWorldObjectStreamEvent[256];

    /// <summary>
    /// The handle is assigned first, so if any metadata or checksum read throws, the finalizer
    /// still closes it. Those reads happen inside Open, so their errors surface there.
    /// </summary>
    private NativeMapPackage(ulong nativeHandle)
    {
        handle = nativeHandle;
        NativeWorldContentInterop.ThrowIfError(
            NativeWorldContentInterop.MapGetInfo(handle, out var info),
            "read map package metadata");
        Metadata = new NativeMapPackageMetadata(info);
        WorldChecksum = NativeWorldContentInterop.CopyMapWorldChecksum(handle);
        PackageChecksum = NativeWorldContentInterop.CopyMapPackageChecksum(handle);
        GeneratorBuild = NativeWorldContentInterop.CopyMapGeneratorBuild(handle);
    }

    public NativeMapPackageMetadata Metadata { get; }
    public string WorldChecksum { get; }
    public string PackageChecksum { get; }
    public string GeneratorBuild { get; }

    public static NativeMapPackage Open(string packageRoot)
    {
        if (string.IsNullOrWhiteSpace(packageRoot)) {
            throw new ArgumentException(
                "Map package root is required.",
                nameof(packageRoot));
        }

        NativeWorldContentInterop.EnsureAbi();
        var root = Encoding.UTF8.GetBytes(packageRoot);
        var status = NativeWorldContentInterop.MapOpen(
            root,
            new UIntPtr((uint)root.Length),
            out var handle,
            out var reason);
        // Any nonzero status fails the open. The reason code is shown through NativeMapOpenReason
        // as an enum name when it is defined, and as a number otherwise.
        if (status != 0) {
            throw new InvalidDataException(
                "Native map package open failed: status=" + status +
                ", reason=" + (NativeMapOpenReason)reason + ".");
        }

        return new NativeMapPackage(handle);
    }

    /// <summary>
    /// The file info is read first because it supplies the byte lengths used to copy the path and
    /// the SHA-256 string.
    /// </summary>
    public NativeMapPackageFile GetFile(uint index)
    {
        EnsureOpen();
        NativeWorldContentInterop.ThrowIfError(
            NativeWorldContentInterop.MapGetFileInfo(
                handle,
                index,
                out var file),
            "read map file descriptor");
        var path = NativeWorldContentInterop.CopyMapFilePath(
            handle,
            index,
            file.PathBytes);
        var hash = NativeWorldContentInterop.CopyMapFileSha256(
            handle,
            index,
            file.Sha256Bytes);
        return new NativeMapPackageFile(index, file, path, hash);
    }

    public bool TryFindPartitionFile(
        uint partitionId,
        NativeMapArtifactKind artifactKind,
        out NativeMapPackageFile file)
    {
        EnsureOpen();
        var status = NativeWorldContentInterop.MapFindPartitionFile(
            handle,
            partitionId,
            (uint)artifactKind,
            out var index);
        // Status -2 means no file exists for that partition and artifact kind, so the method
        // returns false. Every other status goes to ThrowIfError before GetFile runs.
        if (status == -2) {
            file = default;
            return false;
        }
        NativeWorldContentInterop.ThrowIfError(status, "find partition map file");
        file = GetFile(index);
        return true;
    }

    /// <summary>
    /// A failing native call throws. A false result means the call completed but reported a state
    /// of zero.
    /// </summary>
    public bool VerifyFile(uint index)
    {
        EnsureOpen();
        NativeWorldContentInterop.ThrowIfError(
            NativeWorldContentInterop.MapVerifyFile(handle, index, out var state),
            "verify map package file");
        return state != 0;
    }

    public int[] SampleHeightGridMillimeters(
        long originXMillimeters,
        long originZMillimeters,
        long stepXMillimeters,
        long stepZMillimeters,
        uint width,
        uint height)
    {
        EnsureOpen();
        // Width and height must be nonzero. Steps may be zero but not negative. The same checks
        // repeat in all four grid samplers.
        if (width == 0) {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        if (height == 0) {
            throw new ArgumentOutOfRangeException(nameof(height));
        }
        if (stepXMillimeters < 0) {
            throw new ArgumentOutOfRangeException(nameof(stepXMillimeters));
        }
        if (stepZMillimeters < 0) {
            throw new ArgumentOutOfRangeException(nameof(stepZMillimeters));
        }
        // Two uint values cannot overflow a ulong product, but the array is indexed by int, so the
        // cap matters. For example, 1000 × 1000 gives 1,000,000 samples, while 65536 × 65536 gives
        // 4,294,967,296, which exceeds int.MaxValue and throws.
        var count = checked((ulong)width * height);
        if (count > int.MaxValue) {
            throw new ArgumentOutOfRangeException(
                nameof(width),
                "Requested native height grid is too large.");
        }

        // The array holds one int per sample. Its capacity is passed as count, so the native call
        // knows how many elements it may write.
        var heights = new int[(int)count];
        var request = new NativeMapHeightGridRequest {
            OriginXMillimeters = originXMillimeters,
            OriginZMillimeters = originZMillimeters,
            StepXMillimeters = stepXMillimeters,
            StepZMillimeters = stepZMillimeters,
            Width = width,
            Height = height,
        };
        NativeWorldContentInterop.ThrowIfError(
            NativeWorldContentInterop.MapSampleHeightGrid(
                handle,
                ref request,
                heights,
                new UIntPtr(count)),
            "sample map height grid");
        return heights;
    }

    public byte[] SampleTerrainClassGrid(
        long originXMillimeters,
        long originZMillimeters,
        long stepXMillimeters,
        long stepZMillimeters,
        uint width,
        uint height)
    {
        EnsureOpen();
        if (width == 0) {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        if (height == 0) {
            throw new ArgumentOutOfRangeException(nameof(height));
        }
        if (stepXMillimeters < 0) {
            throw new ArgumentOutOfRangeException(nameof(stepXMillimeters));
        }
        if (stepZMillimeters < 0) {
            throw new ArgumentOutOfRangeException(nameof(stepZMillimeters));
        }
        var count = checked((ulong)width * height);
        if (count > int.MaxValue) {
            throw new ArgumentOutOfRangeException(
                nameof(width),
                "Requested native terrain grid is too large.");
        }

        var classes = new byte[(int)count];
        // This sampler uses the height-grid request type too, so all four samplers describe their
        // grid with one shared layout.
        var request = new NativeMapHeightGridRequest {
            OriginXMillimeters = originXMillimeters,
            OriginZMillimeters = originZMillimeters,
            StepXMillimeters = stepXMillimeters,
            StepZMillimeters = stepZMillimeters,
            Width = width,
            Height = height,
        };
        NativeWorldContentInterop.ThrowIfError(
            NativeWorldContentInterop.MapSampleTerrainGrid(
                handle,
                ref request,
                classes,
                new UIntPtr(count)),
            "sample map terrain-class grid");
        return classes;
    }


    public NativeWorldSample[] SampleWorldGrid(
        long originXMillimeters,
        long originZMillimeters,
        long stepXMillimeters,
        long stepZMillimeters,
        uint width,
        uint height)
    {
        EnsureOpen();
        if (width == 0) {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        if (height == 0) {
            throw new ArgumentOutOfRangeException(nameof(height));
        }
        if (stepXMillimeters < 0) {
            throw new ArgumentOutOfRangeException(nameof(stepXMillimeters));
        }
        if (stepZMillimeters < 0) {
            throw new ArgumentOutOfRangeException(nameof(stepZMillimeters));
        }
        var count = checked((ulong)width * height);
        if (count > int.MaxValue) {
            throw new ArgumentOutOfRangeException(
                nameof(width),
                "Requested native world grid is too large.");
        }

        // Native code fills raw interop samples, which are then wrapped one by one into the public
        // NativeWorldSample type.
        var samples = new NativeMapWorldSample[(int)count];
        var request = new NativeMapHeightGridRequest {
            OriginXMillimeters = originXMillimeters,
            OriginZMillimeters = originZMillimeters,
            StepXMillimeters = stepXMillimeters,
            StepZMillimeters = stepZMillimeters,
            Width = width,
            Height = height,
        };
        NativeWorldContentInterop.ThrowIfError(
            NativeWorldContentInterop.MapSampleWorldGrid(
                handle,
                ref request,
                samples,
                new UIntPtr(count)),
            "sample map world grid");
        // The result has exactly as many elements as the raw buffer, so every requested cell
        // appears in it.
        var result = new NativeWorldSample[samples.Length];
        for (var index = 0; index < samples.Length; ++index) {
            result[index] = new NativeWorldSample(samples[index]);
        }
        return result;
    }

    public NativeMapTileCacheStats GetCacheStats()
    {
        EnsureOpen();
        NativeWorldContentInterop.ThrowIfError(
            NativeWorldContentInterop.MapGetCacheStats(handle, out var stats),
            "read map tile-cache stats");
        return new NativeMapTileCacheStats(stats);
    }

    public uint PartitionAt(long worldXMillimeters, long worldZMillimeters)
    {
        EnsureOpen();
        NativeWorldContentInterop.ThrowIfError(
            NativeWorldContentInterop.MapPartitionAt(
                handle,
                worldXMillimeters,
                worldZMillimeters,
                out var partitionId),
            "resolve map partition");
        return partitionId;
    }

    public NativeWorldObject[] QueryWorldObjects(
        long minXMillimeters,
        long minZMillimeters,
        long maxXMillimeters,
        long maxZMillimeters)
    {
        EnsureOpen();
        // Equal minimum and maximum values are allowed. Only reversed bounds are rejected.
        if (minXMillimeters > maxXMillimeters) {
            throw new ArgumentOutOfRangeException(nameof(minXMillimeters));
        }
        if (minZMillimeters > maxZMillimeters) {
            throw new ArgumentOutOfRangeException(nameof(minZMillimeters));
        }

        var query = new NativeMapBoundsQuery {
            MinXMillimeters = minXMillimeters,
            MinZMillimeters = minZMillimeters,
            MaxXMillimeters = maxXMillimeters,
            MaxZMillimeters = maxZMillimeters,
        };
        // Passing a null buffer with zero capacity asks only for the number of matching objects.
        // The second call then fills a buffer of exactly that size.
        NativeWorldContentInterop.ThrowIfError(
            NativeWorldContentInterop.MapQueryWorldObjectsCount(
                handle,
                ref query,
                IntPtr.Zero,
                UIntPtr.Zero,
                out var totalCount),
            "query world object count");

        var count = totalCount.ToUInt64();
        // No matches returns the shared empty array, and the second native call is skipped.
        if (count == 0) {
            return Array.Empty<NativeWorldObject>();
        }
        if (count > int.MaxValue) {
            throw new InvalidDataException("Native world-object query is too large.");
        }

        var buffer = new NativeMapWorldObject[(int)count];
        NativeWorldContentInterop.ThrowIfError(
            NativeWorldContentInterop.MapQueryWorldObjects(
                handle,
                ref query,
                buffer,
                new UIntPtr(count),
                out var writtenCount),
            "query world objects");
        // The result is sized by the written count, not by the buffer length, so only elements the
        // native side reported as written are converted. The checked cast throws OverflowException
        // above int.MaxValue.
        var written = checked((int)writtenCount.ToUInt64());
        var result = new NativeWorldObject[written];
        for (var index = 0; index < written; ++index) {
            result[index] = new NativeWorldObject(buffer[index]);
        }
        return result;
    }

    public NativeWaterSample[] SampleWaterGrid(
        long originXMillimeters,
        long originZMillimeters,
        long stepXMillimeters,
        long stepZMillimeters,
        uint width,
        uint height)
    {
        EnsureOpen();
        if (width == 0) {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        if (height == 0) {
            throw new ArgumentOutOfRangeException(nameof(height));
        }
        if (stepXMillimeters < 0) {
            throw new ArgumentOutOfRangeException(nameof(stepXMillimeters));
        }
        if (stepZMillimeters < 0) {
            throw new ArgumentOutOfRangeException(nameof(stepZMillimeters));
        }
        var count = checked((ulong)width * height);
        if (count > int.MaxValue) {
            throw new ArgumentOutOfRangeException(
                nameof(width),
                "Requested native water grid is too large.");
        }

        var samples = new NativeMapWaterSample[(int)count];
        var request = new NativeMapHeightGridRequest {
            OriginXMillimeters = originXMillimeters,
            OriginZMillimeters = originZMillimeters,
            StepXMillimeters = stepXMillimeters,
            StepZMillimeters = stepZMillimeters,
            Width = width,
            Height = height,
        };
        NativeWorldContentInterop.ThrowIfError(
            NativeWorldContentInterop.MapSampleWaterGrid(
                handle,
                ref request,
                samples,
                new UIntPtr(count)),
            "sample map water grid");
        var result = new NativeWaterSample[samples.Length];
        for (var index = 0; index < samples.Length; ++index) {
            result[index] = new NativeWaterSample(samples[index]);
        }
        return result;
    }

    public NativeMapStreamUpdate UpdateStreaming(
        long worldXMillimeters,
        long worldZMillimeters,
        int directionXMilli,
        int directionZMilli)
    {
        EnsureOpen();
        var request = new NativeMapStreamRequest {
            WorldXMillimeters = worldXMillimeters,
            WorldZMillimeters = worldZMillimeters,
            DirectionXMilli = directionXMilli,
            DirectionZMilli = directionZMilli,
        };
        // The first attempt uses the current shared buffer. Its length is passed as the capacity.
        var status = NativeWorldContentInterop.MapStreamUpdate(
            handle,
            ref request,
            streamBuffer,
            new UIntPtr((uint)streamBuffer.Length),
            out var info,
            out var eventCount);
        // Status -5 is handled as a buffer that is too small. eventCount then carries the required
        // size, and the call is retried exactly once.
        if (status == -5) {
            var required = eventCount.ToUInt64();
            if (required > int.MaxValue) {
                throw new InvalidDataException(
                    "Native world-object stream update is too large.");
            }
            // The new size is the larger of the required count and double the current length. For
            // example, with 256 slots, a need of 300 gives 512 slots, and a need of 1000 gives
            // 1000 slots.
            streamBuffer = new NativeMapWorldObjectStreamEvent[Math.Max(
                (int)required,
                streamBuffer.Length * 2)];
            // The retry reuses the same request. Any failure here, including another -5, reaches
            // ThrowIfError below.
            status = NativeWorldContentInterop.MapStreamUpdate(
                handle,
                ref request,
                streamBuffer,
                new UIntPtr((uint)streamBuffer.Length),
                out info,
                out eventCount);
        }
        NativeWorldContentInterop.ThrowIfError(status, "update map streaming");
        var count = checked((int)eventCount.ToUInt64());
        if (count == 0) {
            return new NativeMapStreamUpdate(
                info,
                Array.Empty<NativeWorldObjectStreamEvent>());
        }
        // Events are copied out of streamBuffer because the next UpdateStreaming call overwrites
        // that buffer.
        var events = new NativeWorldObjectStreamEvent[count];
        for (var index = 0; index < count; ++index) {
            events[index] = new NativeWorldObjectStreamEvent(
                streamBuffer[index]);
        }
        return new NativeMapStreamUpdate(info, events);
    }

    public void ResetStreaming()
    {
        EnsureOpen();
        NativeWorldContentInterop.ThrowIfError(
            NativeWorldContentInterop.MapStreamReset(handle),
            "reset map streaming");
    }

    /// <summary>
    /// Sends only position and direction, and leaves the partition radius and forward reach to the
    /// native streaming settings. Prefetch, below, sets both explicitly.
    /// </summary>
    public NativeMapPrefetchStats PrefetchStreamingPolicy(
        long worldXMillimeters,
        long worldZMillimeters,
        int directionXMilli,
        int directionZMilli)
    {
        EnsureOpen();
        var request = new NativeMapStreamRequest {
            WorldXMillimeters = worldXMillimeters,
            WorldZMillimeters = worldZMillimeters,
            DirectionXMilli = directionXMilli,
            DirectionZMilli = directionZMilli,
        };
        NativeWorldContentInterop.ThrowIfError(
            NativeWorldContentInterop.MapStreamPrefetch(
                handle,
                ref request,
                out var result),
            "prefetch native streaming policy");
        return new NativeMapPrefetchStats(result);
    }

    /// <summary>
    /// Radius and forward reach are counted in partitions and default to 1 each. Position is in
    /// millimetres, and direction is in thousandths per axis.
    /// </summary>
    public NativeMapPrefetchStats Prefetch(
        long worldXMillimeters,
        long worldZMillimeters,
        int directionXMilli,
        int directionZMilli,
        ushort radiusPartitions = 1,
        ushort forwardPartitions = 1)
    {
        EnsureOpen();
        var request = new NativeMapPrefetchRequest {
            WorldXMillimeters = worldXMillimeters,
            WorldZMillimeters = worldZMillimeters,
            DirectionXMilli = directionXMilli,
            DirectionZMilli = directionZMilli,
            RadiusPartitions = radiusPartitions,
            ForwardPartitions = forwardPartitions,
        };
        NativeWorldContentInterop.ThrowIfError(
            NativeWorldContentInterop.MapPrefetch(
                handle,
                ref request,
                out var result),
            "prefetch map partitions");
        return new NativeMapPrefetchStats(result);
    }

    /// <summary>
    /// Dispose can be called repeatedly because it zeroes the handle after the first close.
    /// Suppressing the finalizer stops a second close.
    /// </summary>
    public void Dispose()
    {
        if (handle == 0) {
            return;
        }
        NativeWorldContentInterop.MapClose(handle);
        handle = 0;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs only when Dispose was never called, so the handle is closed at most once.
    /// </summary>
    ~NativeMapPackage()
    {
        if (handle != 0) {
            NativeWorldContentInterop.MapClose(handle);
        }
    }

    private void EnsureOpen()
    {
        if (handle == 0) {
            throw new ObjectDisposedException(nameof(NativeMapPackage));
        }
    }
}
