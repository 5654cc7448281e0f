using UnityEngine;

namespace Garrovan.Game.Client.Player
{
    /// <summary>
    /// One frame of player input. Jump is the held state; JumpPressGeneration counts presses, so a
    /// reader can tell a new press from a held key.
    /// </summary>
    public readonly struct PlayerInputFrame
    {
        public PlayerInputFrame(Vector2 move, Vector2 look, bool sprint, bool jump, ulong jumpPressGeneration)
        {
            Move = move;
            Look = look;
            Sprint = sprint;
            Jump = jump;
            JumpPressGeneration = jumpPressGeneration;
        }

        public Vector2 Move { get; }
        public Vector2 Look { get; }
        public bool Sprint { get; }
        public bool Jump { get; }
        public ulong JumpPressGeneration { get; }
    }
}
