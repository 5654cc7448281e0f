using AlterenServer;
using Garrovan.Game.Client.Application.Composition;
using Garrovan.Game.Client.Application.Memory;
using Garrovan.Game.Client.Application.UI.Flow;
using Garrovan.Game.Client.Auth;
using Garrovan.Game.Client.Bootstrap.Composition;
using Garrovan.Game.Client.Loading;
using Garrovan.Game.ContentUpdates;
using Garrovan.Tests.Parts;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Garrovan.Tests.Content;

/// <summary>
/// The startup check of ClientStartupCoordinator, joined as the composition joins it, with content
/// updates on against the server stand-in's content channels.
/// </summary>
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
        ClientRuntimeComposition.ResetForTests();
        _server.Stop();
        _content.Delete(true);
        base.Dispose();
    }

    private string ServerBundle => Path.Combine(ContentPublisher.ResourcesDirectory(_content.FullName), "pack-surfaces.bundle");

    [Fact]
    public void Startup_downloads_once_then_only_changed_files_and_the_bundle_store_finds_them()
    {
        Assert.Empty(StartClient());
        Assert.Equal(1u, Snapshot("resources").DownloadCount);
        Assert.True(File.Exists(ContentUpdatePaths.MapFile("first_haven", "map_package.json")));
        Assert.NotNull(RuntimeAssetBundleStore.LoadResourceBundle(ContentPackNames.SurfacePresentationBundle));

        Assert.Empty(StartClient());
        Assert.Equal((0u, 0u), (Snapshot("resources").DownloadCount, Snapshot("maps").DownloadCount));

        File.WriteAllText(ServerBundle, "{\"assets\":{\"changed\":{}}}");
        ContentPublisher.WriteManifest(ContentPublisher.ResourcesDirectory(_content.FullName), "resources");
        Assert.Empty(StartClient());
        Assert.Equal(1u, Snapshot("resources").DownloadCount);
        Assert.Equal(File.ReadAllText(ServerBundle), File.ReadAllText(ContentUpdatePaths.FilePath("resources", "pack-surfaces.bundle")));
    }

    [Fact]
    public void A_file_whose_hash_does_not_match_is_refused_and_the_login_screen_shows_the_failure()
    {
        File.WriteAllText(ServerBundle, "{\"assets\":{\"tampered\":{}}}");

        Assert.StartsWith("Ошибка загрузки: resources: pack-surfaces.bundle:", StartClient());
        Assert.False(File.Exists(ContentUpdatePaths.FilePath("resources", "pack-surfaces.bundle")));
        Assert.False(File.Exists(ContentUpdatePaths.StatePath("resources")));
        Assert.True(File.Exists(ContentUpdatePaths.MapFile("first_haven", "map_package.json")));
    }

    private static ContentUpdateRuntimeState.ChannelSnapshot Snapshot(string channel)
    {
        Assert.True(ContentUpdateRuntimeState.TryGetChannel(channel, out var snapshot));
        return snapshot;
    }

    /// <summary>One start of the client up to the login screen; the login status line.</summary>
    private string StartClient()
    {
        ClientRuntimeComposition.ResetForTests();
        ClientRuntimeComposition.EnsureInstalled();
        var ports = ClientRuntimeComposition.Ports;
        using var memory = new ClientMemoryCleanupCoordinator();
        using var screens = new ClientPrimaryScreenHost(memory);
        using var world = new RuntimeWorldApplicationPort();
        using var flow = new ClientScreenFlowCoordinator(ports.Session, world, screens, memory);
        GameLoadingScreen.ConfigureDependencies(ports.Session, world, screens);
        LoginScreenBootstrap.Configure(ports.World, ports.Session, new CompositionClientConfigurationProvider(), screens);
        using var startup = new ClientStartupCoordinator(flow);

        string baseUrl = "http://127.0.0.1:" + _server.HttpPort + "/content/";
        startup.Begin(new Updates(new ContentUpdateStartupConfiguration(true, "first_haven",
            baseUrl + "resources/manifest.json", baseUrl + "maps/first_haven/manifest.json", 5)));
        startup.ObserveScene(SceneManager.GetActiveScene());
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (screens.State != ClientPrimaryScreenState.Login && DateTime.UtcNow < deadline) { EngineHost.Frame(0.02f); Thread.Sleep(1); }

        Assert.Equal(ClientPrimaryScreenState.Login, screens.State);
        Assert.True(ContentUpdateRuntimeState.StartupCheckCompleted);
        Assert.False(GameLoadingScreen.IsVisible);
        string status = GameObject.Find("StatusText").GetComponent<TMP_Text>().text;
        UnityEngine.Object.DestroyImmediate(GameObject.Find("LoginScreen"));
        return status;
    }

    private sealed class Updates(ContentUpdateStartupConfiguration configuration) : IContentUpdateConfigurationProvider
    {
        public bool TryGetStartupConfiguration(out ContentUpdateStartupConfiguration value)
        {
            value = configuration;
            return true;
        }
    }
}
