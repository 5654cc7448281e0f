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
public sealed class InstalledMapTests : ClientScope
{
    public InstalledMapTests() => StartEngine();

    private static string MapRoot => ContentUpdatePaths.ChannelRoot(ContentUpdatePaths.MapChannel(GeoWorld.LocationId));

    private static void Install()
    {
        Directory.CreateDirectory(MapRoot);
        MapPackage.Write(MapRoot);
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
        GeoTerrainLoaderTests.LoadWorld(Server.HttpPort, position);
}
