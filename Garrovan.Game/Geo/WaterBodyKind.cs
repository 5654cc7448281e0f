/*
 * Water body kinds for Geo. The WorldEnvironment enum of the same name uses different numbers.
 */
namespace Garrovan.Game.Geo
{
    public enum WaterBodyKind : int
    {
        Ocean = 0,
        Lake = 1,
        River = 2,
        Pool = 3,
        Fresh = 4
    }
}
