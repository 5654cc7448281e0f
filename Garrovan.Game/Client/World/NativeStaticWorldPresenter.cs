/*
 * Keeps a set of empty GameObjects matching the native map's static objects near a target.
 * Configure sets the target, and Update then refreshes on an unscaled-time interval. Each refresh
 * queries a square around the target, adds objects not yet placed and destroys ones no longer
 * returned. The placed dictionary, keyed by object id, is the only record of what exists, so each
 * id is created once and kept until a refresh no longer reports it.
 */
using System.Collections.Generic;
using Alteren.Protocol;
using Garrovan.Game.Geo;
using UnityEngine;

namespace Garrovan.Game.Client.World
{
    /// <summary>
    /// Places the installed native map's static world objects around the player and removes those
    /// that fall out of range. Each object is an empty placeholder at its map position, named after
    /// its definition and id; with no map mounted nothing is placed.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NativeStaticWorldPresenter : MonoBehaviour
    {
        [SerializeField, Min(8f)] private float radiusMeters = 160f;
        [SerializeField, Min(0.1f)] private float refreshSeconds = 1f;

        private readonly Dictionary<ulong, GameObject> placed = new Dictionary<ulong, GameObject>();
        private Transform player;
        private Transform objectRoot;
        private float nextRefreshAt;

        public void Configure(Transform target)
        {
            player = target;
            // Zero makes the next Update refresh at once.
            nextRefreshAt = 0f;
        }

        private void Update()
        {
            if (player == null || Time.unscaledTime < nextRefreshAt) return;
            // Unscaled time keeps refreshes running while the game's time scale is zero.
            nextRefreshAt = Time.unscaledTime + refreshSeconds;

            Vector3 center = player.position;
            // The query box is twice the radius on each side in x and z: radius 160 around (1000,
            // y, 500) covers x 840 to 1160 and z 340 to 660.
            NativeWorldObject[] objects = NativeInstalledMap.QueryWorldObjects(
                center.x - radiusMeters,
                center.z - radiusMeters,
                center.x + radiusMeters,
                center.z + radiusMeters);
            var seen = new HashSet<ulong>();
            foreach (NativeWorldObject worldObject in objects)
            {
                seen.Add(worldObject.Id);
                // An id that is already placed, including a repeat within this same query, is left
                // as it is.
                if (placed.ContainsKey(worldObject.Id)) continue;
                if (objectRoot == null)
                {
                    objectRoot = new GameObject("StaticWorldObjects").transform;
                    objectRoot.SetParent(transform, false);
                }
                var placeholder = new GameObject("WorldObject_" + worldObject.DefinitionId + "_" + worldObject.Id);
                placeholder.transform.SetParent(objectRoot, false);
                // Map coordinates are in millimetres, so 12345 becomes 12.345 m; the world
                // position is set after parenting, so the root's transform does not shift it.
                placeholder.transform.position = new Vector3(
                    worldObject.WorldXMillimeters / 1000f,
                    worldObject.WorldYMillimeters / 1000f,
                    worldObject.WorldZMillimeters / 1000f);
                placed[worldObject.Id] = placeholder;
            }

            var gone = new List<ulong>();
            // Removals are gathered first because the dictionary cannot change while it is being
            // enumerated.
            foreach (var entry in placed) if (!seen.Contains(entry.Key)) gone.Add(entry.Key);
            foreach (ulong id in gone)
            {
                // The null check covers placeholders already destroyed elsewhere.
                if (placed[id] != null) Destroy(placed[id]);
                placed.Remove(id);
            }
        }
    }
}
