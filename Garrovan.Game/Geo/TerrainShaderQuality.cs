/*
 * Terrain shader quality levels, numbered from Minimal at 0 up to Ultra at 4.
 */
namespace Garrovan.Game.Geo
{
    public enum TerrainShaderQuality : int
    {
        Minimal = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        Ultra = 4
    }
}
