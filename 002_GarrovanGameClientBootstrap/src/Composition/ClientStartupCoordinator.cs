using System;
using Garrovan.Game.Client.Application.Composition;
using Garrovan.Game.Client.Loading;
using Garrovan.Game.ContentUpdates;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Garrovan.Game.Client.Bootstrap.Composition
{
    /// <summary>
    /// Holds the client on the startup screen until the startup content check has finished and the
    /// first scene is composed, then hands over to the login screen. Every later scene (a return to
    /// the menu reloads the scene) goes back to login.
    /// </summary>
    internal sealed class ClientStartupCoordinator : IDisposable
    {
        private readonly ClientScreenFlowCoordinator flow;
        private bool begun;
        private bool checkFinished;
        private bool sceneObserved;
        private bool leftStartup;

        public ClientStartupCoordinator(ClientScreenFlowCoordinator flow)
        {
            this.flow = flow ?? throw new ArgumentNullException(nameof(flow));
        }

        /// <summary>
        /// The startup check always completes, whether content updates are off, done or failed:
        /// map loading waits on it.
        /// </summary>
        public void Begin(IContentUpdateConfigurationProvider contentUpdates)
        {
            if (begun) return;
            begun = true;
            GameLoadingScreen.ShowForStartup();
            ContentUpdateRuntimeState.StartupCheckFinished += OnStartupCheckFinished;
            ContentUpdateRuntimeState.BeginStartupCheck();
            try
            {
                // The content update run belongs here, between BeginStartupCheck and
                // CompleteStartupCheck; this client has none yet and starts with its installed
                // content.
                if (contentUpdates != null && contentUpdates.TryGetStartupConfiguration(out var configuration) && configuration.Enabled)
                    Debug.LogWarning("Content updates are enabled, but this client has no update run; starting with the installed content.");
            }
            catch (Exception exception)
            {
                GameLoadingScreen.ReportStartupFailure(exception.Message);
            }
            finally
            {
                ContentUpdateRuntimeState.CompleteStartupCheck();
            }
        }

        public void ObserveScene(Scene scene)
        {
            if (leftStartup)
            {
                flow.PresentLogin();
                return;
            }
            sceneObserved = true;
            TryLeaveStartup();
        }

        private void OnStartupCheckFinished()
        {
            checkFinished = true;
            TryLeaveStartup();
        }

        private void TryLeaveStartup()
        {
            if (leftStartup || !checkFinished || !sceneObserved) return;
            leftStartup = true;
            GameLoadingScreen.Hide();
            flow.PresentLogin();
        }

        public void Dispose()
        {
            ContentUpdateRuntimeState.StartupCheckFinished -= OnStartupCheckFinished;
        }
    }
}
