namespace Garrovan.Game.Client.Player
{
    /// <summary>
    /// Existing Unity input sources can be adapted without editing production controllers.
    /// </summary>
    public interface IPlayerInputSource
    {
        /// <summary>
        /// Returns the input sampled for the current frame.
        /// </summary>
        PlayerInputFrame ReadFrame();
        /// <summary>
        /// Drops held gameplay input so it does not keep acting, e.g. while input is suspended.
        /// </summary>
        void ClearGameplayInput();
    }
}
