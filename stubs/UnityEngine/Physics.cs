// Part of the engine stand-in: colliders, bodies and the straight-down ray against terrain heights.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    [Flags]
    public enum CollisionFlags { None = 0, Below = 4 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class CharacterController : Collider
    {
        public float height { get; } = 2f;
        public float stepOffset { get; } = 0.3f;
        public float skinWidth { get; } = 0.08f;
        public bool isGrounded { get; private set; }

        // Collides with terrain only: a move that ends at or below the ground ends on it (the pivot
        // is the capsule's foot) and leaves the controller grounded.
        public CollisionFlags Move(Vector3 motion)
        {
            var end = transform.position + motion;
            // Cast from above the higher of start and end, so a fast fall cannot pass the ground.
            var reach = height + stepOffset - motion.y;
            isGrounded = false;
            if (motion.y <= 0f && Physics.Raycast(end + Vector3.up * reach, Vector3.down, out var ground, reach + skinWidth)
                && end.y <= ground.point.y + skinWidth)
            {
                end.y = ground.point.y;
                isGrounded = true;
            }
            transform.position = end;
            return isGrounded ? CollisionFlags.Below : CollisionFlags.None;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public static class Physics
    {
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var found = false;
            foreach (var collider in Object.FindObjectsByType<TerrainCollider>())
            {
                if (collider.Raycast(new Ray(origin, direction), out var hit, maxDistance) && (!found || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
            Raycast(origin, direction, out hitInfo, maxDistance, -1, QueryTriggerInteraction.UseGlobal);
    }

    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera) => new Plane[6];

        // Nothing is culled in the stand-in.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds) => true;
    }
}
