using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garrovan.Game.Geo
{
    [Serializable]
    public sealed class SurfacePresentationEntry
    {
        public string textureKey;
        public TerrainLayer layer;
    }

    /// <summary>
    /// Maps a surface's texture key to the TerrainLayer that draws it. The fallback layer is
    /// global layer 0: it draws unknown surfaces and the native fallback key.
    /// </summary>
    [CreateAssetMenu(
        menuName = "Garrovan Game/Geo/Surface Presentation Registry",
        fileName = "SurfacePresentationRegistry")]
    public sealed class SurfacePresentationRegistry : ScriptableObject
    {
        public const string NativeFallbackKey = "__native_fallback__";

        [SerializeField] private TerrainLayer fallbackLayer;
        [SerializeField] private List<SurfacePresentationEntry> entries = new List<SurfacePresentationEntry>();

        public IReadOnlyList<SurfacePresentationEntry> Entries => entries;

        public IReadOnlyList<string> ValidateRegistry()
        {
            var errors = new List<string>();
            if (fallbackLayer == null) errors.Add(name + ": fallback TerrainLayer is not assigned.");
            var keys = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < entries.Count; i++)
            {
                SurfacePresentationEntry entry = entries[i];
                if (entry == null || string.IsNullOrWhiteSpace(entry.textureKey))
                    errors.Add($"{name}: entry {i} has no texture key.");
                else if (!keys.Add(entry.textureKey))
                    errors.Add($"{name}: texture key '{entry.textureKey}' is listed twice.");
                if (entry != null && entry.layer == null)
                    errors.Add($"{name}: entry {i} has no TerrainLayer.");
            }
            return errors;
        }

        /// <summary>
        /// Global layers for a catalog: the fallback first, then each registered layer the catalog
        /// uses, in catalog order. Surfaces whose key (texture_key, else key) is not registered
        /// are left out of the map, so the palette draws them with layer 0.
        /// </summary>
        public TerrainLayer[] BuildTerrainLayers(
            SurfaceCatalog catalog,
            out Dictionary<int, int> layerBySurfaceId)
        {
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));
            var layers = new List<TerrainLayer> { fallbackLayer };
            layerBySurfaceId = new Dictionary<int, int>();
            foreach (SurfaceDefinition surface in catalog.Surfaces)
            {
                string key = string.IsNullOrWhiteSpace(surface.texture_key) ? surface.key : surface.texture_key;
                if (key == NativeFallbackKey)
                {
                    layerBySurfaceId[surface.id] = 0;
                    continue;
                }

                SurfacePresentationEntry entry =
                    entries.Find(candidate => candidate != null && candidate.textureKey == key);
                if (entry == null || entry.layer == null) continue;
                int index = layers.IndexOf(entry.layer);
                if (index < 0)
                {
                    index = layers.Count;
                    layers.Add(entry.layer);
                }
                layerBySurfaceId[surface.id] = index;
            }
            return layers.ToArray();
        }
    }
}
