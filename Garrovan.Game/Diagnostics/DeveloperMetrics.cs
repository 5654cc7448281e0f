/*
 * One shared mutable instance holds values for developer displays. Its public fields are read and
 * written directly.
 */
namespace Garrovan.Game.Diagnostics
{
    /// <summary>Small in-memory metrics shared by developer console and local dashboards.</summary>
    public sealed class DeveloperMetrics
    {
        private static readonly DeveloperMetrics instance = new DeveloperMetrics();

        public static DeveloperMetrics Instance => instance;

        public string LocationId = string.Empty;
        public string DataVersion = string.Empty;
        /// <summary>
        /// CurrentSurfaceKey starts as "unknown", while the other strings start empty.
        /// </summary>
        public string CurrentSurfaceKey = "unknown";
        public int CurrentSurfaceId;
        public string CurrentTextureKey = string.Empty;
        public float WaterDepth;
        public bool IsLiquid;
        public bool IsSwimmable;
        public bool IsSlippery;
    }
}
