/*
 * Holds one loaded geo package: the parsed manifest and surface catalog, plus raw heightmap and
 * terrain bytes, all set once through the constructor.
 */
namespace Garrovan.Game.Geo {
    public sealed class GeoPackage {
        public GeoManifest Manifest { get; }
        public byte[] HeightmapPng { get; }
        public SurfaceCatalog SurfaceCatalog { get; }
        public byte[] TerrainJson { get; }
        public GeoPackage(GeoManifest manifest, byte[] heightmap, SurfaceCatalog catalog, byte[] terrainJson) { Manifest = manifest; HeightmapPng = heightmap; SurfaceCatalog = catalog; TerrainJson = terrainJson; }
    }
}
