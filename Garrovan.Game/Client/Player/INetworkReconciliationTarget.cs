using UnityEngine;

namespace Garrovan.Game.Client.Player
{
    /// <summary>
    /// Authoritative correction surface. Yaw and action state are intentionally absent: server orientation is
    /// observational remote-object data and must not mutate the local pawn or its input anchor.
    /// </summary>
    public interface INetworkReconciliationTarget
    {
        /// <summary>
        /// hard marks a snap to the corrected position rather than a blend.
        /// </summary>
        void ApplyReconciledSimulationPosition(Vector3 correctedPosition, bool hard);
        void ApplyAuthoritativeVerticalState(float verticalVelocity, bool grounded, bool jumpLatched);
        /// <summary>
        /// Clears motion carried over from before a reset, such as velocity.
        /// </summary>
        void ResetMotionState();
    }
}
