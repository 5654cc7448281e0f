using UnityEngine;

namespace Garrovan.Game.Geo
{
    /// <summary>
    /// Picks the registry to draw surfaces with: the given one when it validates, else the
    /// registry asset shipped in Resources.
    /// </summary>
    public static class SurfacePresentationRegistryProvider
    {
        public const string ResourcePath = "Garrovan/Geo/SurfacePresentationRegistry";

        private static SurfacePresentationRegistry shipped;

        public static SurfacePresentationRegistry Resolve(SurfacePresentationRegistry preferred, Object context)
        {
            if (preferred != null)
            {
                if (preferred.ValidateRegistry().Count == 0) return preferred;
                Debug.LogWarning("SurfacePresentationRegistry '" + preferred.name + "' is invalid: " +
                                 string.Join("; ", preferred.ValidateRegistry()), context);
            }

            // The loaded asset is kept; it is loaded again only once destroyed.
            if (shipped == null) shipped = Resources.Load<SurfacePresentationRegistry>(ResourcePath);
            return shipped != null && shipped.ValidateRegistry().Count == 0 ? shipped : null;
        }
    }
}
