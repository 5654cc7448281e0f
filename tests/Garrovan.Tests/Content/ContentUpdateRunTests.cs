using AlterenServer;
using Garrovan.Game.Client.Application.Composition;
using Garrovan.Game.Client.Bootstrap.Composition;
using Garrovan.Game.ContentUpdates;
using Garrovan.Tests.Parts;
using UnityEngine;

namespace Garrovan.Tests.Content;

/// <summary>The startup content update against the server stand-in's content channels.</summary>
public sealed class ContentUpdateRunTests : EngineScope, IDisposable
{
    private readonly AlterenServerHost _server = new();
    private readonly DirectoryInfo _content = Directory.CreateTempSubdirectory("alteren-content-");

    public ContentUpdateRunTests()
    {
        StartEngine();
        _server.Start(0, 0, _content.FullName);
    }

    public new void Dispose()
    {
        _server.Stop();
        _content.Delete(true);
        base.Dispose();
    }

    private string ServerBundle => Path.Combine(ContentPublisher.ResourcesDirectory(_content.FullName), "pack-surfaces.bundle");

    [Fact]
    public void Updates_download_once_then_only_changed_files_and_the_bundle_store_finds_them()
    {
        Assert.Null(Update());
        Assert.Equal(1u, Snapshot("resources").DownloadCount);
        Assert.True(File.Exists(ContentUpdatePaths.MapFile("first_haven", "map_package.json")));
        Assert.NotNull(RuntimeAssetBundleStore.LoadResourceBundle(ContentPackNames.SurfacePresentationBundle));

        Assert.Null(Update());
        Assert.Equal(0u, Snapshot("resources").DownloadCount);

        File.WriteAllText(ServerBundle, "{\"assets\":{\"changed\":{}}}");
        ContentPublisher.WriteManifest(ContentPublisher.ResourcesDirectory(_content.FullName), "resources");
        Assert.Null(Update());
        Assert.Equal(1u, Snapshot("resources").DownloadCount);
        Assert.Equal(File.ReadAllText(ServerBundle), File.ReadAllText(ContentUpdatePaths.FilePath("resources", "pack-surfaces.bundle")));
    }

    [Fact]
    public void A_file_whose_hash_does_not_match_is_refused_and_reported()
    {
        File.WriteAllText(ServerBundle, "{\"assets\":{\"tampered\":{}}}");

        Assert.StartsWith("resources: pack-surfaces.bundle:", Update());
        Assert.False(File.Exists(ContentUpdatePaths.FilePath("resources", "pack-surfaces.bundle")));
        Assert.False(File.Exists(ContentUpdatePaths.StatePath("resources")));
        Assert.True(File.Exists(ContentUpdatePaths.StatePath("maps-first_haven")));
    }

    private static ContentUpdateRuntimeState.ChannelSnapshot Snapshot(string channel)
    {
        Assert.True(ContentUpdateRuntimeState.TryGetChannel(channel, out var snapshot));
        return snapshot;
    }

    /// <summary>One run of the update; its failure text, or null.</summary>
    private string Update()
    {
        string baseUrl = "http://127.0.0.1:" + _server.HttpPort + "/content/";
        bool finished = false;
        string failure = null;
        ClientContentUpdateRun.Begin(new ContentUpdateStartupConfiguration(true, "first_haven",
            baseUrl + "resources/manifest.json", baseUrl + "maps/first_haven/manifest.json", 5), f => (finished, failure) = (true, f));
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!finished && DateTime.UtcNow < deadline) { EngineHost.Frame(0.02f); Thread.Sleep(1); }
        Assert.True(finished, "the update did not finish");
        return failure;
    }
}
