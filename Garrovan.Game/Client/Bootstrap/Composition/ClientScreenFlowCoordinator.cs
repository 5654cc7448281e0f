/*
 * The constructor subscribes to the session's and the world's events, and Dispose removes exactly
 * the same handlers. Between events the coordinator keeps three pieces of state: the cached
 * character roster, the callbacks of a pending character creation, and a flag that sends the next
 * release to login. Handlers check screens.State before acting, so late or repeated events from an
 * earlier step are ignored.
 */
using System;
using System.Linq;
using Alteren.Protocol;
using Garrovan.Game.Client.Application.Composition;
using Garrovan.Game.Client.Application.Memory;
using Garrovan.Game.Client.Application.UI.Flow;
using Garrovan.Game.Client.Auth;
using Garrovan.Game.Client.Loading;
using Garrovan.Game.Client.Session.Ports;
using Garrovan.Game.UI.Feedback;
using Garrovan.Game.UI.Mobile;
using Garrovan.Game.UI.Navigation;
using UnityEngine;

namespace Garrovan.Game.Client.Bootstrap.Composition
{
    /// <summary>
    /// Moves the front end through login, character selection, world loading and the world, on the
    /// session's and the terrain's events. A failed world load releases the character and returns
    /// to character selection; a lost connection returns to login.
    /// </summary>
    internal sealed class ClientScreenFlowCoordinator : IDisposable
    {
        private readonly IClientSessionPort session;
        private readonly IRuntimeWorldApplicationPort world;
        private readonly IClientScreenHost screens;
        private CharacterSelectionScreen characterScreen;
        /// <summary>
        /// The roster given to the selection screen. Each list result replaces it, and each created
        /// character adds one entry.
        /// </summary>
        private CharacterSummary[] characters = Array.Empty<CharacterSummary>();
        /// <summary>
        /// Callbacks of the one pending creation. Success, a create rejection and a connection
        /// failure all clear both together, so only the latest request is answered.
        /// </summary>
        private Action<CharacterSummary> createCompleted;
        private Action<string> createFailed;
        /// <summary>
        /// Set when PresentLogin first had to release a character. OnCharacterReleased then shows
        /// login instead of character selection.
        /// </summary>
        private bool returningToLogin;
        private bool disposed;

        public ClientScreenFlowCoordinator(
            IClientSessionPort session,
            IRuntimeWorldApplicationPort world,
            IClientScreenHost screens,
            IClientMemoryCleanupService memory)
        {
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            this.world = world ?? throw new ArgumentNullException(nameof(world));
            this.screens = screens ?? throw new ArgumentNullException(nameof(screens));
            session.CharactersReceived += OnCharactersReceived;
            session.CharacterCreated += OnCharacterCreated;
            session.RequestRejected += OnRequestRejected;
            session.CharacterActivated += OnCharacterActivated;
            session.CharacterReleased += OnCharacterReleased;
            session.WorldReset += OnWorldReset;
            session.ConnectionFailed += OnConnectionFailed;
            world.TerrainLoadingCompleted += OnTerrainLoadingCompleted;
            world.TerrainLoadingFailed += OnTerrainLoadingFailed;
        }

        /// <summary>
        /// Leaves startup, or comes back from the world after the scene was reloaded: a character
        /// still in the world is released first.
        /// </summary>
        public void PresentLogin()
        {
            if (disposed) return;
            if (session.IsInWorld)
            {
                returningToLogin = true;
                // Login is shown only after the release is confirmed, in OnCharacterReleased.
                session.ReleaseCharacter();
                return;
            }
            LoginScreenBootstrap.Show();
        }

        private void OnCharactersReceived(CharacterListResult result)
        {
            // A null result or a null list becomes an empty roster.
            characters = result?.Characters ?? Array.Empty<CharacterSummary>();
            PresentCharacterSelection();
        }

        private void PresentCharacterSelection()
        {
            // When the host refuses the selection screen, the roster is still kept in characters
            // for the next time it is presented.
            if (!screens.CanPresent(ClientPrimaryScreenState.CharacterSelection)) return;
            // If the selection screen is already up, its list is refreshed in place instead of
            // building the screen again.
            if (characterScreen != null && screens.State == ClientPrimaryScreenState.CharacterSelection)
            {
                characterScreen.SetCharacters(characters);
                return;
            }
            // The new primary screen ends the previous one (the login root or the world).
            characterScreen = CharacterSelectionScreen.Show(
                screens,
                session,
                characters,
                session.SelectCharacter,
                PresentLogin,
                CreateCharacter);
            GameLoadingScreen.HideForCharacterSelection();
        }

        private void CreateCharacter(string name, Action<CharacterSummary> completed, Action<string> failed)
        {
            createCompleted = completed;
            createFailed = failed;
            session.CreateCharacter(name);
        }

