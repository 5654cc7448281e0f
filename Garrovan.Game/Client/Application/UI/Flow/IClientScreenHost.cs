using System;
using UnityEngine;

namespace Garrovan.Game.Client.Application.UI.Flow
{
    public enum ClientPrimaryScreenState
    {
        Startup,
        Login,
        CharacterSelection,
        WorldLoading,
        InWorld
    }

    /// <summary>
    /// Hosts the primary screen surface and transition overlays; each attached root is owned by a lease
    /// that releases its registered resources when disposed.
    /// </summary>
    public interface IClientScreenHost
    {
        ClientPrimaryScreenState State { get; }
        /// <summary>
        /// Lets callers test a transition before attaching a primary root for that state.
        /// </summary>
        bool CanPresent(ClientPrimaryScreenState state);
        IClientScreenLease AttachPrimary(ClientPrimaryScreenState state, GameObject root);
        IClientScreenLease AttachTransitionOverlay(string id, GameObject root);
    }

    public interface IClientScreenLease : IDisposable
    {
        /// <summary>
        /// False once the lease is disposed.
        /// </summary>
        bool IsAlive { get; }
        void Register(IDisposable resource);
        void Register(Action release);
    }
}
