using System.Net;
using System.Net.Sockets;
using Alteren.Game.Client;
using Alteren.Protocol;
using AlterenServer;
using Garrovan.Game.Client.Bootstrap.Composition;
using Garrovan.Game.Client.Networking;
using UnityEngine;

namespace Garrovan.Tests.Runtime;

/// <summary>
/// The ports of ClientRuntimeComposition, as the program joins them, against the server stand-in
/// on loopback; frames run through the engine stand-in, whose driver object pumps the runtime.
/// </summary>
public sealed class ClientRuntimeTests : IDisposable
{
    private readonly AlterenServerHost _server = new();
    private readonly DirectoryInfo _content = Directory.CreateTempSubdirectory("alteren-content-");

    public ClientRuntimeTests()
    {
        _server.Start(0, 0, _content.FullName);
        ClientRuntimeComposition.EnsureInstalled();
        Ports.Session.ConfigureAuthEndpoint("127.0.0.1", _server.Port);
    }

    public void Dispose()
    {
        ClientRuntimeComposition.ResetForTests();
        EngineHost.Reset();
        _server.Stop();
        _content.Delete(true);
    }

    private static ClientRuntimePortBundle Ports => ClientRuntimeComposition.Ports;

    [Fact]
    public void UnansweredLoginIsResentUntilTheServerAnswers()
    {
        int port = FreeUdpPort();
        Ports.Session.ConfigureAuthEndpoint("127.0.0.1", port);
        bool completed = false;
        Ports.Session.ConnectAndLogin("cato", "secret", true, () => completed = true, Assert.Fail);
        RunFrames(0.5);

        using var late = new AlterenServerHost();
        late.Start(port, 0, _content.FullName);
        Until(() => completed);
    }

    [Fact]
    public void TeleportRelocatesAndReplicatesInMetres()
    {
        EnterWorld("fay");
        ulong entity = Ports.Developer.ActiveEntityId;
        DeveloperTeleportAccepted accepted = null;
        Ports.Developer.DeveloperTeleportAccepted += a => accepted = a;
        var relocations = new List<AuthoritativeRelocation>();
        ClientRuntimeComposition.Runtime.AuthoritativeRelocated += relocations.Add;

        Ports.Developer.RequestDeveloperTeleport(70.25f, 0f, -30.5f, Mathf.PI / 2f);
        Until(() => accepted != null);
        Until(() => Ports.Developer.Entities.Any(e => e.EntityId == entity && Mathf.Abs(e.Position.z + 30.5f) < 0.002f));

        var relocation = relocations.First(r => r.Kind == AuthoritativeRelocationKind.DeveloperTeleport);
        Assert.Equal(entity, relocation.EntityId);
        Assert.Equal(new Vector3(70.25f, accepted.YMillimeters / 1000f, -30.5f), relocation.Position);
        Assert.Equal(90f, relocation.YawDegrees, 0.1f);
        var state = Ports.Developer.Entities.Single(e => e.EntityId == entity);
        Assert.Equal(70.25f, state.Position.x, 0.002f);
        Assert.Equal(90f, state.YawDegrees, 0.1f);
    }

    private static void LogIn(string account)
    {
        bool completed = false;
        Ports.Session.ConnectAndLogin(account, "secret", true, () => completed = true, Assert.Fail);
        Until(() => completed);
    }

    private static CharacterActivated EnterWorld(string name)
    {
        LogIn(name);
        CharacterCreated created = null;
        CharacterActivated activated = null;
        Ports.Session.CharacterCreated += c => created = c;
        Ports.Session.CharacterActivated += a => activated = a;
        Ports.Session.CreateCharacter(name);
        Until(() => created != null);
        Ports.Session.SelectCharacter(created.Character.CharacterId);
        Until(() => activated != null);
        return activated;
    }

    /// <summary>Runs engine frames until the condition holds, at most five seconds.</summary>
    private static void Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "no answer from the server in time");
            RunFrames(0);
        }
    }

    private static void RunFrames(double seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        do
        {
            EngineHost.Frame(0.016f);
            Thread.Sleep(2);
        } while (DateTime.UtcNow < end);
    }

    private static int FreeUdpPort()
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
    }
}
