using UnityEngine;

namespace Garrovan.Game.Geo
{
    /// <summary>
    /// World-generation settings shared by terrain and water: an optional fixed seed and the
    /// water profile.
    /// </summary>
    [CreateAssetMenu(
        menuName = "Garrovan Game/Geo/Terrain Generation Profile",
        fileName = "TerrainGenerationProfile")]
    public sealed class TerrainGenerationProfile : ScriptableObject
    {
        [Tooltip("0 keeps the seed derived from the location and version.")]
        [SerializeField] private int seed;

        public WaterProfile water;

        public int ResolveSeed(int fallbackSeed) => seed != 0 ? seed : fallbackSeed;
    }
}
