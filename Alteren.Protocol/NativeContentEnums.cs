/*
 * Numeric codes that the native content and map code reports as plain uint values: refusal
 * reasons, artifact kinds and encodings, bit flags for content entries, world objects and water,
 * and stream event kinds.
 */
namespace Alteren.Protocol;

/// <summary>Why the native content verifier refused a manifest; 0 when it did not.</summary>
public enum NativeContentManifestReason : uint
{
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
    NotFound = 1,
    InvalidManifest = 2,
    UnsupportedVersion = 3,
    ChecksumMismatch = 4,
    IoError = 5,
}

public enum NativeContentCatalogOpenReason : uint
{
}

public enum NativeMapArtifactKind : uint
{
}

public enum NativeMapEncoding : uint
{
}

[Flags]
public enum NativeContentEntryFlags : uint
{
    /// <summary>
    /// Under [Flags] the bits combine, so one entry can be both Enabled and Deprecated (0x3).
    /// </summary>
    Enabled = 0x1,
    Deprecated = 0x2,
}

[Flags]
public enum NativeWorldObjectFlags : uint
{
}

[Flags]
public enum NativeWaterFlags : uint
{
    /// <summary>
    /// Each bit is tested on its own; FreshWater is a separate bit from Present.
    /// </summary>
    Present = 0x1,
    FreshWater = 0x2,
}

public enum NativeWorldObjectStreamEventKind : uint
{
    /// <summary>
    /// Entered and Left name the two ends of a world object's stream presence.
    /// </summary>
    Entered = 0,
    Left = 1,
}
