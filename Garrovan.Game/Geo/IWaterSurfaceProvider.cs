namespace Garrovan.Game.Geo
{
    /// <summary>
    /// Источник фактического уровня поверхности воды.
    /// </summary>
    public interface IWaterSurfaceProvider
    {
        /// <summary>
        /// Returns false when no water surface exists at the given world X/Z.
        /// </summary>
        bool TrySample(float worldX, float worldZ, out WaterSurfaceSample sample);
    }
}
