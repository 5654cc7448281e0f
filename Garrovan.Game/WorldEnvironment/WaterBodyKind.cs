/*
 * Water body kinds for environment state, with 0 meaning Unspecified. The numbers differ from the
 * Geo enum of the same name.
 */
namespace Garrovan.Game.WorldEnvironment
{
    public enum WaterBodyKind : int
    {
        Unspecified = 0,
        River = 1,
        Lake = 2,
        Sea = 3,
        Pond = 4,
        Swamp = 5,
        Artificial = 6
    }
}
