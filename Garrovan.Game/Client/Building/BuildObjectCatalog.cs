namespace Garrovan.Game.Client.Building
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// One placeable object: the id the placed object is named after, the name the build window
    /// shows (a localization key or literal text), and the prefab placed (without one a bare
    /// object stands in).
    /// </summary>
    [Serializable]
    public sealed class BuildObjectDefinition
    {
        public string id;
        public string displayName;
        public GameObject prefab;
    }

    /// <summary>
    /// The objects the player build window offers.
    /// </summary>
    public sealed class BuildObjectCatalog : ScriptableObject
    {
        public const string ResourcePath = "BuildObjectCatalog";

        [SerializeField] private List<BuildObjectDefinition> objects = new List<BuildObjectDefinition>();

        public IReadOnlyList<BuildObjectDefinition> Objects => this.objects;

        /// <summary>
        /// The catalog asset at <see cref="ResourcePath"/> in Resources; without one, a catalog
        /// made here with the basic objects.
        /// </summary>
        public static BuildObjectCatalog LoadOrCreateRuntime()
        {
            var asset = Resources.Load<BuildObjectCatalog>(ResourcePath);
            if (asset != null)
            {
                return asset;
            }

            var catalog = CreateInstance<BuildObjectCatalog>();
            catalog.name = "RuntimeBuildObjectCatalog";
            catalog.objects.Add(
                new BuildObjectDefinition { id = "crate", displayName = "build.object.crate" });
            catalog.objects.Add(
                new BuildObjectDefinition { id = "fence", displayName = "build.object.fence" });
            catalog.objects.Add(
                new BuildObjectDefinition { id = "campfire", displayName = "build.object.campfire" });
            return catalog;
        }
    }
}