        private void OnCharacterCreated(CharacterCreated created)
        {
            var completed = createCompleted;
            createCompleted = null;
            createFailed = null;
            // Append with ToArray builds a new array, so the array earlier handed to the selection
            // screen is not changed.
            characters = characters.Append(created.Character).ToArray();
            // The fields are cleared before invoking the callback, so a callback that starts
            // another creation keeps its new callbacks.
            completed?.Invoke(created.Character);
        }

        private void OnRequestRejected(AlterenRejection rejection)
        {
            // Only a CharacterCreateRejected that arrives while a creation is pending is handled;
            // every other rejection is ignored here.
            if (createFailed == null || rejection.Kind != MessageKind.CharacterCreateRejected) return;
            var failed = createFailed;
            createCompleted = null;
            createFailed = null;
            // The failure callback receives null instead of a reason text.
            failed(null);
        }

        /// <summary>
        /// The world is built for the activated character; the terrain then loads behind the
        /// loading screen.
        /// </summary>
        private void OnCharacterActivated(CharacterActivated activated)
        {
            // A successful activation cancels any pending return to login.
            returningToLogin = false;
            // The loading state is attached before the world is built, because both terrain
            // handlers act only while the state is WorldLoading.
            screens.AttachPrimary(ClientPrimaryScreenState.WorldLoading, null);
            characterScreen = null;
            GameLoadingScreen.ShowForWorld();
            if (!world.EnsureWorldReady(out var error))
            {
                FailWorldLoading(error);
                return;
            }
            world.ReloadTerrain();
        }

        private void OnTerrainLoadingCompleted()
        {
            // A completion that arrives outside WorldLoading, such as a terrain reload after the
            // player has left, is ignored.
            if (screens.State != ClientPrimaryScreenState.WorldLoading) return;
            var lease = screens.AttachPrimary(ClientPrimaryScreenState.InWorld, null);
            GameLoadingScreen.Hide();
            RuntimeWorldComposition.SetPlayerControlEnabled(true);
            UiScreenRouter.SetGameplayCursorState(CursorLockMode.Locked, false);
            var mobileControls = MobileGameplayControls.Create();
            // Registering Release on the in-world lease ties the mobile controls' lifetime to that
            // screen.
            if (mobileControls != null) lease.Register(mobileControls.Release);
        }

        private void OnTerrainLoadingFailed(string error)
        {
            if (screens.State == ClientPrimaryScreenState.WorldLoading) FailWorldLoading(error);
        }

        private void FailWorldLoading(string error)
        {
            Debug.LogError("World loading failed: " + error);
            GarrovanToastService.Show(error, GarrovanToastType.Error, 6f);
            GameLoadingScreen.Hide();
            // Selection is presented right after the release request. The CharacterReleased that
            // follows then finds the state no longer WorldLoading or InWorld, and OnWorldReset
            // does nothing more.
            session.ReleaseCharacter();
            PresentCharacterSelection();
        }

        private void OnCharacterReleased(CharacterReleased released)
        {
            if (returningToLogin)
            {
                returningToLogin = false;
                LoginScreenBootstrap.Show();
                return;
            }
            // A release that was not for a logout is handled like a world reset.
            OnWorldReset();
        }

        private void OnWorldReset()
        {
            // A reset while on login or character selection changes nothing.
            if (screens.State == ClientPrimaryScreenState.WorldLoading ||
                screens.State == ClientPrimaryScreenState.InWorld)
            {
                GameLoadingScreen.Hide();
                PresentCharacterSelection();
            }
        }

        private void OnConnectionFailed(string message)
        {
            // All pending flow is dropped, so a release or create reply that arrives later cannot
            // act on the lost session.
            returningToLogin = false;
            createCompleted = null;
            createFailed = null;
            // On the login screen the login controller reports the failure itself.
            if (screens.State == ClientPrimaryScreenState.Startup ||
                screens.State == ClientPrimaryScreenState.Login)
            {
                return;
            }

            GarrovanToastService.Show(message, GarrovanToastType.Error, 6f);
            LoginScreenBootstrap.Show();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            session.CharactersReceived -= OnCharactersReceived;
            session.CharacterCreated -= OnCharacterCreated;
            session.RequestRejected -= OnRequestRejected;
            session.CharacterActivated -= OnCharacterActivated;
            session.CharacterReleased -= OnCharacterReleased;
            session.WorldReset -= OnWorldReset;
            session.ConnectionFailed -= OnConnectionFailed;
            world.TerrainLoadingCompleted -= OnTerrainLoadingCompleted;
            world.TerrainLoadingFailed -= OnTerrainLoadingFailed;
        }
    }
}
