// Part of the engine stand-in: asset bundles. A stand-in bundle is a JSON file
// {"assets": {"<asset name>": {<asset fields>}}}; any other content is an invalid bundle.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Loaded.Where(b => b != null).ToArray();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllBytes(path));
                if (!document.RootElement.TryGetProperty("assets", out var assets) || assets.ValueKind != JsonValueKind.Object) return null;
                var bundle = new AssetBundle { name = Path.GetFileName(path) };
                Loaded.Add(bundle);
                return bundle;
            }
            catch (JsonException)
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
        }

        /// <summary>
        /// The flag is ignored here; in Unity, passing true also destroys every object already
        /// loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            Loaded.Remove(this);
            DestroyImmediate(this);
        }

        internal static void ResetStatics() => Loaded.Clear();
    }
}
