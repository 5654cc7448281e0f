/*
 * Weather types with Unspecified at 0, and Clear through Hail numbered 1 to 8 in declaration
 * order.
 */
namespace Garrovan.Game.WorldEnvironment
{
    public enum WeatherKind : int
    {
        Unspecified = 0,
        Clear,
        Cloudy,
        Overcast,
        Rain,
        Storm,
        Snow,
        Blizzard,
        Hail
    }
}
