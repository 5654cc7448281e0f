/*
 * Gathers key names as string constants, each spelled exactly like its identifier, so every caller
 * refers to a key through one shared constant instead of retyping the literal. Changing a value
 * here changes the key every user of that constant sends.
 */
namespace Garrovan.Game.Client.Player
{
    public static class PlayerAnimationContract
    {
        public const string Speed = "Speed";
        public const string NormalizedSpeed = "NormalizedSpeed";
        public const string MoveX = "MoveX";
        public const string MoveY = "MoveY";
        public const string VerticalVelocity = "VerticalVelocity";
        public const string Grounded = "Grounded";
        public const string Sprinting = "Sprinting";
        public const string Swimming = "Swimming";
        public const string Jumping = "Jumping";
        public const string FreeFall = "FreeFall";
        public const string LandingSpeed = "LandingSpeed";
        public const string Jump = "Jump";
        public const string Land = "Land";
    }
}
