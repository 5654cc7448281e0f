namespace Alteren.Protocol;

/// <summary>
/// Flags byte of a native water sample (shared with the native library's water grid).
/// </summary>
[System.Flags]
public enum NativeWaterFlags : byte
{
    None = 0,
    Present = 1,
    FreshWater = 2
}
