/*
 * Keeps the visible player where it was when a soft correction moves the simulation, then lets
 * that gap shrink to nothing. Each soft correction adds the jump to offset. LateUpdate halves the
 * offset every offsetHalfLife seconds, and ApplyOffset writes it onto the rig's presentation root.
 * A hard correction or ClearCorrection drops the offset at once.
 */
using UnityEngine;

namespace Garrovan.Game.Client.Player.Presentation
{
    /// <summary>
    /// Eases soft network corrections on screen: the rig's presentation root keeps the old
    /// position as an offset that decays, while the simulation position has already moved.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LocalPlayerCorrectionPresentation : MonoBehaviour, INetworkCorrectionPresentation
    {
        /// <summary>
        /// Seconds for the offset to halve; with 0.08, a 16 ms frame scales it by 0.5^0.2, about
        /// 0.87.
        /// </summary>
        [SerializeField, Min(0.01f)] private float offsetHalfLife = 0.08f;

        private PlayerPresentationRig rig;
        private Vector3 offset;

        public void ApplySimulationCorrection(
            Vector3 previousSimulationPosition,
            Vector3 correctedSimulationPosition,
            bool hard)
        {
            if (hard)
            {
                ClearCorrection();
                return;
            }

            // Successive soft corrections add up, and the sign puts the root back at the old spot:
            // moving from (0,0,0) to (0.3,0,0) leaves an offset of (-0.3,0,0).
            offset += previousSimulationPosition - correctedSimulationPosition;
            ApplyOffset();
        }

        public void ClearCorrection()
        {
            offset = Vector3.zero;
            ApplyOffset();
        }

        private void LateUpdate()
        {
            if (offset == Vector3.zero) return;
            offset *= Mathf.Pow(0.5f, Time.deltaTime / offsetHalfLife);
            // Below 1 mm the offset snaps to zero, so later frames return early and stop writing
            // the transform.
            if (offset.sqrMagnitude < 0.000001f) offset = Vector3.zero;
            ApplyOffset();
        }

        private void ApplyOffset()
        {
            if (rig == null) rig = GetComponent<PlayerPresentationRig>();
            Transform root = rig != null ? rig.PresentationRoot : null;
            if (root == null) return;
            // The offset is a world-space vector, so it is turned into the parent's local frame
            // before being used as localPosition.
            root.localPosition = root.parent != null ? Quaternion.Inverse(root.parent.rotation) * offset : offset;
        }
    }
}
