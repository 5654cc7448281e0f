/*
 * Holds the file name of the surface presentation AssetBundle as a shared constant.
 */
namespace Garrovan.Game.ContentUpdates
{
    public static class ContentPackNames
    {
        public const string SurfacePresentationBundle =
            "pack-surfaces.bundle";
    }
}
