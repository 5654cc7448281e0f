/*
 * Holds the objects shared while composing the world and installs terrain loading into them.
 * WorldCompositionContext carries the runtime and config fixed at construction, plus settable
 * slots that installers fill. WorldInstaller reuses a GeoTerrainLoader already in the scene or
 * creates one, then configures it from the runtime settings and the context's Player. It attaches
 * a NativeStaticWorldPresenter on the same GameObject and writes both objects back into the
 * context. Player should be set before Install, since both components receive it.
 */
using UnityEngine;
using Alteren.Game.Client;
using Garrovan.Game.Geo;
using Garrovan.Game.Client.World;

namespace Garrovan.Game.Client.Bootstrap.Composition
{
    public sealed class WorldCompositionContext
    {
        public WorldCompositionContext(AlterenClientRuntime runtime, ClientCompositionConfig config)
        {
            Runtime = runtime;
            Config = config;
        }

        public AlterenClientRuntime Runtime { get; }
        public ClientCompositionConfig Config { get; }
        public Transform Player { get; set; }
        public GameObject MainCamera { get; set; }
        public GameObject FollowCamera { get; set; }
        public GeoTerrainLoader TerrainLoader { get; set; }
        public NativeStaticWorldPresenter StaticWorldPresenter { get; set; }
    }

    public sealed class WorldInstaller
    {
        public bool Install(WorldCompositionContext context, out string error)
        {
            // Reuses any loader already in the scene; with several present, FindAnyObjectByType
            // does not guarantee which one is returned.
            GeoTerrainLoader loader = Object.FindAnyObjectByType<GeoTerrainLoader>();
            if (loader == null) loader = new GameObject("GeoTerrainLoader").AddComponent<GeoTerrainLoader>();

            ClientRuntimeSettings settings = context.Config.RuntimeSettings;
            loader.ConfigureRuntime(settings.geoBaseUrl, settings.locationId, context.Player, settings.surfaceRegistry, settings.terrainMaterial, settings.terrainHeightmapResolution, settings.terrainAlphamapResolution);
            // An existing presenter is reused, so installing twice does not stack components on
            // the loader's GameObject.
            NativeStaticWorldPresenter staticPresenter = loader.GetComponent<NativeStaticWorldPresenter>();
            if (staticPresenter == null) staticPresenter = loader.gameObject.AddComponent<NativeStaticWorldPresenter>();
            staticPresenter.Configure(context.Player);
            context.TerrainLoader = loader;
            context.StaticWorldPresenter = staticPresenter;
            // This path never fails, so error is always empty and the result is always true.
            error = string.Empty;
            return true;
        }
    }
}
