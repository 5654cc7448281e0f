/*
 * Runs the client's startup content check against the server's content channels and follows it
 * over restarts: a first full download, a restart that fetches nothing, and a republished file
 * that is the only thing fetched again. Download counts come from the runtime state's per-channel
 * snapshots, and failures appear in the login screen's status text.
 */
using AlterenServer;
using Garrovan.Game.ContentUpdates;
using TMPro;
using UnityEngine;

namespace Garrovan.Tests.Content;

/// <summary>
/// The startup content check as the program runs it before the login screen, against the server
/// stand-in's content channels.
/// </summary>
public sealed class ContentUpdateRunTests : ClientScope
{
    private string ServerBundle => Path.Combine(ContentPublisher.ResourcesDirectory(ContentPath), "pack-surfaces.bundle");

    /// <summary>
    /// Empty while every channel has updated without error.
    /// </summary>
    private static string Status => GameObject.Find("StatusText").GetComponent<TMP_Text>().text;

    [Fact]
    public void Startup_downloads_once_then_only_changed_files_and_the_bundle_store_finds_them()
    {
        StartClient();
        Assert.Empty(Status);
        Assert.Equal(1u, Snapshot("resources").DownloadCount);
        Assert.True(File.Exists(ContentUpdatePaths.MapFile("first_haven", "map_package.json")));
        Assert.NotNull(RuntimeAssetBundleStore.LoadResourceBundle(ContentPackNames.SurfacePresentationBundle));

        RestartClient();
        Assert.Empty(Status);
        Assert.Equal((0u, 0u), (Snapshot("resources").DownloadCount, Snapshot("maps").DownloadCount));

        // The bundle is changed and the resources manifest is rewritten to list it anew, so the
        // next start fetches just this one file.
        File.WriteAllText(ServerBundle, "{\"assets\":{\"changed\":{}}}");
        ContentPublisher.WriteManifest(ContentPublisher.ResourcesDirectory(ContentPath), "resources");
        RestartClient();
        Assert.Empty(Status);
        Assert.Equal(1u, Snapshot("resources").DownloadCount);
        Assert.Equal(File.ReadAllText(ServerBundle), File.ReadAllText(ContentUpdatePaths.FilePath("resources", "pack-surfaces.bundle")));
    }

    [Fact]
    public void A_file_whose_hash_does_not_match_is_refused_and_the_login_screen_shows_the_failure()
    {
        // The bundle is changed without rewriting the manifest, so its content no longer matches
        // the hash the manifest lists.
        File.WriteAllText(ServerBundle, "{\"assets\":{\"tampered\":{}}}");
        StartClient();

        Assert.StartsWith("Ошибка загрузки: resources: pack-surfaces.bundle:", Status);
        Assert.False(File.Exists(ContentUpdatePaths.FilePath("resources", "pack-surfaces.bundle")));
        Assert.False(File.Exists(ContentUpdatePaths.StatePath("resources")));
        // The maps channel still installs, so a failure in the resources channel does not stop it.
        Assert.True(File.Exists(ContentUpdatePaths.MapFile("first_haven", "map_package.json")));
    }

    private static ContentUpdateRuntimeState.ChannelSnapshot Snapshot(string channel)
    {
        // A channel the check never reported fails the test here rather than returning a default
        // snapshot.
        Assert.True(ContentUpdateRuntimeState.TryGetChannel(channel, out var snapshot));
        return snapshot;
    }
}
