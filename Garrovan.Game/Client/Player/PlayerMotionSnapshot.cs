/*
 * Carries one frame's motion values to the animator side as an immutable value. The constructor
 * copies each argument into a get-only property, and nothing changes it afterwards. As a readonly
 * struct it is passed and stored by value, so a held snapshot never follows later movement, and a
 * new one must be built whenever the motion changes.
 */
using UnityEngine;

namespace Garrovan.Game.Client.Player
{
    /// <summary>
    /// Presentation-only motion facts for the animator (see PlayerAnimationContract).
    /// </summary>
    public readonly struct PlayerMotionSnapshot
    {
        public PlayerMotionSnapshot(
            Vector3 velocity,
            Vector2 localMoveNormalized,
            float horizontalSpeed,
            float normalizedSpeed,
            float verticalVelocity,
            bool locomotionActive,
            bool sprinting,
            PlayerLocomotionState state)
        {
            Velocity = velocity;
            LocalMoveNormalized = localMoveNormalized;
            HorizontalSpeed = horizontalSpeed;
            NormalizedSpeed = normalizedSpeed;
            VerticalVelocity = verticalVelocity;
            LocomotionActive = locomotionActive;
            Sprinting = sprinting;
            State = state;
        }

        public Vector3 Velocity { get; }
        public Vector2 LocalMoveNormalized { get; }
        public float HorizontalSpeed { get; }
        public float NormalizedSpeed { get; }
        public float VerticalVelocity { get; }
        public bool LocomotionActive { get; }
        public bool Sprinting { get; }
        public PlayerLocomotionState State { get; }
    }
}
