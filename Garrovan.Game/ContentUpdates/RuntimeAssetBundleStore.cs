/*
 * Loads downloaded AssetBundles from channel folders and caches them by normalized full path, so
 * each file is loaded at most once. Before reading from disk, Load reuses any bundle Unity already
 * has loaded under a matching name instead of loading another copy. TryGetLoaded only consults the
 * cache. UnloadAll unloads every cached bundle and empties the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Garrovan.Game.ContentUpdates
{
    /// <summary>
    /// Runtime-downloaded AssetBundle owner. Keeps manifest-tracked bundles loaded
    /// after startup without installing them into StreamingAssets, ApplicationSupport,
    /// or macOS .app/Contents.
    /// </summary>
    public static class RuntimeAssetBundleStore
    {
        /// <summary>
        /// Unity's overloaded == makes an unloaded bundle compare equal to null, so stale entries
        /// can be spotted and dropped.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> Loaded =
            new Dictionary<string, AssetBundle>(
                StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadResourceBundle(string relativePath)
        {
            return Load("resources", relativePath);
        }

        public static AssetBundle Load(string channel, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(channel)
                || string.IsNullOrWhiteSpace(relativePath))
            {
                return null;
            }
            // An IOException from FilePath, raised for a path that leaves the channel root, is not
            // caught and reaches the caller.
            var path = ContentUpdatePaths.FilePath(channel, relativePath);
            // Forward slashes give one key for both slash spellings of the same path. The comparer
            // ignores case as well.
            var key = NormalizePath(path);
            if (Loaded.TryGetValue(key, out var loaded))
            {
                // A bundle unloaded elsewhere compares to null here. Its entry is removed and
                // loading continues below.
                if (loaded != null)
                    return loaded;
                Loaded.Remove(key);
            }
            if (!File.Exists(path))
                return null;

            // Matching accepts the name with or without its extension. For example,
            // "pack-surfaces.bundle" matches a loaded bundle named "pack-surfaces.bundle" or
            // "pack-surfaces", and the first match is cached.
            var bundleName = Path.GetFileName(relativePath);
            foreach (var existing in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (existing == null)
                    continue;
                var name = existing.name ?? string.Empty;
                if (string.Equals(name, bundleName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name,
                        Path.GetFileNameWithoutExtension(bundleName),
                        StringComparison.OrdinalIgnoreCase))
                {
                    Loaded[key] = existing;
                    return existing;
                }
            }

            // A null result is not cached, so the next Load call tries the file again.
            var bundle = AssetBundle.LoadFromFile(path);
            if (bundle != null)
                Loaded[key] = bundle;
            return bundle;
        }

        /// <summary>
        /// Never loads anything. It reports only cached, still-live bundles and prunes a stale
        /// entry it finds.
        /// </summary>
        public static bool TryGetLoaded(
            string channel,
            string relativePath,
            out AssetBundle bundle)
        {
            bundle = null;
            if (string.IsNullOrWhiteSpace(channel)
                || string.IsNullOrWhiteSpace(relativePath))
            {
                return false;
            }
            var key = NormalizePath(
                ContentUpdatePaths.FilePath(channel, relativePath));
            if (!Loaded.TryGetValue(key, out bundle) || bundle == null)
            {
                Loaded.Remove(key);
                bundle = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The argument goes straight to AssetBundle.Unload. Passing true also destroys objects
        /// already loaded from those bundles.
        /// </summary>
        public static void UnloadAll(bool unloadLoadedObjects)
        {
            foreach (var bundle in Loaded.Values)
            {
                if (bundle != null)
                    bundle.Unload(unloadLoadedObjects);
            }
            Loaded.Clear();
        }

        private static string NormalizePath(string path)
        {
            return Path.GetFullPath(path).Replace('\\', '/');
        }
    }
}
