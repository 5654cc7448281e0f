using UnityEngine;

namespace Garrovan.Game.Client.Player
{
    /// <summary>
    /// Owns the capsule motor.
    /// </summary>
    public interface IPlayerLocomotion : IPlayerOrientationSource, INetworkReconciliationTarget, IPlayerMotionSource
    {
        /// <summary>
        /// Locomotion combines orientation, server reconciliation and the motion snapshot in one
        /// component.
        /// </summary>
        PlayerLocomotionState State { get; }
        /// <summary>
        /// Scales movement speed; 1 is unscaled.
        /// </summary>
        void SetSpeedMultiplier(float multiplier);
    }

    /// <summary>
    /// Movement-only view of the locomotion state.
    /// </summary>
    public interface IPlayerMotionSource
    {
        PlayerMotionSnapshot ReadMotionSnapshot();
    }
}
