using Garrovan.Game.Geo;
using UnityEngine;

namespace Garrovan.Game.Client.Bootstrap.Composition
{
    /// <summary>
    /// Where the client connects and what it loads: the gateway, the geo service and terrain
    /// presentation, and the optional content updates. Shipped as Resources/ClientRuntimeSettings,
    /// referenced by ClientCompositionConfig.
    /// </summary>
    [CreateAssetMenu(menuName = "Garrovan Game/Client Runtime Settings", fileName = "ClientRuntimeSettings")]
    public sealed class ClientRuntimeSettings : ScriptableObject
    {
        [Header("Gateway")]
        public string gatewayHost = string.Empty;
        public int gatewayPort;
        public string gatewayHttpBaseUrl = string.Empty;

        [Header("Geo")]
        public string geoBaseUrl = string.Empty;
        public string locationId = string.Empty;
        public SurfacePresentationRegistry surfaceRegistry;
        public Material terrainMaterial;
        public int terrainHeightmapResolution = 513;
        public int terrainAlphamapResolution = 256;

        [Header("Content updates")]
        public bool contentUpdatesEnabled;
        public string resourcesManifestUrl = string.Empty;
        public string mapManifestUrl = string.Empty;
        public int contentRequestTimeoutSeconds = 30;
    }
}
