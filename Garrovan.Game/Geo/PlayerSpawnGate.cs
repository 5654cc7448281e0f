/*
 * Holds the local player hidden and physically frozen until a standing surface has been verified,
 * then restores what it changed. Close finds a CharacterController and Rigidbody on this object or
 * its parents and every renderer in its children, records their states, and disables or freezes
 * them. Callers then confirm a surface, may check an authoritative position against it or move the
 * player onto it, and finally call Release, which restores the recorded states and raises
 * Released. The states saved by the first Close are the ones Release restores, so repeated Close
 * calls while closed do not overwrite them.
 */
using System;
using UnityEngine;

namespace Garrovan.Game.Geo
{
    /// <summary>Application-level spawn gate for the local player presentation.</summary>
    [DisallowMultipleComponent]
    public sealed class PlayerSpawnGate : MonoBehaviour
    {
        /// <summary>
        /// These saved flags are written by Close and read back by Release.
        /// </summary>
        CharacterController controller;
        bool controllerWasEnabled;
        Rigidbody body;
        bool bodyWasKinematic;
        bool bodyUsedGravity;
        /// <summary>
        /// Used by IsAuthoritativePoseCompatible; replaced by ConfirmVerifiedSurface with a floor
        /// of 0.05 m.
        /// </summary>
        float verifiedPoseTolerance = 0.5f;
        Renderer[] renderers = Array.Empty<Renderer>();
        bool[] rendererStates = Array.Empty<bool>();

        public bool IsClosed { get; private set; }
        public bool HasVerifiedSurface { get; private set; }
        public Vector3 VerifiedStandingPosition { get; private set; }
        public string Reason { get; private set; } = string.Empty;

        public event Action Released;

        public void Close(string reason)
        {
            // The reason is updated even when already closed, but the rest is skipped so the saved
            // states are not replaced with the disabled ones.
            Reason = reason ?? string.Empty;
            if (IsClosed) return;
            // Verification is cleared, so a surface has to be confirmed again after every Close.
            HasVerifiedSurface = false;
            VerifiedStandingPosition = default;
            controller = GetComponent<CharacterController>();
            if (controller == null) controller = GetComponentInParent<CharacterController>();
            controllerWasEnabled = controller != null && controller.enabled;
            if (controller != null) controller.enabled = false;

            body = GetComponent<Rigidbody>();
            if (body == null) body = GetComponentInParent<Rigidbody>();
            if (body != null)
            {
                bodyWasKinematic = body.isKinematic;
                bodyUsedGravity = body.useGravity;
                // Velocities are zeroed before the body becomes kinematic and loses gravity, so it
                // does not keep moving.
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.useGravity = false;
                body.isKinematic = true;
            }

            // Inactive children are included; each renderer's enabled flag is saved at the same
            // index.
            renderers = GetComponentsInChildren<Renderer>(true);
            rendererStates = new bool[renderers.Length];
            for (var i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (renderer == null) continue;
                rendererStates[i] = renderer.enabled;
                renderer.enabled = false;
            }
            IsClosed = true;
            // Pushes the disabled controller and frozen body into the physics scene right away.
            Physics.SyncTransforms();
            Debug.Log($"[SPAWN GATE] CLOSED reason='{Reason}' pose={transform.position}", this);
        }

        public void ConfirmVerifiedSurface(Vector3 standingPosition, float tolerance)
        {
            VerifiedStandingPosition = standingPosition;
            // Does not require the gate to be closed; tolerances below 0.05 m are raised to 0.05
            // m.
            verifiedPoseTolerance = Mathf.Max(0.05f, tolerance);
            HasVerifiedSurface = true;
            Debug.Log($"[SPAWN GATE] VERIFIED surface={VerifiedStandingPosition} tolerance={verifiedPoseTolerance:0.###}m", this);
        }

        /// <summary>
        /// Horizontal XZ distance and vertical distance are each compared with the same tolerance.
        /// With tolerance 0.5 and surface (10,2,10), (10.3,2.2,10.3) gives about 0.42 and 0.2, so
        /// true; (10.4,2,10.4) gives about 0.57, so false.
        /// </summary>
        public bool IsAuthoritativePoseCompatible(Vector3 authoritativePosition)
        {
            if (!HasVerifiedSurface) return false;
            var horizontal = new Vector2(
                authoritativePosition.x - VerifiedStandingPosition.x,
                authoritativePosition.z - VerifiedStandingPosition.z);
            var vertical = Mathf.Abs(authoritativePosition.y - VerifiedStandingPosition.y);
            return horizontal.magnitude <= verifiedPoseTolerance && vertical <= verifiedPoseTolerance;
        }

        public void StagePresentationAtVerifiedSurface()
        {
            // Moves the player only while closed and after a surface was confirmed.
            if (!IsClosed || !HasVerifiedSurface) return;
            transform.position = VerifiedStandingPosition;
            Physics.SyncTransforms();
            Debug.Log($"[SPAWN GATE] STAGED presentation at verified surface={VerifiedStandingPosition}", this);
        }

        public void Release()
        {
            if (!IsClosed) return;
            // Velocities are cleared again before the body's saved kinematic and gravity settings
            // return.
            if (body != null)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = bodyWasKinematic;
                body.useGravity = bodyUsedGravity;
            }
            // The controller is re-enabled only if it was enabled before Close and its object is
            // active.
            if (controller != null && controllerWasEnabled && controller.gameObject.activeInHierarchy)
            {
                controller.enabled = true;
            }
            // Only indices present in both arrays are restored.
            var count = Mathf.Min(renderers.Length, rendererStates.Length);
            for (var i = 0; i < count; i++) if (renderers[i] != null) renderers[i].enabled = rendererStates[i];
            IsClosed = false;
            // Released is raised after every state is restored and the reason has been cleared.
            var reason = Reason;
            Reason = string.Empty;
            Physics.SyncTransforms();
            Released?.Invoke();
            Debug.Log($"[SPAWN GATE] OPEN previousReason='{reason}' pose={transform.position} " +
                      $"controllerEnabled={controller?.enabled ?? false}", this);
        }

        /// <summary>Keeps the player hidden while collision prerequisites are absent.</summary>
        public void KeepClosed(string reason)
        {
            // A null reason keeps the current one; when already closed only the reason changes.
            Reason = reason ?? Reason;
            if (!IsClosed) Close(Reason);
        }
    }
}
