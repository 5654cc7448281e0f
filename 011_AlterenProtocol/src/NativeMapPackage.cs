using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Alteren.Protocol;

/// <summary>
/// Immutable managed copy of the native package info, captured once when the package is opened.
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
/// Descriptor for one payload file; path and hash strings are copied out of native memory at
/// construction.
/// </summary>
public readonly struct NativeMapPackageFile
{
    internal NativeMapPackageFile(uint index, NativeMapFileInfo value, string path, string sha256)
    {
        Index = index;
        Bytes = value.Bytes;
        PartitionId = value.PartitionId;
        // Raw native kind and encoding values are cast without range checks, so an unknown value
        // surfaces as an undefined enum member.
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
    /// A partition id of zero marks a file that belongs to the whole package rather than to one
    /// partition.
    /// </summary>
    public bool IsPartitionScoped => PartitionId != 0;
}

public readonly struct NativeContentCatalogMetadata
{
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

/// <summary>
/// Managed snapshot of one catalog entry; the four text fields are copied separately from the
/// native catalog.
/// </summary>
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
    /// Enabled and Deprecated are independent bits, so an entry can report both at once.
    /// </summary>
    public bool Enabled => (Flags & NativeContentEntryFlags.Enabled) != 0;
    public bool Deprecated => (Flags & NativeContentEntryFlags.Deprecated) != 0;
}
