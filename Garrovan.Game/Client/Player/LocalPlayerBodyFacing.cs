/*
 * Each LateUpdate reads the move input and the movement yaw from sibling components and eases the
 * body's yaw toward the direction of motion. Without input, the body keeps its facing. A
 * presentation discontinuity snaps it straight to the authoritative yaw.
 */
using UnityEngine;

namespace Garrovan.Game.Client.Player
{
    /// <summary>
    /// Turns the visible body (the rig's body root, or this object without a rig) toward the
    /// direction the player moves in. A pose jump snaps it to the given yaw.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LocalPlayerBodyFacing : MonoBehaviour, IPlayerPresentationDiscontinuityHandler, ILocalPlayerOwnedBehaviour
    {
        /// <summary>
        /// Higher values turn faster; this range matches the clamp in ApplyPresentationProfile.
        /// </summary>
        [SerializeField, Range(1f, 40f)] private float bodyRotationSharpness = 12f;

        private IPlayerInputSource input;
        private IPlayerOrientationSource orientation;
        private PlayerPresentationRig rig;

        public void ApplyPresentationProfile(float sharpness)
        {
            bodyRotationSharpness = Mathf.Clamp(sharpness, 1f, 40f);
        }

        public void OnPresentationDiscontinuity(float authoritativeYawDegrees)
        {
            Body.rotation = Quaternion.Euler(0f, authoritativeYawDegrees, 0f);
        }

        private Transform Body
        {
            get
            {
                // The rig is looked up until one is found; without a rig or body root, this
                // object's own transform turns.
                if (rig == null) rig = GetComponent<PlayerPresentationRig>();
                return rig != null && rig.BodyRoot != null ? rig.BodyRoot : transform;
            }
        }

        private void LateUpdate()
        {
            // Missing sources are looked up again every frame until they exist.
            if (input == null) input = GetComponent<IPlayerInputSource>();
            if (orientation == null) orientation = GetComponent<IPlayerOrientationSource>();
            Vector2 move = input != null ? input.ReadFrame().Move : Vector2.zero;
            // The threshold 0.0001 on the squared length means stick input under 0.01 is ignored.
            if (orientation == null || move.sqrMagnitude < 0.0001f) return;

            // Atan2(x, y) measures from forward: a move of (1, 0) adds 90 degrees and a move of
            // (0, -1) adds 180.
            float targetYaw = orientation.MovementYawDegrees + Mathf.Atan2(move.x, move.y) * Mathf.Rad2Deg;
            // The exponential blend keeps turn speed independent of frame rate: sharpness 12 at
            // 1/60 s gives about 0.18, and LerpAngle takes the shorter way round.
            float blend = 1f - Mathf.Exp(-bodyRotationSharpness * Time.deltaTime);
            Body.rotation = Quaternion.Euler(0f, Mathf.LerpAngle(Body.eulerAngles.y, targetYaw, blend), 0f);
        }
    }
}
