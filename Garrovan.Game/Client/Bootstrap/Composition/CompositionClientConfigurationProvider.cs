/*
 * Two providers read the same RuntimeSettings from ClientCompositionConfig.Load. One builds the
 * gateway connection and pushes its endpoint into the session; the other builds the startup
 * settings for content updates. Both return false, with a default value, when no settings load.
 */
using Garrovan.Game.Client.Application.Composition;

namespace Garrovan.Game.Client.Bootstrap.Composition
{
    /// <summary>
    /// The gateway settings built into the client: the shipped ClientRuntimeSettings asset.
    /// </summary>
    internal sealed class CompositionClientConfigurationProvider : IClientConfigurationProvider
    {
        public bool TryGetConnectionConfiguration(out ClientConnectionConfiguration configuration)
        {
            var settings = ClientCompositionConfig.Load()?.RuntimeSettings;
            configuration = settings == null
                ? default
                : new ClientConnectionConfiguration(
                    settings.gatewayHost,
                    settings.gatewayPort,
                    settings.gatewayHttpBaseUrl);
            // A loaded asset still fails when the built configuration reports itself invalid, and
            // ApplyConnectionConfiguration then does nothing.
            return settings != null && configuration.IsValid;
        }

        /// <summary>
        /// Hands the gateway endpoint to the session, so the network status shows it before the
        /// first login.
        /// </summary>
        public void ApplyConnectionConfiguration()
        {
            if (!TryGetConnectionConfiguration(out var configuration)) return;
            // Installing the runtime composition first makes Ports.Session available. Only host
            // and port are passed on, not the HTTP base URL.
            ClientRuntimeComposition.EnsureInstalled();
            ClientRuntimeComposition.Ports.Session.ConfigureAuthEndpoint(
                configuration.GatewayHost,
                configuration.GatewayPort);
        }
    }

    internal sealed class CompositionContentUpdateConfigurationProvider : IContentUpdateConfigurationProvider
    {
        public bool TryGetStartupConfiguration(out ContentUpdateStartupConfiguration configuration)
        {
            var settings = ClientCompositionConfig.Load()?.RuntimeSettings;
            configuration = settings == null
                ? default
                : new ContentUpdateStartupConfiguration(
                    settings.contentUpdatesEnabled,
                    settings.locationId,
                    settings.resourcesManifestUrl,
                    settings.mapManifestUrl,
                    settings.contentRequestTimeoutSeconds);
            // Unlike the connection check, nothing is validated here: a disabled flag or blank
            // URLs are passed on exactly as read.
            return settings != null;
        }
    }
}
