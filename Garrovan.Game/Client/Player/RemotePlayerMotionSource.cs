/*
 * Turns a stream of observed positions for a remote player into a motion snapshot for animation.
 * Each ObserveRenderSample takes the difference from the previous position, smooths the resulting
 * velocity exponentially and rebuilds the snapshot relative to the pawn's yaw. Teleport-sized
 * jumps, zero-time repeats and long gaps reset the velocity to zero instead. ResetFromTransform
 * and SetMovementMode rebuild the snapshot from the transform's yaw, and ReadMotionSnapshot only
 * returns the last result.
 */
using Alteren.Protocol;
using UnityEngine;

namespace Garrovan.Game.Client.Player
{
    /// <summary>
    /// Derives presentation-only speed, strafe, and air facts from observed remote pawn movement.
    /// It deliberately owns no authority state and never writes gameplay or network state.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RemotePlayerMotionSource : MonoBehaviour, IPlayerMotionSource
    {
        [Header("Animation Tuning")]
        [SerializeField, Min(0.1f)] private float referenceRunSpeed = 5.4f;
        [SerializeField, Min(0f)] private float velocityResponse = 18f;
        [SerializeField, Min(0.1f)] private float teleportResetDistance = 4f;
        [SerializeField, Min(0.01f)] private float maxVelocitySampleDelta = 0.15f;
        [SerializeField, Min(0f)] private float idleSpeedThreshold = 0.025f;

        /// <summary>
        /// False until the first reset or sample. The first sample only records a position, because
        /// there is nothing yet to compare it with.
        /// </summary>
        private bool hasSample;
        private Vector3 previousPosition;
        private Vector3 smoothedVelocity;
        private float lastSampleTime;
        private AuthoritativeMovementMode movementMode;
        private PlayerMotionSnapshot snapshot;

        public void ResetFromTransform(AuthoritativeMovementMode mode = AuthoritativeMovementMode.Ground)
        {
            hasSample = true;
            previousPosition = transform.position;
            lastSampleTime = Time.time;
            smoothedVelocity = Vector3.zero;
            movementMode = mode;
            RebuildSnapshot();
        }

        public void ObserveRenderSample(Vector3 position, float yawDegrees, AuthoritativeMovementMode mode)
        {
            var now = Time.time;
            movementMode = mode;
            if (!hasSample)
            {
                hasSample = true;
                previousPosition = position;
                lastSampleTime = now;
                smoothedVelocity = Vector3.zero;
                RebuildSnapshot(yawDegrees);
                return;
            }

            var displacement = position - previousPosition;
            var dt = now - lastSampleTime;
            previousPosition = position;
            lastSampleTime = now;

            // Gaps longer than maxVelocitySampleDelta are treated like teleports, so a stalled
            // stream does not produce one large averaged speed. A zero gap, as with two samples in
            // one frame, would divide by zero.
            if (displacement.sqrMagnitude >= teleportResetDistance * teleportResetDistance ||
                dt <= Mathf.Epsilon || dt > maxVelocitySampleDelta)
            {
                smoothedVelocity = Vector3.zero;
                RebuildSnapshot(yawDegrees);
                return;
            }

            var observedVelocity = displacement / dt;
            // The blend depends on elapsed time, so smoothing stays close to frame-rate
            // independent. With the default 18 and a 1/60 s step, alpha = 1 - e^-0.3 ≈ 0.26, and a
            // response of 0 takes each observed velocity as is.
            var alpha = velocityResponse <= 0f ? 1f : 1f - Mathf.Exp(-velocityResponse * dt);
            smoothedVelocity = Vector3.Lerp(smoothedVelocity, observedVelocity, alpha);

            var horizontal = new Vector2(smoothedVelocity.x, smoothedVelocity.z);
            // Small horizontal drift is snapped to zero, while the vertical component is kept.
            if (horizontal.sqrMagnitude < idleSpeedThreshold * idleSpeedThreshold)
            {
                smoothedVelocity.x = 0f;
                smoothedVelocity.z = 0f;
            }

            RebuildSnapshot(yawDegrees);
        }

        public void SetMovementMode(AuthoritativeMovementMode mode)
        {
            movementMode = mode;
            // Uses the transform's yaw, not the last observed yaw.
            RebuildSnapshot();
        }

        public PlayerMotionSnapshot ReadMotionSnapshot()
        {
            return snapshot;
        }

        private void RebuildSnapshot(float? yawDegrees = null)
        {
            var yaw = yawDegrees ?? transform.eulerAngles.y;
            // Rotating by the inverse yaw expresses velocity relative to facing, with Z forward
            // and X sideways.
            var local = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f)) * smoothedVelocity;
            var horizontal = new Vector2(local.x, local.z);
            var horizontalSpeed = horizontal.magnitude;
            // Example: 2.7 forward with the default 5.4 reference speed gives (0, 0.5) and a
            // normalized speed of 0.5. Faster motion is clamped to length 1.
            var localMoveNormalized = horizontalSpeed > idleSpeedThreshold
                ? Vector2.ClampMagnitude(horizontal / Mathf.Max(referenceRunSpeed, 0.1f), 1f)
                : Vector2.zero;
            // Any mode not listed, Ground included, maps to Grounded.
            var locomotion = movementMode switch
            {
                AuthoritativeMovementMode.Air => PlayerLocomotionState.Airborne,
                AuthoritativeMovementMode.SwimmingSurface => PlayerLocomotionState.SwimmingSurface,
                AuthoritativeMovementMode.SwimmingUnderwater => PlayerLocomotionState.SwimmingUnderwater,
                _ => PlayerLocomotionState.Grounded
            };
            // Only ground movement and surface swimming count as active locomotion, so airborne
            // and underwater do not.
            var locomotionActive = movementMode == AuthoritativeMovementMode.Ground ||
                                   movementMode == AuthoritativeMovementMode.SwimmingSurface;
            snapshot = new PlayerMotionSnapshot(
                smoothedVelocity,
                localMoveNormalized,
                horizontalSpeed,
                Mathf.Clamp01(horizontalSpeed / Mathf.Max(referenceRunSpeed, 0.1f)),
                smoothedVelocity.y,
                locomotionActive,
                false,
                locomotion);
        }
    }
}
