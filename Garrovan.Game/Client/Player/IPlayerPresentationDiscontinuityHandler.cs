namespace Garrovan.Game.Client.Player
{
    /// <summary>
    /// Presentation-only continuity contract, no UnityEngine dependency. Called when the presented pose jumps,
    /// with the authoritative yaw to restore.
    /// </summary>
    public interface IPlayerPresentationDiscontinuityHandler
    {
        /// <summary>
        /// Implementations should snap rather than blend, since the pose has jumped.
        /// </summary>
        void OnPresentationDiscontinuity(float authoritativeYawDegrees);
    }
}
