/*
 * Periodically checks a player's height against the terrain and teleports them back up if they
 * have sunk far below it. Until Configure sets a player, FixedUpdate does nothing. Height comes
 * from the streamer when one is given, otherwise from a single Terrain, and each grounded check
 * refreshes a remembered safe position used for recovery.
 */
using UnityEngine;

namespace Garrovan.Game.Geo
{
    public sealed class TerrainPlayerSafety : MonoBehaviour
    {
        [SerializeField] [Min(0.05f)] private float checkInterval = 0.25f;
        [SerializeField] [Min(5f)] private float recoveryDepth = 18f;
        [SerializeField] [Min(0.05f)] private float standingOffset = 0.07f;

        private Transform player;
        private Terrain terrain;
        private ClientTerrainStreamer streamer;
        private float nextCheck;
        private Vector3 lastSafePosition;
        private bool hasSafePosition;

        public void Configure(Transform targetPlayer, Terrain targetTerrain, float offset, ClientTerrainStreamer terrainStreamer = null)
        {
            player = targetPlayer;
            terrain = targetTerrain;
            streamer = terrainStreamer;
            // Enforces the same 0.05 floor as the Inspector attribute, since values from code
            // bypass Min.
            standingOffset = Mathf.Max(0.05f, offset);
            nextCheck = 0f;
            hasSafePosition = false;
        }

        private void FixedUpdate()
        {
            // Throttled by unscaled time, so the check interval does not stretch or shrink with
            // Time.timeScale.
            if (player == null || Time.unscaledTime < nextCheck)
                return;

            nextCheck = Time.unscaledTime + checkInterval;
            var position = player.position;
            float terrainY;
            if (streamer != null)
            {
                if (!streamer.TrySampleHeight(position, out terrainY))
                    return;
            }
            else
            {
                if (terrain == null)
                    return;
                var terrainPosition = terrain.transform.position;
                var terrainSize = terrain.terrainData.size;
                if (position.x < terrainPosition.x || position.x > terrainPosition.x + terrainSize.x ||
                    position.z < terrainPosition.z || position.z > terrainPosition.z + terrainSize.z)
                    return;
                terrainY = terrain.SampleHeight(position) + terrainPosition.y;
            }
            // From half a metre below to 4 above the surface the player counts as grounded and the
            // spot is saved; higher up, as in a jump, nothing is saved.
            if (position.y >= terrainY - 0.5f)
            {
                if (position.y <= terrainY + 4f)
                {
                    lastSafePosition = new Vector3(position.x, terrainY + standingOffset, position.z);
                    hasSafePosition = true;
                }
                return;
            }
            // Only deep falls recover: with terrainY 10 and recoveryDepth 18, a player at y 0 is
            // ignored and one at y -8 or below is moved.
            if (position.y > terrainY - recoveryDepth)
                return;

            var target = hasSafePosition ? lastSafePosition : new Vector3(position.x, terrainY + standingOffset, position.z);
            var controller = player.GetComponent<CharacterController>();
            var controllerEnabled = controller != null && controller.enabled;
            // The CharacterController is switched off while moving, because an enabled controller
            // can override a direct transform change.
            if (controllerEnabled)
                controller.enabled = false;
            player.SetPositionAndRotation(target, player.rotation);
            if (controllerEnabled)
                controller.enabled = true;

            var rigidbody = player.GetComponent<Rigidbody>();
            if (rigidbody != null)
            {
                rigidbody.linearVelocity = Vector3.zero;
                rigidbody.angularVelocity = Vector3.zero;
            }

            // Pushes the new transform into physics now, so queries before the next simulation
            // step see the recovered position.
            Physics.SyncTransforms();
            Debug.LogWarning($"Player recovered above terrain at {target}.", this);
        }
    }
}
