/*
 * Loads the geo world through GeoTerrainLoader the way the world installer does and checks what
 * follows: terrain around the player, the player's spawn gate, chunk streaming, the package cache
 * and hash checks. LoadWorld wires the loader's completed and failed events into a done flag,
 * starts the reload and pumps the engine until one of them fires. The tests then read the scene's
 * ClientTerrainStreamer for heights and chunk coordinates.
 */
using AlterenServer;
using Garrovan.Game.Geo;
using UnityEngine;

namespace Garrovan.Tests.Geo;

/// <summary>
/// The world load as the world installer joins it: ConfigureRuntime with the runtime settings and
/// the player, then ReloadLocation, against the server stand-in's legacy geo package over HTTP.
/// </summary>
public sealed class GeoTerrainLoaderTests : ClientScope
{
    /// <summary>
    /// Files of the location's package as the server serves them, so tests can delete or edit them
    /// before loading.
    /// </summary>
    private string PackageFile(string name) => Path.Combine(ContentPath, "geo", "locations", GeoWorld.LocationId, name);

    private (GeoTerrainLoader Loader, Transform Player, string Error) Load()
    {
        StartEngine();
        return LoadWorld(Server.HttpPort, Vector3.zero);
    }

    /// <summary>ConfigureRuntime and ReloadLocation against the geo server on the port, with the player where the server put it.</summary>
    internal static (GeoTerrainLoader Loader, Transform Player, string Error) LoadWorld(int port, Vector3 position)
    {
        QualitySettings.SetQualityLevel(2); // "Medium": 7 x 7 chunks
        Transform player = new GameObject("Player").transform;
        player.position = position;
        GeoTerrainLoader loader = new GameObject("GeoTerrainLoader").AddComponent<GeoTerrainLoader>();
        string error = null;
        bool done = false;
        loader.LoadingCompleted += () => done = true;
        // A failure records its message and also ends the wait, so Error stays null unless
        // LoadingFailed fired; the wait below gives up at its limit of 60.
        loader.LoadingFailed += message => (error, done) = (message, true);
        loader.ConfigureRuntime($"http://127.0.0.1:{port}/geo", GeoWorld.LocationId, player, null, null, 513, 256);
        loader.ReloadLocation();
        Until(() => done, 60);
        return (loader, player, error);
    }

    [Fact]
    public void LoadingBuildsTerrainAroundTheSpawnReleasesTheGateAndThenReadsTheCache()
    {
        var (loader, player, error) = Load();

        Assert.Null(error);
        Assert.True(loader.IsLoaded);
        Assert.False(player.GetComponent<PlayerSpawnGate>().IsClosed);
        ClientTerrainStreamer streamer = UnityEngine.Object.FindAnyObjectByType<ClientTerrainStreamer>();
        Assert.True(streamer.TrySampleHeight(player.position, out float ground));
        Assert.Equal(new Vector2(0f, 0f), new Vector2(player.position.x, player.position.z));
        // The spawn puts the player 2 units above the sampled ground, within 0.05.
        Assert.Equal(ground + 2f, player.position.y, 0.05f);
        Assert.Equal(GeoWorld.GroundHeightMeters(0f, 0f), ground, 0.05f);

        // The second run finds only the manifest on the server: the files come from the cache.
        foreach (string file in new[] { "heightmap.png", "surface_catalog.json", "terrain.json" }) File.Delete(PackageFile(file));
        Assert.Null(Load().Error);
    }

    [Fact]
    public void MovingAChunkAwayStreamsTheChunksAheadAndDropsThoseBehind()
    {
        var (_, player, error) = Load();
        Assert.Null(error);
        ClientTerrainStreamer streamer = UnityEngine.Object.FindAnyObjectByType<ClientTerrainStreamer>();
        int radius = streamer.StreamingSettings.visibleRadius;
        Vector2Int start = streamer.CurrentCenterCoordinate;
        Assert.Null(GameObject.Find($"TerrainChunk_{start.x + radius + 2}_{start.y}"));

        // Two chunk sizes along +X moves the centre by two chunks.
        player.position = new Vector3(2f * streamer.StreamingSettings.chunkSize, 300f, 0f);
        // The wait ends only after the centre has moved and no chunk or height job is left
        // pending, so the assertions see the settled grid.
        Until(() => streamer.CurrentCenterCoordinate.x == start.x + 2 && streamer.PendingChunkCount == 0 && streamer.RunningHeightJobCount == 0, 60);

        // Worked example with a radius of 3: the centre moves from 0 to 2, so the kept chunks run
        // from -1 to 5; chunk 5 (start + radius + 2) now exists and chunk -3 (start - radius) is
        // gone.
        Assert.NotNull(GameObject.Find($"TerrainChunk_{start.x + radius + 2}_{start.y}"));
        Assert.Null(GameObject.Find($"TerrainChunk_{start.x - radius}_{start.y}"));
        Assert.True(streamer.TrySampleHeight(player.position, out _));
    }

    [Fact]
    public void LoadingFinishesWhileTimeIsStopped()
    {
        StartEngine();
        // The load below must complete even with time stopped.
        Time.timeScale = 0f; // a pausing screen is open while the surface is verified

        var (loader, player, error) = LoadWorld(Server.HttpPort, Vector3.zero);

        Assert.Null(error);
        Assert.True(loader.IsLoaded);
        Assert.False(player.GetComponent<PlayerSpawnGate>().IsClosed);
    }

    [Fact]
    public void AReloadWithANewPlayerWhileTheSurfaceIsVerifiedFinishesOnlyTheNewLoadOnTheNewPlayer()
    {
        var (loader, _, error) = Load();
        Assert.Null(error);
        string status = null;
        int built = 0;
        var builtAtCompletion = new List<int>();
        loader.StatusChanged += message => status = message;
        // Counts every surface build from here on, across both reloads.
        loader.GetComponent<GeoTerrainPresenter>().Built += (_, _) => built++;
        loader.LoadingCompleted += () => builtAtCompletion.Add(built);

        loader.ReloadLocation();
        // Waits until the first reload reaches its surface check, then swaps in a new player and
        // reloads again in the middle of it.
        Until(() => status == "Ожидание физической поверхности...", 60);
        Transform next = new GameObject("NextPlayer").transform;
        loader.ConfigureRuntime($"http://127.0.0.1:{Server.HttpPort}/geo", GeoWorld.LocationId, next, null, null, 513, 256);
        loader.ReloadLocation();
        Until(() => built == 2 && !loader.IsLoading, 60);

        // Completion fired once, after both builds: the interrupted reload never reported
        // completion, and the new one did.
        Assert.Equal(new[] { 2 }, builtAtCompletion);
        // The spawn gate on the new player is open.
        Assert.False(next.GetComponent<PlayerSpawnGate>().IsClosed);
    }

    [Fact]
    public void AFileWithAWrongSha256FailsTheLoadAndKeepsTheGateClosed()
    {
        string manifest = File.ReadAllText(PackageFile("manifest.json"));
        string sha = System.Text.Json.JsonDocument.Parse(manifest).RootElement.GetProperty("files").GetProperty("heightmap").GetProperty("sha256").GetString();
        // The heightmap's listed sha256 is replaced with a value the file cannot match, so its
        // integrity check fails.
        File.WriteAllText(PackageFile("manifest.json"), manifest.Replace(sha, new string('0', 64)));

        var (loader, player, error) = Load();

        Assert.Equal("Ошибка GeoPackage: Integrity check failed: heightmap.png", error);
        Assert.False(loader.IsLoaded);
        Assert.True(player.GetComponent<PlayerSpawnGate>().IsClosed);
    }
}
