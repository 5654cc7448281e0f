/*
 * Defines the session contract for login and character flow. It sets the auth endpoint, then
 * connects and logs in. It lists, creates, selects and releases characters. Outcomes and failures
 * are reported through the events, and a world reset also surfaces here.
 */
using System;
using Alteren.Protocol;

namespace Garrovan.Game.Client.Session.Ports
{
    public interface IClientSessionPort
    {
        bool IsInWorld { get; }
        AlterenClientState State { get; }
        string AuthEndpoint { get; }
        string NetworkStage { get; }

        event Action<string> StatusChanged;
        event Action Authenticated;
        event Action<CharacterListResult> CharactersReceived;
        event Action<CharacterCreated> CharacterCreated;
        event Action<CharacterActivated> CharacterActivated;
        event Action<CharacterReleased> CharacterReleased;
        event Action<AlterenRejection> RequestRejected;
        event Action<string> ConnectionFailed;
        event Action WorldReset;

        void ConfigureAuthEndpoint(string host, int port);
        /// <summary>
        /// Besides the interface events, this call takes its own completed and failed callbacks,
        /// and the failure callback receives a string.
        /// </summary>
        void ConnectAndLogin(string login, string password, bool registerFirst, Action completed, Action<string> failed);
        void SelectCharacter(ulong characterId);
        /// <summary>
        /// Race and class ids both default to 1 when omitted.
        /// </summary>
        void CreateCharacter(string name, ushort raceId = 1, ushort classId = 1);
        void ReleaseCharacter();
    }
}
