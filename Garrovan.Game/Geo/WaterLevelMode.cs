/*
 * Three water level modes with fixed numbers: Flat 0, Procedural 1, External 2.
 */
namespace Garrovan.Game.Geo
{
    public enum WaterLevelMode : int
    {
        Flat = 0,
        Procedural = 1,
        External = 2
    }
}
