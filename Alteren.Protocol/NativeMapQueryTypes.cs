/*
 * Holds read-only public copies of native map query results: grid samples, tile-cache counters,
 * world objects and prefetch counts. Each struct has an internal constructor that copies one raw
 * interop record field by field. Only the world object casts a raw value, its flags, to an enum.
 * The rest keep the native numeric types.
 */
using System;

namespace Alteren.Protocol;

/// <summary>
/// One cell of a world-grid sample: height in millimetres, the partition it falls in, and the
/// terrain class and flags as raw bytes.
/// </summary>
public readonly struct NativeWorldSample
{
    internal NativeWorldSample(NativeMapWorldSample value)
    {
        HeightMillimeters = value.HeightMillimeters;
        PartitionId = value.PartitionId;
        TerrainClass = value.TerrainClass;
        Flags = value.Flags;
    }

    public int HeightMillimeters { get; }
    public uint PartitionId { get; }
    public byte TerrainClass { get; }
    public byte Flags { get; }
}

/// <summary>
/// A snapshot of native cache counters at the time of the call. It is not updated later, so newer
/// values need another GetCacheStats call.
/// </summary>
public readonly struct NativeMapTileCacheStats
{
    internal NativeMapTileCacheStats(NativeMapCacheStats value)
    {
        HeightEntries = value.HeightEntries;
        TerrainEntries = value.TerrainEntries;
        HeightHits = value.HeightHits;
        HeightMisses = value.HeightMisses;
        TerrainHits = value.TerrainHits;
        TerrainMisses = value.TerrainMisses;
    }

    public uint HeightEntries { get; }
    public uint TerrainEntries { get; }
    public ulong HeightHits { get; }
    public ulong HeightMisses { get; }
    public ulong TerrainHits { get; }
    public ulong TerrainMisses { get; }
}

/// <summary>
/// Coordinates are signed 64-bit millimetres on all three axes. The flags are cast to
/// NativeWorldObjectFlags without any range check.
/// </summary>
public readonly struct NativeWorldObject
{
    internal NativeWorldObject(NativeMapWorldObject value)
    {
        Id = value.Id;
        DefinitionId = value.DefinitionId;
        WorldXMillimeters = value.WorldXMillimeters;
        WorldYMillimeters = value.WorldYMillimeters;
        WorldZMillimeters = value.WorldZMillimeters;
        PartitionId = value.PartitionId;
        Flags = (NativeWorldObjectFlags)value.Flags;
    }

    public ulong Id { get; }
    public ulong DefinitionId { get; }
    public long WorldXMillimeters { get; }
    public long WorldYMillimeters { get; }
    public long WorldZMillimeters { get; }
    public uint PartitionId { get; }
    public NativeWorldObjectFlags Flags { get; }
}

/// <summary>
/// Returned by both prefetch calls. It reports how many partitions were requested, how many height
/// and terrain loads happened, and the cache entry counts afterwards.
/// </summary>
public readonly struct NativeMapPrefetchStats
{
    internal NativeMapPrefetchStats(NativeMapPrefetchResult value)
    {
        RequestedPartitions = value.RequestedPartitions;
        HeightLoaded = value.HeightLoaded;
        TerrainLoaded = value.TerrainLoaded;
        CacheHeightEntries = value.CacheHeightEntries;
        CacheTerrainEntries = value.CacheTerrainEntries;
    }

    public uint RequestedPartitions { get; }
    public uint HeightLoaded { get; }
    public uint TerrainLoaded { get; }
    public uint CacheHeightEntries { get; }
    public uint CacheTerrainEntries { get; }
}
