namespace Alteren.Protocol;

/// <summary>Why the native content verifier refused a manifest; 0 when it did not.</summary>
public enum NativeContentManifestReason : uint
{
    None = 0,
    InvalidJson = 1,
    UnsupportedSchema = 2,
    ChannelMismatch = 3,
    MissingVersion = 4,
    InvalidFileEntry = 5,
    UnsafePath = 6,
    DuplicatePath = 7,
    InvalidSha256 = 8,
    TooLarge = 9,
}

public enum NativeMapOpenReason : uint
{
    None = 0,
    NotFound = 1,
    InvalidManifest = 2,
    UnsupportedVersion = 3,
    ChecksumMismatch = 4,
    IoError = 5,
}

public enum NativeContentCatalogOpenReason : uint
{
    None = 0,
    NotFound = 1,
    InvalidFormat = 2,
    UnsupportedVersion = 3,
    IoError = 4,
}

public enum NativeMapArtifactKind : uint
{
    Unknown = 0,
    Height = 1,
    TerrainClass = 2,
    WorldObjects = 3,
    Water = 4,
}

public enum NativeMapEncoding : uint
{
    Raw = 0,
    Deflate = 1,
}

[Flags]
public enum NativeContentEntryFlags : uint
{
    None = 0,
    Enabled = 0x1,
    Deprecated = 0x2,
}

[Flags]
public enum NativeWorldObjectFlags : uint
{
    None = 0,
}

[Flags]
public enum NativeWaterFlags : uint
{
    None = 0,
    Present = 0x1,
    FreshWater = 0x2,
}

public enum NativeWorldObjectStreamEventKind : uint
{
    Entered = 0,
    Left = 1,
}
