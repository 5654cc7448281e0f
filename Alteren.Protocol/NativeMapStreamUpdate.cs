/*
 * Holds read-only public copies of native water samples and streaming results. A stream update
 * pairs the centre, active and preload partition counts with the world-object events copied out of
 * the native event buffer. Each event wraps its embedded raw object through NativeWorldObject, so
 * streamed objects have the same shape as objects returned by queries.
 */
using System;

namespace Alteren.Protocol;

public readonly struct NativeWaterSample
{
    internal NativeWaterSample(NativeMapWaterSample value)
    {
        SurfaceYMillimeters = value.SurfaceYMillimeters;
        DepthMillimeters = value.DepthMillimeters;
        WaterBodyId = value.WaterBodyId;
        TerrainClass = value.TerrainClass;
        Flags = (NativeWaterFlags)value.Flags;
        FlowXMilli = value.FlowXMilli;
        FlowZMilli = value.FlowZMilli;
    }

    public long SurfaceYMillimeters { get; }
    public long DepthMillimeters { get; }
    public ulong WaterBodyId { get; }
    public byte TerrainClass { get; }
    public NativeWaterFlags Flags { get; }
    public int FlowXMilli { get; }
    public int FlowZMilli { get; }
    /// <summary>
    /// Water counts as present only when the Present bit is set, whatever the depth or surface
    /// values say.
    /// </summary>
    public bool HasWater => (Flags & NativeWaterFlags.Present) != 0;
}

public readonly struct NativeWorldObjectStreamEvent
{
    internal NativeWorldObjectStreamEvent(NativeMapWorldObjectStreamEvent value)
    {
        Kind = (NativeWorldObjectStreamEventKind)value.EventKind;
        Object = new NativeWorldObject(value.Object);
    }

    public NativeWorldObjectStreamEventKind Kind { get; }
    public NativeWorldObject Object { get; }
}

public readonly struct NativeMapStreamUpdate
{
    internal NativeMapStreamUpdate(
        NativeMapStreamInfo info,
        NativeWorldObjectStreamEvent[] events)
    {
        CenterPartitionId = info.CenterPartitionId;
        ActivePartitions = info.ActivePartitions;
        PreloadPartitions = info.PreloadPartitions;
        // A null events array becomes an empty array, so Events is never null for a constructed
        // update.
        Events = events ?? Array.Empty<NativeWorldObjectStreamEvent>();
    }

    public uint CenterPartitionId { get; }
    public uint ActivePartitions { get; }
    public uint PreloadPartitions { get; }
    public NativeWorldObjectStreamEvent[] Events { get; }
}
