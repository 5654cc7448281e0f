using AlterenServer;
using Garrovan.Game.Client.Bootstrap;
using Garrovan.Game.Client.Bootstrap.Composition;
using Garrovan.Game.Client.Networking;
using UnityEngine;

namespace Garrovan.Tests;

/// <summary>
/// The server stand-in on free ports over its own content folder, and the client as the program
/// starts it (the game assembly's hooks, the scene, frames) with the shipped settings pointed at
/// that server, played through the host's commands.
/// </summary>
public abstract class ClientScope : EngineScope
{
    protected readonly AlterenServerHost Server = new();
    protected readonly string ContentPath = Directory.CreateTempSubdirectory("garrovan-content-").FullName;

    protected ClientScope()
    {
        Server.Start(0, 0, ContentPath);
        PointSettingsAtServer();
    }

    public override void Dispose()
    {
        ClientApplicationComposition.ResetForTests();
        ClientRuntimeComposition.ResetForTests();
        RuntimeWorldComposition.ClearCachedReferences();
        base.Dispose();
        Server.Stop();
        Directory.Delete(ContentPath, true);
    }

    protected static ClientRuntimeSettings Settings => ClientCompositionConfig.Load().RuntimeSettings;

    protected static ClientRuntimePortBundle Ports => ClientRuntimeComposition.Ports;

    protected static Transform Player => RuntimeWorldComposition.Player;

    /// <summary>A fresh engine whose shipped settings name this run's server instead of this machine's ports 47000 and 47080.</summary>
    private void PointSettingsAtServer()
    {
        EngineHost.Reset();
        var settings = Settings;
        string http = "127.0.0.1:" + Server.HttpPort;
        settings.gatewayPort = Server.Port;
        settings.geoBaseUrl = settings.geoBaseUrl.Replace("127.0.0.1:47080", http);
        settings.resourcesManifestUrl = settings.resourcesManifestUrl.Replace("127.0.0.1:47080", http);
        settings.mapManifestUrl = settings.mapManifestUrl.Replace("127.0.0.1:47080", http);
    }

    /// <summary>Starts the program; the startup content check runs over the first frames, up to the login screen.</summary>
    protected void StartClient(bool mobile = false)
    {
        EngineHost.Start(typeof(ClientCompositionConfig).Assembly, DataPath, mobile);
        Until(() => Run("screen").Contains("canvas LoginCanvas"));
    }

    /// <summary>Ends the program and starts it again on the same data folder.</summary>
    protected void RestartClient()
    {
        ClientApplicationComposition.ResetForTests();
        ClientRuntimeComposition.ResetForTests();
        PointSettingsAtServer();
        StartClient();
    }

    protected static void Register(string login)
    {
        Run("click RegisterButton");
        Run("type RegistrationLoginInput " + login);
        Run("type RegistrationPasswordInput secret-pass");
        Run("type PasswordConfirmInput secret-pass");
        Run("click SubmitButton");
        Until(() => Run("screen").Contains("canvas CharacterSelectionScreen"));
    }

    /// <summary>Registers the account, creates its character of the same name and clicks Enter.</summary>
    protected static void Enter(string name)
    {
        Register(name);
        Run("type CharacterName " + name);
        Run("click SubmitCreate");
        Until(() => Run("screen").Contains("button Character_"));
        Run("click EnterButton");
    }

    /// <summary>Enters the world and waits for it to load, control on.</summary>
    protected static void EnterWorld(string name)
    {
        Enter(name);
        Until(() => RuntimeWorldComposition.TerrainLoader is { IsLoaded: true }, 30);
        Run("frames 1");
    }

    /// <summary>A command line typed into the open developer console.</summary>
    protected static void Submit(string line)
    {
        Run("type AlterenDevConsoleInput " + line);
        Run("key Enter press");
    }
}
