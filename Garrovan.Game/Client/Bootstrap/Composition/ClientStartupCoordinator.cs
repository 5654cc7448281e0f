using System;
using Garrovan.Game.Client.Application.Composition;
using Garrovan.Game.Client.Auth;
using Garrovan.Game.Client.Loading;
using Garrovan.Game.ContentUpdates;
using Garrovan.Game.Localization;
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
        private bool sceneObserved;
        private bool leftStartup;
        private string startupFailure;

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
            ContentUpdateRuntimeState.StartupCheckFinished += TryLeaveStartup;
            ContentUpdateRuntimeState.BeginStartupCheck();
            try
            {
                // The content update runs over the next frames and ends the check itself.
                if (contentUpdates != null &&
                    contentUpdates.TryGetStartupConfiguration(out var configuration) &&
                    configuration.Enabled)
                {
                    ClientContentUpdateRun.Begin(configuration, EndStartupCheck);
                    return;
                }
            }
            catch (Exception exception)
            {
                EndStartupCheck(exception.Message);
                return;
            }
            EndStartupCheck(null);
        }

        /// <summary>A failure is shown and kept for the login screen; the check ends either way.</summary>
        private void EndStartupCheck(string failure)
        {
            if (failure != null)
            {
                startupFailure = GameLocalization.Get("loading.failed") + ": " + failure;
                GameLoadingScreen.ReportStartupFailure(failure);
            }
            ContentUpdateRuntimeState.CompleteStartupCheck();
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

        private void TryLeaveStartup()
        {
            if (leftStartup || !ContentUpdateRuntimeState.StartupCheckCompleted || !sceneObserved) return;
            leftStartup = true;
            GameLoadingScreen.Hide();
            flow.PresentLogin();
            // The login screen's status line keeps a failed startup check in view.
            if (startupFailure != null) LoginScreenBootstrap.Show()?.ShowStatus(startupFailure);
        }

        public void Dispose()
        {
            ContentUpdateRuntimeState.StartupCheckFinished -= TryLeaveStartup;
        }
    }
}
