/*
 * Declares unmanaged struct mirrors and P/Invoke entry points for the native map package and
 * content catalog. Handles from CatalogOpen and MapOpen are passed to every later call and
 * released through CatalogClose and MapClose. Info structs report byte lengths, which the Copy*
 * helpers use as buffer sizes for the texts. When no length is known, CopyText first asks the
 * native side for one. Statuses come back raw, and ThrowIfError turns any non-zero status into an
 * exception.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Alteren.Protocol;

// Blittable mirrors of the native map and catalog structs: sequential, natural C alignment. The
// field order and sizes are the contract with alteren_network, which fills them.
#pragma warning disable CS0649

internal struct NativeMapPackageInfo
{
    /// <summary>
    /// Fields here are only ever written by native code, which is why CS0649 is suppressed. Their
    /// order and types set the byte layout, so none may be reordered, resized or removed on its
    /// own.
    /// </summary>
    internal ulong WorldRevision;
    internal long WorldMinYMillimeters;
    internal long WorldMaxYMillimeters;
    internal long WorldEdgeMillimeters;
    internal long PartitionEdgeMillimeters;
    internal uint PayloadFiles;
    internal uint PartitionCount;
    internal uint TerrainTiles;
    internal uint HeightTiles;
}

internal struct NativeMapFileInfo
{
    /// <summary>
    /// This header precedes the per-file texts: PathBytes and Sha256Bytes fit the length parameters
    /// of CopyMapFilePath and CopyMapFileSha256.
    /// </summary>
    internal ulong Bytes;
    internal uint PartitionId;
    internal uint ArtifactKind;
    internal uint Encoding;
    internal uint PathBytes;
    internal uint Sha256Bytes;
}

internal struct NativeContentCatalogInfo
{
    internal uint Version;
    internal uint EntryCount;
    /// <summary>
    /// Fits the hashBytes parameter of CopyCatalogHash, so the hash is read with a single native
    /// call.
    /// </summary>
    internal uint HashBytes;
}

internal struct NativeContentEntryInfo
{
    /// <summary>
    /// The four *Bytes fields pair with CopyCatalogEntryText selectors 1 to 4, in the order listed
    /// there.
    /// </summary>
    internal long Id;
    internal uint Flags;
    internal uint ContentTypeBytes;
    internal uint ContentKeyBytes;
    internal uint DisplayNameBytes;
    internal uint GameContentPathBytes;
}

internal struct NativeMapWorldSample
{
    internal int HeightMillimeters;
    internal uint PartitionId;
    /// <summary>
    /// Sequential layout pads after the two bytes, so the struct size rounds up to a multiple of
    /// its 4-byte fields.
    /// </summary>
    internal byte TerrainClass;
    internal byte Flags;
}

internal struct NativeMapCacheStats
{
    internal uint HeightEntries;
    internal uint TerrainEntries;
    internal ulong HeightHits;
    internal ulong HeightMisses;
    internal ulong TerrainHits;
    internal ulong TerrainMisses;
}

internal struct NativeMapWorldObject
{
    internal ulong Id;
    internal ulong DefinitionId;
    internal long WorldXMillimeters;
    internal long WorldYMillimeters;
    internal long WorldZMillimeters;
    internal uint PartitionId;
    internal uint Flags;
}

internal struct NativeMapPrefetchResult
{
    internal uint RequestedPartitions;
    internal uint HeightLoaded;
    internal uint TerrainLoaded;
    internal uint CacheHeightEntries;
    internal uint CacheTerrainEntries;
}

internal struct NativeMapWaterSample
{
    internal long SurfaceYMillimeters;
    internal long DepthMillimeters;
    internal ulong WaterBodyId;
    /// <summary>
    /// Sequential layout leaves padding after this byte so Flags starts on a 4-byte boundary,
    /// matching natural C alignment.
    /// </summary>
    internal byte TerrainClass;
    internal uint Flags;
    internal int FlowXMilli;
    internal int FlowZMilli;
}

internal struct NativeMapWorldObjectStreamEvent
{
    /// <summary>
    /// The embedded object begins with a ulong, so padding follows this uint to keep that field
    /// 8-byte aligned.
    /// </summary>
    internal uint EventKind;
    internal NativeMapWorldObject Object;
}

internal struct NativeMapStreamInfo
{
    internal uint CenterPartitionId;
    internal uint ActivePartitions;
    internal uint PreloadPartitions;
}

internal struct NativeMapHeightGridRequest
{
    /// <summary>
    /// Origin and step are world millimetres; Width and Height are counts, not distances.
    /// </summary>
    internal long OriginXMillimeters;
    internal long OriginZMillimeters;
    internal long StepXMillimeters;
    internal long StepZMillimeters;
    internal uint Width;
    internal uint Height;
}

internal struct NativeMapBoundsQuery
{
    internal long MinXMillimeters;
    internal long MinZMillimeters;
    internal long MaxXMillimeters;
    internal long MaxZMillimeters;
}

internal struct NativeMapStreamRequest
{
    internal long WorldXMillimeters;
    internal long WorldZMillimeters;
    internal int DirectionXMilli;
    internal int DirectionZMilli;
}

internal struct NativeMapPrefetchRequest
{
    internal long WorldXMillimeters;
    internal long WorldZMillimeters;
    internal int DirectionXMilli;
    internal int DirectionZMilli;
    /// <summary>
    /// These two are ushort, unlike the matching stream request, so the struct layout differs even
    /// though its first four fields are the same.
    /// </summary>
    internal ushort RadiusPartitions;
    internal ushort ForwardPartitions;
}

#pragma warning restore CS0649

/// <summary>
/// P/Invoke surface of the native map package and content catalog. Calls return the native status
/// (0 ok, -2 not found, -5 buffer too small); texts are UTF-8 with an explicit length.
/// </summary>
internal static class NativeWorldContentInterop
{
    /// <summary>
    /// Every import below binds to this one native library, so renaming it moves all entry points
    /// at once.
    /// </summary>
    private const string Library = "alteren_network";
    /// <summary>
    /// EnsureAbi compares the library's reported version with this value; it has to change together
    /// with the struct mirrors and signatures in this file.
    /// </summary>
    private const uint ExpectedAbiVersion = 34;

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern uint alteren_net_abi_version();

    /// <summary>
    /// This is the only version check here; every other call assumes the library's layouts match
    /// the mirrors above.
    /// </summary>
    internal static void EnsureAbi()
    {
        uint actual = alteren_net_abi_version();
        // A mismatch throws with both numbers in the text; a reported 33, for instance, gives
        // "…version 33; expected 34."
        if (actual != ExpectedAbiVersion)
            throw new InvalidOperationException(
                "Unsupported alteren_network ABI version " + actual + "; expected " + ExpectedAbiVersion + ".");
    }

    /// <summary>
    /// Every non-zero status throws, including -2 and -5, so a caller that treats not-found as
    /// normal must check the status before calling this.
    /// </summary>
    internal static void ThrowIfError(int status, string operation)
    {
        if (status != 0)
            throw new InvalidOperationException("Native " + operation + " failed with status " + status + ".");
    }

    /// <summary>
    /// The path travels as UTF-8 bytes with an explicit length. A refusal code comes back in
    /// reason, and the handle is what every other catalog call takes.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_catalog_open")]
    internal static extern int CatalogOpen(
        [In] byte[] utf8Path,
        UIntPtr length,
        out ulong handle,
        out uint reason);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_catalog_get_info")]
    internal static extern int CatalogGetInfo(ulong handle, out NativeContentCatalogInfo info);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_catalog_get_entry")]
    internal static extern int CatalogGetEntry(ulong handle, uint index, out NativeContentEntryInfo info);

    /// <summary>
    /// Returns the status raw, so a missing id comes back as -2 rather than an exception.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_catalog_find_id")]
    internal static extern int CatalogFindId(ulong handle, long id, out uint index);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_catalog_find_key")]
    internal static extern int CatalogFindKey(ulong handle, [In] byte[] utf8Key, UIntPtr length, out uint index);

    /// <summary>
    /// The handle must not be passed to any catalog call after this.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_catalog_close")]
    internal static extern int CatalogClose(ulong handle);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int alteren_net_catalog_copy_hash(
        ulong handle,
        [Out] byte[] output,
        UIntPtr capacity,
        out UIntPtr outputLength);

    /// <summary>Selector 1 content type, 2 content key, 3 display name, 4 game content path.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int alteren_net_catalog_copy_entry_text(
        ulong handle,
        uint index,
        int selector,
        [Out] byte[] output,
        UIntPtr capacity,
        out UIntPtr outputLength);

    /// <summary>
    /// The caller's hashBytes becomes the buffer size directly, so a non-zero hint needs one native
    /// call and no preflight.
    /// </summary>
    internal static string CopyCatalogHash(ulong handle, uint hashBytes) =>
        CopyText(
            (byte[] o, UIntPtr c, out UIntPtr l) =>
                alteren_net_catalog_copy_hash(handle, o, c, out l),
            hashBytes,
            "copy catalog hash");

    /// <summary>
    /// The selector passes through unchanged, and bytes should be the matching *Bytes field of the
    /// entry, e.g. selector 3 with DisplayNameBytes.
    /// </summary>
    internal static string CopyCatalogEntryText(ulong handle, uint index, int selector, uint bytes) =>
        CopyText(
            (byte[] o, UIntPtr c, out UIntPtr l) =>
                alteren_net_catalog_copy_entry_text(handle, index, selector, o, c, out l),
            bytes,
            "copy catalog entry text");

    /// <summary>
    /// Same shape as CatalogOpen: a UTF-8 root with its length, a handle out, and a refusal code in
    /// reason.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_open")]
    internal static extern int MapOpen([In] byte[] utf8Root, UIntPtr length, out ulong handle, out uint reason);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_get_info")]
    internal static extern int MapGetInfo(ulong handle, out NativeMapPackageInfo info);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_get_file_info")]
    internal static extern int MapGetFileInfo(ulong handle, uint index, out NativeMapFileInfo info);

    /// <summary>
    /// Resolves a partition and artifact kind to a file index, which the index-based file calls
    /// then use.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_find_partition_file")]
    internal static extern int MapFindPartitionFile(
        ulong handle,
        uint partitionId,
        uint artifactKind,
        out uint index);

    /// <summary>ok is non-zero when the file on disk matches its size and SHA-256.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_verify_file")]
    internal static extern int MapVerifyFile(ulong handle, uint index, out uint ok);

    /// <summary>
    /// count gives the native side the length of the caller's array; the height, terrain, world and
    /// water samplers all read the same request struct.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_sample_height_grid")]
    internal static extern int MapSampleHeightGrid(
        ulong handle,
        ref NativeMapHeightGridRequest request,
        [Out] int[] heights,
        UIntPtr count);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_sample_terrain_grid")]
    internal static extern int MapSampleTerrainGrid(
        ulong handle,
        ref NativeMapHeightGridRequest request,
        [Out] byte[] classes,
        UIntPtr count);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_sample_world_grid")]
    internal static extern int MapSampleWorldGrid(
        ulong handle,
        ref NativeMapHeightGridRequest request,
        [Out] NativeMapWorldSample[] samples,
        UIntPtr count);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_sample_water_grid")]
    internal static extern int MapSampleWaterGrid(
        ulong handle,
        ref NativeMapHeightGridRequest request,
        [Out] NativeMapWaterSample[] samples,
        UIntPtr count);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_get_cache_stats")]
    internal static extern int MapGetCacheStats(ulong handle, out NativeMapCacheStats stats);

    /// <summary>
    /// Only X and Z select a partition; height plays no part in the lookup.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_partition_at")]
    internal static extern int MapPartitionAt(
        ulong handle,
        long worldXMillimeters,
        long worldZMillimeters,
        out uint partitionId);

    /// <summary>
    /// Counting pass of the world-object query: a null buffer of capacity 0 reports the total.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_query_world_objects")]
    internal static extern int MapQueryWorldObjectsCount(
        ulong handle,
        ref NativeMapBoundsQuery query,
        IntPtr buffer,
        UIntPtr capacity,
        out UIntPtr count);

    /// <summary>
    /// Same native entry as the counting pass, declared again with a typed array so the results
    /// marshal straight into managed structs.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_query_world_objects")]
    internal static extern int MapQueryWorldObjects(
        ulong handle,
        ref NativeMapBoundsQuery query,
        [Out] NativeMapWorldObject[] buffer,
        UIntPtr capacity,
        out UIntPtr count);

    /// <summary>
    /// Writes up to capacity events and reports the written number in count, and the partition
    /// summary in info.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_stream_update")]
    internal static extern int MapStreamUpdate(
        ulong handle,
        ref NativeMapStreamRequest request,
        [Out] NativeMapWorldObjectStreamEvent[] events,
        UIntPtr capacity,
        out NativeMapStreamInfo info,
        out UIntPtr count);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_stream_reset")]
    internal static extern int MapStreamReset(ulong handle);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_stream_prefetch")]
    internal static extern int MapStreamPrefetch(
        ulong handle,
        ref NativeMapStreamRequest request,
        out NativeMapPrefetchResult result);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_prefetch")]
    internal static extern int MapPrefetch(
        ulong handle,
        ref NativeMapPrefetchRequest request,
        out NativeMapPrefetchResult result);

    /// <summary>
    /// Releases the map handle; the handle must not be passed to any map call afterwards.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "alteren_net_map_close")]
    internal static extern int MapClose(ulong handle);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int alteren_net_map_copy_world_checksum(
        ulong handle,
        [Out] byte[] output,
        UIntPtr capacity,
        out UIntPtr outputLength);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int alteren_net_map_copy_package_checksum(
        ulong handle,
        [Out] byte[] output,
        UIntPtr capacity,
        out UIntPtr outputLength);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int alteren_net_map_copy_generator_build(
        ulong handle,
        [Out] byte[] output,
        UIntPtr capacity,
        out UIntPtr outputLength);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int alteren_net_map_copy_file_path(
        ulong handle,
        uint index,
        [Out] byte[] output,
        UIntPtr capacity,
        out UIntPtr outputLength);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int alteren_net_map_copy_file_sha256(
        ulong handle,
        uint index,
        [Out] byte[] output,
        UIntPtr capacity,
        out UIntPtr outputLength);

    /// <summary>
    /// No length hint is known here, so CopyText makes a sizing call before the real copy. The next
    /// two helpers do the same.
    /// </summary>
    internal static string CopyMapWorldChecksum(ulong handle) =>
        CopyText(
            (byte[] o, UIntPtr c, out UIntPtr l) =>
                alteren_net_map_copy_world_checksum(handle, o, c, out l),
            0,
            "copy map world checksum");

    internal static string CopyMapPackageChecksum(ulong handle) =>
        CopyText(
            (byte[] o, UIntPtr c, out UIntPtr l) =>
                alteren_net_map_copy_package_checksum(handle, o, c, out l),
            0,
            "copy map package checksum");

    internal static string CopyMapGeneratorBuild(ulong handle) =>
        CopyText(
            (byte[] o, UIntPtr c, out UIntPtr l) =>
                alteren_net_map_copy_generator_build(handle, o, c, out l),
            0,
            "copy map generator build");

    /// <summary>
    /// pathBytes comes from NativeMapFileInfo.PathBytes for the same index, so no sizing call is
    /// needed.
    /// </summary>
    internal static string CopyMapFilePath(ulong handle, uint index, uint pathBytes) =>
        CopyText(
            (byte[] o, UIntPtr c, out UIntPtr l) =>
                alteren_net_map_copy_file_path(handle, index, o, c, out l),
            pathBytes,
            "copy map file path");

    internal static string CopyMapFileSha256(ulong handle, uint index, uint sha256Bytes) =>
        CopyText(
            (byte[] o, UIntPtr c, out UIntPtr l) =>
                alteren_net_map_copy_file_sha256(handle, index, o, c, out l),
            sha256Bytes,
            "copy map file sha256");

    /// <summary>
    /// Common shape of every native text copy once the handle and index are captured by the lambda.
    /// </summary>
    private delegate int CopyTextCall(byte[] output, UIntPtr capacity, out UIntPtr outputLength);

    /// <summary>
    /// Copies native UTF-8 text. Without a length hint a zero-capacity call first asks for the
    /// length (0 or -5 with the length set), as NativeContentCore does for plan texts.
    /// </summary>
    private static string CopyText(CopyTextCall copy, uint expectedLength, string operation)
    {
        // A hint above int.MaxValue throws OverflowException before any allocation.
        int capacity = checked((int)expectedLength);
        // Zero means no length is known, so the required length is asked for first.
        if (capacity == 0)
        {
            // An empty array with capacity 0 lets the native side report the needed length without
            // writing anything.
            int preflight = copy(Array.Empty<byte>(), UIntPtr.Zero, out UIntPtr needed);
            // Both 0 and -5 (buffer too small) carry a usable length here; any other status
            // throws.
            if (preflight != 0 && preflight != -5) ThrowIfError(preflight, operation);
            capacity = checked((int)needed.ToUInt64());
        }
        // The buffer is exactly the hinted or reported size.
        var output = new byte[capacity];
        // The array length is passed as the capacity, and a non-zero status throws with the
        // operation's name.
        ThrowIfError(copy(output, new UIntPtr((uint)output.Length), out UIntPtr written), operation);
        // Only the bytes actually written are decoded. For example, with capacity 64 and 40 bytes
        // written, the text is built from the first 40.
        return Encoding.UTF8.GetString(output, 0, checked((int)written.ToUInt64()));
    }
}
