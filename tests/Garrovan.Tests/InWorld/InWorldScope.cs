using Alteren.Protocol;
using AlterenServer;
using Garrovan.Game.Client.Bootstrap.Composition;
using Garrovan.Game.Client.Input;
using Garrovan.Game.Client.Networking;
using Garrovan.Game.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Garrovan.Tests.InWorld;

/// <summary>
/// The in-world screens as the composition joins them: the runtime's ports against the server
/// stand-in, the input context fed with the world port, and the developer UI, which adds the pause
/// menu in GameScene. A character enters the world through the session port.
/// </summary>
public abstract class InWorldScope : IDisposable
{
    private readonly AlterenServerHost server = new();
    private readonly DirectoryInfo content = Directory.CreateTempSubdirectory("inworld-content-");
    protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "garrovan-inworld-" + Guid.NewGuid().ToString("N"));

    protected InWorldScope()
    {
        server.Start(0, 0, content.FullName);
        EngineHost.Reset();
        EngineHost.Start(typeof(InWorldScope).Assembly, DataPath, false);
        ClientRuntimeComposition.EnsureInstalled();
        Ports.Session.ConfigureAuthEndpoint("127.0.0.1", server.Port);
        DesktopInputContextState.SetWorldState(Ports.World);
        RuntimeDeveloperUiController.EnsureCreated(Ports.Developer);
        EngineHost.Frame(0.016f);
    }

    public void Dispose()
    {
        ClientRuntimeComposition.ResetForTests();
        EngineHost.Reset();
        server.Stop();
        content.Delete(true);
        if (Directory.Exists(DataPath)) Directory.Delete(DataPath, true);
    }

    protected static ClientRuntimePortBundle Ports => ClientRuntimeComposition.Ports;

    protected static void EnterWorld(string name)
    {
        bool loggedIn = false;
        Ports.Session.ConnectAndLogin(name, "secret", true, () => loggedIn = true, Assert.Fail);
        Until(() => loggedIn);
        CharacterCreated created = null;
        Ports.Session.CharacterCreated += c => created = c;
        Ports.Session.CreateCharacter(name);
        Until(() => created != null);
        Ports.Session.SelectCharacter(created.Character.CharacterId);
        Until(() => Ports.Session.IsInWorld);
        EngineHost.Frame(0.016f);
    }

    protected static void Press(Key key)
    {
        Keyboard.current[key].QueueState(true);
        EngineHost.Frame(0.016f);
        Keyboard.current[key].QueueState(false);
        EngineHost.Frame(0.016f);
    }

    protected static void Click(string name)
    {
        GameObject.Find(name).GetComponent<Button>().onClick.Invoke();
        EngineHost.Frame(0.016f);
    }

    protected static bool Active(string name) => GameObject.Find(name) != null;

    protected static void Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "no answer from the server in time");
            EngineHost.Frame(0.016f);
            Thread.Sleep(2);
        }
    }
}
