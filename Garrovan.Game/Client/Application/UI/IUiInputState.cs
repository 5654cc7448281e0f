namespace Garrovan.Game.Client.Application.UI
{
    /// <summary>
    /// Centralized read-only state for overlay input arbitration.
    /// </summary>
    public interface IUiInputState
    {
        bool IsConsoleOpen { get; }
        bool IsSettingsOpen { get; }
        /// <summary>
        /// Gameplay systems should read this single flag rather than combining console and settings
        /// states themselves.
        /// </summary>
        bool IsGameplayInputBlocked { get; }
        bool HasOpenLayers { get; }
    }
}
