using Garrovan.Game.Content;
using UnityEngine;

namespace Garrovan.Game.Client.Content
{
    /// <summary>
    /// Finds presentation assets: first by content key in the shipped ServerContentCatalog, then
    /// at a Resources path, else the caller's fallback.
    /// </summary>
    public sealed class ContentAssetResolver
    {
        private const string CatalogPath = "Garrovan/Content/ServerContentCatalog";
        private static ContentAssetResolver shared;
        private ServerContentCatalog catalog;
        private bool catalogLoaded;

        public static ContentAssetResolver Shared => shared ?? (shared = new ContentAssetResolver());

        /// <summary>The shipped catalog, loaded on first use; null when the build has none.</summary>
        public ServerContentCatalog Catalog
        {
            get
            {
                if (!catalogLoaded)
                {
                    catalogLoaded = true;
                    catalog = Resources.Load<ServerContentCatalog>(CatalogPath);
                }

                return catalog;
            }
        }

        public AudioClip ResolveAudio(string contentKey, string resourcesPath, AudioClip fallback)
        {
            if (Catalog != null && Catalog.TryGet(contentKey, out ServerContentEntry entry) &&
                entry.Enabled && entry.PrimaryAsset is AudioClip catalogClip)
            {
                return catalogClip;
            }

            AudioClip resourceClip = string.IsNullOrEmpty(resourcesPath)
                ? null
                : Resources.Load<AudioClip>(resourcesPath);
            return resourceClip != null ? resourceClip : fallback;
        }
    }
}
