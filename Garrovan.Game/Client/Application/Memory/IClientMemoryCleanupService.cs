using System;

namespace Garrovan.Game.Client.Application.Memory
{
    public enum ClientMemoryCleanupReason
    {
        ScreenTransition,
        SceneTransition,
        WorldEnded,
        LowMemory,
        ApplicationShutdown
    }

    /// <summary>
    /// Independent memory participants receive explicit lifecycle requests instead of discovering and calling
    /// each other from unrelated code paths.
    /// </summary>
    public interface IClientMemoryCleanupParticipant
    {
        /// <summary>
        /// Receives the reason so each participant can decide how much to release, e.g. more on
        /// LowMemory than on ScreenTransition.
        /// </summary>
        void Cleanup(ClientMemoryCleanupReason reason);
    }

    public interface IClientMemoryCleanupService
    {
        /// <summary>
        /// Disposing the returned handle stops further cleanup requests to the participant.
        /// </summary>
        IDisposable Register(IClientMemoryCleanupParticipant participant);
        void Request(ClientMemoryCleanupReason reason);
    }
}
