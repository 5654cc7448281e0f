using Alteren.Protocol;
using AlterenServer;
using Garrovan.Game.Client.Bootstrap.Composition;
using Garrovan.Game.Client.Input;
using Garrovan.Game.Client.Networking;
using Garrovan.Game.UI.Components;
using Garrovan.Game.UI.Desktop.Inventory;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Garrovan.Tests.Inventory;

/// <summary>
/// The inventory window over the composition's inventory port, in the world of the server stand-in,
/// whose character starts with 20 of item 1001 in slot 0 and 5 of item 1002 in slot 1 (48 slots).
/// </summary>
public sealed class InventoryControllerTests : IDisposable
{
    private readonly string dataPath = Path.Combine(Path.GetTempPath(), "garrovan-inventory-" + Guid.NewGuid().ToString("N"));
    private readonly AlterenServerHost server = new();
    private readonly DirectoryInfo content = Directory.CreateTempSubdirectory("alteren-content-");

    public InventoryControllerTests()
    {
        EngineHost.Reset();
        EngineHost.Start(typeof(InventoryControllerTests).Assembly, dataPath, false);
        server.Start(0, 0, content.FullName);
        ClientRuntimeComposition.EnsureInstalled();
        Ports.Session.ConfigureAuthEndpoint("127.0.0.1", server.Port);
        DesktopInputContextState.SetWorldState(Ports.World);
        EnterWorld("ivy");
        InventoryController.EnsureCreated(Ports.Inventory);

        Press(Key.I);
        Until(() => Text(0, "Label") == "#1001" && Text(47, "Label") == "Пусто");
    }

    public void Dispose()
    {
        ClientRuntimeComposition.ResetForTests();
        EngineHost.Reset();
        server.Stop();
        content.Delete(true);
        if (Directory.Exists(dataPath)) Directory.Delete(dataPath, true);
    }

    private static ClientRuntimePortBundle Ports => ClientRuntimeComposition.Ports;

    [Fact]
    public void DraggedItemMovesAndTheSelectedStackSplits()
    {
        Drag(0, 10);
        Until(() => Text(10, "Label") == "#1001" && Text(0, "Label") == "Пусто");

        Slot(10).OnPointerClick(new PointerEventData(EventSystem.current));
        Find("SplitButton").GetComponent<Button>().onClick.Invoke();
        Until(() => Text(0, "Quantity") == "×10");

        Assert.Equal(("#1001", "×10"), (Text(10, "Label"), Text(10, "Quantity")));
    }

    [Fact]
    public void TheSameKeyOrEscClosesTheWindowAndGivesPlayBack()
    {
        Assert.False(DesktopInputContextState.AllowsGameplayInput);
        Press(Key.I);
        Assert.Null(Find("InventoryCanvas"));

        Press(Key.I);
        Press(Key.Escape);
        Assert.Null(Find("InventoryCanvas"));
        Assert.True(DesktopInputContextState.AllowsGameplayInput);
    }

    [Fact]
    public void MoveWithAStaleRevisionShowsTheRejection()
    {
        Drag(0, 10);
        Drag(1, 11);
        Until(() => Find("InventoryStatus").GetComponent<TMP_Text>().text.Contains(nameof(RejectCode.InventoryRevisionMismatch)));
        Until(() => Text(10, "Label") == "#1001");

        Assert.Equal("#1002", Text(1, "Label"));
    }

    private static void Press(Key key)
    {
        Keyboard.current[key].QueueState(true);
        EngineHost.Frame(0.016f);
        Keyboard.current[key].QueueState(false);
        EngineHost.Frame(0.016f);
    }

    /// <summary>Begin drag, drop and end drag as the event system sends them, with no frame between.</summary>
    private static void Drag(int from, int to)
    {
        var data = new PointerEventData(EventSystem.current);
        Slot(from).OnBeginDrag(data);
        Slot(to).GetComponent<GarrovanDropTarget>().OnDrop(data);
        Slot(from).OnEndDrag(data);
    }

    private static GameObject Find(string name) =>
        Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

    private static GarrovanItemSlot Slot(int slot) => Find("InventorySlot" + slot)?.GetComponent<GarrovanItemSlot>();

    private static string Text(int slot, string child) => Slot(slot)?.transform.Find(child).GetComponent<TMP_Text>().text;

    private static void EnterWorld(string name)
    {
        bool loggedIn = false;
        CharacterCreated created = null;
        CharacterActivated activated = null;
        Ports.Session.CharacterCreated += c => created = c;
        Ports.Session.CharacterActivated += a => activated = a;
        Ports.Session.ConnectAndLogin(name, "secret", true, () => loggedIn = true, Assert.Fail);
        Until(() => loggedIn);
        Ports.Session.CreateCharacter(name);
        Until(() => created != null);
        Ports.Session.SelectCharacter(created.Character.CharacterId);
        Until(() => activated != null);
    }

    /// <summary>Runs engine frames until the condition holds, at most five seconds.</summary>
    private static void Until(Func<bool> condition)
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
