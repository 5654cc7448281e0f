/*
 * Validates surface definitions into a catalog keyed by one-byte ids and builds that catalog from
 * JSON text. SurfaceCatalogJson.Parse reads the text into a private serializable shape and rejects
 * empty input or an empty surfaces array. It then hands the rest to the constructor, which checks
 * every entry and the default id before anything is stored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garrovan.Game.Geo
{
    /// <summary>
    /// Surface definitions by terrain-class id (one byte, 0..255) with the id used for samples
    /// that name no surface.
    /// </summary>
    public sealed class SurfaceCatalog
    {
        public IReadOnlyList<SurfaceDefinition> Surfaces { get; }
        public int DefaultSurfaceId { get; }

        public SurfaceCatalog(IEnumerable<SurfaceDefinition> surfaces, int defaultSurfaceId)
        {
            if (surfaces == null) throw new ArgumentNullException(nameof(surfaces));
            var list = new List<SurfaceDefinition>();
            var ids = new HashSet<int>();
            foreach (SurfaceDefinition surface in surfaces)
            {
                if (surface == null)
                    throw new InvalidOperationException("Surface catalog contains a null surface.");
                // Ids must fit one byte, so an id of 256 or -1 stops construction.
                if (surface.id < 0 || surface.id > 255)
                    throw new InvalidOperationException($"Surface id {surface.id} is outside 0..255.");
                // HashSet.Add returns false on a repeat, so a second entry with the same id throws
                // instead of replacing the first.
                if (!ids.Add(surface.id))
                    throw new InvalidOperationException($"Surface id {surface.id} is defined twice.");
                list.Add(surface);
            }

            // This check runs after the loop because it needs the full id set. An empty input
            // always fails here.
            if (!ids.Contains(defaultSurfaceId))
                throw new InvalidOperationException($"Default surface id {defaultSurfaceId} is not in the catalog.");
            Surfaces = list;
            DefaultSurfaceId = defaultSurfaceId;
        }
    }

    /// <summary>
    /// Reads the legacy surface_catalog file:
    /// { "default_surface_id": 0, "surfaces": [ SurfaceDefinition, ... ] }.
    /// </summary>
    public static class SurfaceCatalogJson
    {
        /// <summary>
        /// JsonUtility fills only [Serializable] types and matches fields by name, so these
        /// snake_case names must equal the JSON keys. A missing default_surface_id stays 0.
        /// </summary>
        [Serializable]
        private sealed class Document
        {
            public int default_surface_id;
            public SurfaceDefinition[] surfaces;
        }

        public static SurfaceCatalog Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                throw new InvalidOperationException("Surface catalog is empty.");
            Document document = JsonUtility.FromJson<Document>(json);
            if (document?.surfaces == null || document.surfaces.Length == 0)
                throw new InvalidOperationException("Surface catalog has no surfaces.");
            return new SurfaceCatalog(document.surfaces, document.default_surface_id);
        }
    }
}
