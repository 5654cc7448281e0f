namespace Garrovan.Game.Client.Player
{
    /// <summary>
    /// Exposes look and movement yaw to camera, input and player-facing code.
    /// </summary>
    public interface IPlayerOrientationSource
    {
        /// <summary>
        /// Look yaw and movement yaw are separate and may differ, e.g. while strafing.
        /// </summary>
        float LookYawDegrees { get; }
        float MovementYawDegrees { get; }
        void SetLookYaw(float yawDegrees);
    }
}
