/*
 * Exposes one AlterenClientRuntime to the session layer through IClientSessionPort by forwarding
 * every property, event and call straight to that runtime. The adapter keeps no state beyond the
 * runtime reference, so connection status, login progress and the character lifecycle all live in
 * the runtime. The event accessors attach handlers directly to the runtime's events, so those
 * handlers run whenever the runtime raises them.
 */
using System;
using Garrovan.Game.Client.Session.Ports;
using Alteren.Game.Client;
using Alteren.Protocol;

namespace Garrovan.Game.Client.Networking
{
    internal sealed class AlterenClientSessionAdapter : IClientSessionPort
    {
        /// <summary>
        /// Set once in the constructor and never null afterward, so every member below can use it
        /// without a check.
        /// </summary>
        private readonly AlterenClientRuntime runtime;

        public AlterenClientSessionAdapter(AlterenClientRuntime runtime)
        {
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        public bool IsInWorld => runtime.IsInWorld;

        public AlterenClientState State => runtime.State;

        public string AuthEndpoint => runtime.AuthEndpoint;

        public string NetworkStage => runtime.NetworkStage;

        /// <summary>
        /// The custom add and remove accessors register the caller's delegate on the runtime
        /// itself, not on a field here. Removing a handler therefore needs the same delegate
        /// instance that was added, and dropping this adapter detaches nothing.
        /// </summary>
        public event Action<string> StatusChanged
        {
            add => runtime.StatusChanged += value;
            remove => runtime.StatusChanged -= value;
        }

        public event Action Authenticated
        {
            add => runtime.Authenticated += value;
            remove => runtime.Authenticated -= value;
        }

        public event Action<CharacterListResult> CharactersReceived
        {
            add => runtime.CharactersReceived += value;
            remove => runtime.CharactersReceived -= value;
        }

        public event Action<CharacterCreated> CharacterCreated
        {
            add => runtime.CharacterCreated += value;
            remove => runtime.CharacterCreated -= value;
        }

        public event Action<CharacterActivated> CharacterActivated
        {
            add => runtime.CharacterActivated += value;
            remove => runtime.CharacterActivated -= value;
        }

        public event Action<CharacterReleased> CharacterReleased
        {
            add => runtime.CharacterReleased += value;
            remove => runtime.CharacterReleased -= value;
        }

        public event Action<AlterenRejection> RequestRejected
        {
            add => runtime.RequestRejected += value;
            remove => runtime.RequestRejected -= value;
        }

        public event Action<string> ConnectionFailed
        {
            add => runtime.ConnectionFailed += value;
            remove => runtime.ConnectionFailed -= value;
        }

        public event Action WorldReset
        {
            add => runtime.WorldReset += value;
            remove => runtime.WorldReset -= value;
        }

        public void ConfigureAuthEndpoint(string host, int port)
        {
            runtime.ConfigureAuthEndpoint(host, port);
        }

        /// <summary>
        /// The completed and failed callbacks and the registerFirst flag go to the runtime
        /// unchanged, so when and on which thread the callbacks run is decided there, not here.
        /// </summary>
        public void ConnectAndLogin(
            string login,
            string password,
            bool registerFirst,
            Action completed,
            Action<string> failed)
        {
            runtime.ConnectAndLogin(login, password, registerFirst, completed, failed);
        }

        public void SelectCharacter(ulong characterId)
        {
            runtime.SelectCharacter(characterId);
        }

        /// <summary>
        /// Race and class default to 1 when callers omit them, and the values are forwarded as
        /// given with no validation in this adapter.
        /// </summary>
        public void CreateCharacter(
            string name,
            ushort raceId = 1,
            ushort classId = 1)
        {
            runtime.CreateCharacter(name, raceId, classId);
        }

        public void ReleaseCharacter()
        {
            runtime.ReleaseCharacter();
        }
    }
}
