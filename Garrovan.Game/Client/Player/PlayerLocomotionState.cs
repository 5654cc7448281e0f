/*
 * Four locomotion states stored in one byte, with fixed explicit numbers.
 */
namespace Garrovan.Game.Client.Player
{
    public enum PlayerLocomotionState : byte
    {
        Grounded = 0,
        Airborne = 1,
        SwimmingSurface = 2,
        SwimmingUnderwater = 3
    }
}
