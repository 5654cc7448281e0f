using Alteren.Protocol;
using AlterenServer;
using Garrovan.Game.ContentUpdates;
using Garrovan.Game.Geo;
using UnityEngine;

namespace Garrovan.Tests.Geo;

/// <summary>
/// The installed native map (stubs/alteren_network/map.c) as the server stand-in delivers it:
/// mounted by NativeInstalledMap, sampled by the world load, and passed over for the legacy package
/// when it is missing or damaged.
/// </summary>
public sealed class InstalledMapTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "map-tests-" + Guid.NewGuid().ToString("N"));
    private readonly StaticFileServer _http;

    public InstalledMapTests()
    {
        GeoWorld.Publish(Path.Combine(_root, "content"));
        _http = new StaticFileServer(Path.Combine(_root, "content"));
        _http.Start(0);
        EngineHost.Reset();
        EngineHost.Start(typeof(InstalledMapTests).Assembly, Path.Combine(_root, "data"), false);
    }

    public void Dispose()
    {
        _http.Stop();
        EngineHost.Reset();
        Directory.Delete(_root, true);
    }

    private static string MapRoot => ContentUpdatePaths.ChannelRoot(ContentUpdatePaths.MapChannel(GeoWorld.LocationId));

    private static void Install()
    {
        Directory.CreateDirectory(MapRoot);
        MapPackage.Write(MapRoot);
    }

    [Fact]
    public void The_mounted_map_gives_the_servers_ground_its_water_and_its_objects()
    {
        Install();
        Assert.True(NativeInstalledMap.TryMount(GeoWorld.LocationId, out string error), error);

        Assert.Equal(MapPackage.EdgeMeters, NativeInstalledMap.WorldEdgeMeters);
        foreach (var (x, z) in new[] { (0f, 0f), (13.5f, 250.2f), (1500f, 777f) })
        {
            Assert.True(NativeInstalledMap.TrySampleWorld(x, z, out float height, out _, out uint partition));
            Assert.Equal(GeoWorld.GroundHeightMeters(x, z), height, 0.15f);
            Assert.Equal(1u + (uint)(z / 256f) * 8u + (uint)(x / 256f), partition);
        }
        Assert.True(NativeInstalledMap.TrySampleWater(2048f, 544f, out NativeWaterSample water));
        Assert.Equal(MapPackage.SeaLevelMeters, water.SurfaceYMillimeters / 1000f, 0.001f);
        Assert.Equal(MapPackage.SeaLevelMeters - GeoWorld.GroundHeightMeters(2048f, 544f), water.DepthMillimeters / 1000f, 0.15f);
        Assert.False(NativeInstalledMap.TrySampleWater(0f, 0f, out _));
        Assert.Equal(7, NativeInstalledMap.QueryWorldObjects(0f, 0f, 200f, 200f).Length);

        var entered = NativeInstalledMap.UpdateStreamingAsync(10f, 10f, 0f, 0f).Result;
        Assert.Equal(7, entered.Events.Count(e => e.Kind == NativeWorldObjectStreamEventKind.Entered));
        var moved = NativeInstalledMap.UpdateStreamingAsync(600f, 600f, 1f, 1f).Result;
        Assert.Equal((1, 7), (moved.Events.Count(e => e.Kind == NativeWorldObjectStreamEventKind.Entered), moved.Events.Count(e => e.Kind == NativeWorldObjectStreamEventKind.Left)));
    }

    [Fact]
    public void Entering_the_world_with_the_map_builds_the_terrain_and_water_from_it()
    {
        Install();
        var (loader, player, error) = Load(new Vector3(100f, GeoWorld.GroundHeightMeters(100f, 100f) + 2f, 100f));

        Assert.Null(error);
        Assert.Equal("native-r1", loader.CurrentManifestVersion);
        Assert.False(player.GetComponent<PlayerSpawnGate>().IsClosed);
        Assert.True(NativeInstalledMap.TrySampleHeightMeters(100f, 100f, out float mapHeight));
        Assert.True(UnityEngine.Object.FindAnyObjectByType<ClientTerrainStreamer>().TrySampleHeight(player.position, out float ground));
        Assert.Equal(mapHeight, ground, 0.15f);
        Assert.IsType<NativeMapWaterSurfaceProvider>(WorldWaterSystem.Instance.SurfaceProvider);
    }

    [Fact]
    public void A_damaged_map_is_passed_over_and_the_world_loads_the_legacy_package()
    {
        Install();
        File.WriteAllBytes(Path.Combine(MapRoot, "terrain.u8"), new byte[513 * 513]);

        Assert.False(NativeInstalledMap.TryMount(GeoWorld.LocationId, out string error));
        Assert.Contains("ChecksumMismatch", error);
        var (loader, _, loadError) = Load(Vector3.zero);
        Assert.Null(loadError);
        Assert.Equal(GeoWorld.Version, loader.CurrentManifestVersion);
    }

    /// <summary>The world load as the world installer joins it, with the player where the server put it.</summary>
    private (GeoTerrainLoader Loader, Transform Player, string Error) Load(Vector3 position) =>
        GeoTerrainLoaderTests.LoadWorld(_http.Port, position);
}
