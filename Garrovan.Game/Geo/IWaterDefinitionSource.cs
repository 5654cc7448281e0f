/*
 * Hands out a water definition snapshot when one is available, returning false otherwise.
 */
namespace Garrovan.Game.Geo
{
    public interface IWaterDefinitionSource
    {
        bool TryGetDefinition(out WaterDefinitionSnapshot definition);
    }
}
