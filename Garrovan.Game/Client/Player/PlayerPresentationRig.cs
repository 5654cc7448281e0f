/*
 * Finds a player's presentation hierarchy by child name when serialized references are missing,
 * walking PlayerPresentationRoot, then PlayerBodyRoot, then PlayerModelAnchor. It can also reset
 * that hierarchy's local pose. An assigned reference always wins over the lookup, and a missing
 * anchor falls back to the body root.
 */
using UnityEngine;

namespace Garrovan.Game.Client.Player
{
    /// <summary>
    /// Stable presentation spine for local and remote players.
    /// The root is immutable at runtime; replaceable model prefabs are constrained beneath the body anchor.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerPresentationRig : MonoBehaviour
    {
        [SerializeField] private Transform presentationRoot;
        [SerializeField] private Transform bodyRoot;
        [SerializeField] private Transform modelAnchor;

        public Transform PresentationRoot => presentationRoot;
        public Transform BodyRoot => bodyRoot;
        public Transform ModelAnchor => modelAnchor != null ? modelAnchor : bodyRoot;

        private void Awake()
        {
            ResolveHierarchy();
        }

        public void ResolveHierarchy()
        {
            if (presentationRoot == null)
                presentationRoot = transform.Find("PlayerPresentationRoot");
            if (bodyRoot == null && presentationRoot != null)
                bodyRoot = presentationRoot.Find("PlayerBodyRoot");
            if (modelAnchor == null && bodyRoot != null)
                modelAnchor = bodyRoot.Find("PlayerModelAnchor");
            // Also runs when bodyRoot is null, which leaves the anchor null too.
            if (modelAnchor == null)
                modelAnchor = bodyRoot;
        }

        /// <summary>
        /// Resets only the presentation root's position and rotation and the body root's rotation.
        /// The body root's position and the anchor are left as they are.
        /// </summary>
        public void ResetPresentationPose()
        {
            ResolveHierarchy();
            if (presentationRoot != null)
            {
                presentationRoot.localPosition = Vector3.zero;
                presentationRoot.localRotation = Quaternion.identity;
            }
            if (bodyRoot != null)
            {
                bodyRoot.localRotation = Quaternion.identity;
            }
        }
    }
}
