/*
 * Defines value carriers for gateway connection settings and startup content-update settings, and
 * the provider interfaces that hand them out through Try-style out parameters. Both structs turn
 * null strings into empty ones in their constructors, so consumers can read the string properties
 * without null checks. The Try methods report through their bool result whether a configuration
 * was produced.
 */
namespace Garrovan.Game.Client.Application.Composition
{
    /// <summary>
    /// Immutable gateway connection policy.
    /// </summary>
    public readonly struct ClientConnectionConfiguration
    {
        public ClientConnectionConfiguration(string gatewayHost, int gatewayPort, string gatewayHttpBaseUrl)
        {
            // A default-constructed struct skips this constructor, so its string properties stay
            // null.
            GatewayHost = gatewayHost ?? string.Empty;
            GatewayPort = gatewayPort;
            GatewayHttpBaseUrl = gatewayHttpBaseUrl ?? string.Empty;
        }

        public string GatewayHost { get; }
        public int GatewayPort { get; }
        public string GatewayHttpBaseUrl { get; }
        /// <summary>
        /// Requires a non-blank host and a positive port; an empty base URL does not make it
        /// invalid, so port 0 fails even with a host set.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(GatewayHost) && GatewayPort > 0;
    }

    public interface IClientConfigurationProvider
    {
        bool TryGetConnectionConfiguration(out ClientConnectionConfiguration configuration);
        void ApplyConnectionConfiguration();
    }

    public readonly struct ContentUpdateStartupConfiguration
    {
        public ContentUpdateStartupConfiguration(
            bool enabled,
            string locationId,
            string resourcesManifestUrl,
            string mapManifestUrl,
            int requestTimeoutSeconds)
        {
            Enabled = enabled;
            LocationId = locationId ?? string.Empty;
            ResourcesManifestUrl = resourcesManifestUrl ?? string.Empty;
            MapManifestUrl = mapManifestUrl ?? string.Empty;
            // Stored as given with no range check, so zero or negative timeouts reach consumers
            // unchanged.
            RequestTimeoutSeconds = requestTimeoutSeconds;
        }

        public bool Enabled { get; }
        public string LocationId { get; }
        public string ResourcesManifestUrl { get; }
        public string MapManifestUrl { get; }
        public int RequestTimeoutSeconds { get; }
    }

    public interface IContentUpdateConfigurationProvider
    {
        bool TryGetStartupConfiguration(out ContentUpdateStartupConfiguration configuration);
    }
}
