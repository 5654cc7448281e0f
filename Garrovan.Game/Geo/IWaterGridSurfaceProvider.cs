/*
 * Extends single-point water sampling with a call that samples a width-by-height grid from an
 * origin and step sizes into one array.
 */
namespace Garrovan.Game.Geo
{
    /// <summary>Optional contiguous-grid sampling API.</summary>
    public interface IWaterGridSurfaceProvider : IWaterSurfaceProvider
    {
        bool TrySampleGrid(float originX, float originZ, float stepX, float stepZ,
                           int width, int height, out WaterSurfaceSample[] samples);
    }
}
