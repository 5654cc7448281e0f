namespace Garrovan.Game.Client.Building
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using Object = UnityEngine.Object;

    /// <summary>
    /// Places, moves and removes build objects on this client only, as children of the given root.
    /// </summary>
    public sealed class LocalBuildPlacementGateway
    {
        private readonly Transform placedRoot;

        public LocalBuildPlacementGateway(Transform placedRoot)
        {
            this.placedRoot = placedRoot ?? throw new ArgumentNullException(nameof(placedRoot));
        }

        /// <summary>
        /// The placed objects in the order they were placed.
        /// </summary>
        public IReadOnlyList<Transform> PlacedObjects
        {
            get
            {
                var placed = new List<Transform>(this.placedRoot.childCount);
                for (var i = 0; i < this.placedRoot.childCount; i++)
                {
                    placed.Add(this.placedRoot.GetChild(i));
                }

                return placed;
            }
        }

        /// <summary>
        /// Creates the object (its prefab, else a bare object) named after the definition's id, at
        /// the given world position and rotation.
        /// </summary>
        public Transform Place(BuildObjectDefinition definition, Vector3 position, Quaternion rotation)
        {
            var placed = definition.prefab != null ? Object.Instantiate(definition.prefab) : new GameObject();
            placed.name = definition.id;
            placed.transform.SetParent(this.placedRoot, false);
            placed.transform.SetPositionAndRotation(position, rotation);
            return placed.transform;
        }

        public void Move(Transform placed, Vector3 position, Quaternion rotation)
        {
            placed.SetPositionAndRotation(position, rotation);
        }

        /// <summary>
        /// Detaches the object at once, so it leaves <see cref="PlacedObjects"/> before the engine
        /// destroys it at the end of the frame.
        /// </summary>
        public void Remove(Transform placed)
        {
            placed.gameObject.SetActive(false);
            placed.SetParent(null, true);
            Object.Destroy(placed.gameObject);
        }
    }
}
