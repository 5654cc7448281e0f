using UnityEngine;

namespace Garrovan.Game.Client.Content
{
    /// <summary>
    /// Finds presentation assets: at a Resources path, else the caller's fallback.
    /// </summary>
    public sealed class ContentAssetResolver
    {
        private static ContentAssetResolver shared;

        public static ContentAssetResolver Shared => shared ?? (shared = new ContentAssetResolver());

        public AudioClip ResolveAudio(string contentKey, string resourcesPath, AudioClip fallback)
        {
            AudioClip resourceClip = string.IsNullOrEmpty(resourcesPath) ? null : Resources.Load<AudioClip>(resourcesPath);
            return resourceClip != null ? resourceClip : fallback;
        }
    }
}
