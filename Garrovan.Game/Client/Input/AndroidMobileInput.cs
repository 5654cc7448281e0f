/*
 * Keeps touch input for the local player in static state that any caller can write to or read
 * from. Setters store movement, sprint, look and jump values. Look and jump are drained by their
 * Consume methods, so each is read only once. Deactivating or resetting clears all of them.
 */
using UnityEngine;

namespace Garrovan.Game.Client.Input
{
    public static class AndroidMobileInput
    {
        private static Vector2 lookDelta;
        private static bool jumpQueued;

        public static bool Active { get; private set; }
        public static Vector2 Move { get; private set; }
        public static bool Sprint { get; private set; }

        public static void SetActive(bool active)
        {
            Active = active;
            // Only deactivation clears state; calling with true keeps whatever values are already
            // stored.
            if (!active) ClearTransientState();
        }

        public static void SetMove(Vector2 move)
        {
            // A longer vector is scaled down to length 1, so (3,4) becomes (0.6,0.8), while
            // (0.3,0.4) is kept unchanged.
            Move = Vector2.ClampMagnitude(move, 1.0f);
        }

        public static void SetSprint(bool sprint)
        {
            Sprint = sprint;
        }

        public static void QueueJump()
        {
            jumpQueued = true;
        }

        public static void AddLook(Vector2 delta)
        {
            // Deltas build up until read: adding (1,0) and then (2,1) makes the next ConsumeLook
            // return (3,1).
            lookDelta += delta;
        }

        public static Vector2 ConsumeLook()
        {
            Vector2 value = lookDelta;
            lookDelta = Vector2.zero;
            return value;
        }

        public static bool ConsumeJump()
        {
            bool value = jumpQueued;
            jumpQueued = false;
            return value;
        }

        public static void Reset()
        {
            Active = false;
            ClearTransientState();
        }

        private static void ClearTransientState()
        {
            Move = Vector2.zero;
            Sprint = false;
            jumpQueued = false;
            lookDelta = Vector2.zero;
        }
    }
}
