/*
 * UI tests of the inventory window against the server, run through the client's command channel.
 * The constructor runs before every test: it enters the world, opens the window with I, and waits
 * until slot 0 shows item 1001 and slot 47, the last of 48, shows the empty-slot label. Slots are
 * looked up by name among active objects, and their Label and Quantity text children are read.
 * Drag calls the slot handlers directly, so no frame passes between begin, drop and end.
 */
using Alteren.Protocol;
using Garrovan.Game.Client.Input;
using Garrovan.Game.UI.Components;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Garrovan.Tests.Inventory;

/// <summary>
/// The inventory window in the world, opened with its key, over the server stand-in,
/// whose character starts with 20 of item 1001 in slot 0 and 5 of item 1002 in slot 1 (48 slots).
/// </summary>
public sealed class InventoryControllerTests : ClientScope
{
    public InventoryControllerTests()
    {
        StartClient();
        EnterWorld("ivy");

        Run("key I press");
        Until(() => Text(0, "Label") == "#1001" && Text(47, "Label") == "Пусто");
    }

    [Fact]
    public void DraggedItemMovesAndTheSelectedStackSplits()
    {
        Drag(0, 10);
        Until(() => Text(10, "Label") == "#1001" && Text(0, "Label") == "Пусто");
        // Once emptied by the move, the source slot goes back to the theme's surface colour.
        Assert.Equal(GarrovanUiTheme.Surface, Slot(0).GetComponent<Image>().color);

        Run("click InventorySlot10");
        // Splitting the selected stack of 20 in slot 10 puts 10 into slot 0, and slot 10 keeps
        // item 1001 with 10.
        Run("click SplitButton");
        Until(() => Text(0, "Quantity") == "×10");

        Assert.Equal(("#1001", "×10"), (Text(10, "Label"), Text(10, "Quantity")));
    }

    [Fact]
    public void TheSameKeyOrEscClosesTheWindowAndGivesPlayBack()
    {
        Assert.False(DesktopInputContextState.AllowsGameplayInput);
        Run("key I press");
        Assert.Null(Find("InventoryCanvas"));

        // Reopened with I, the window also closes on Escape, and gameplay input comes back.
        Run("key I press");
        Run("key Escape press");
        Assert.Null(Find("InventoryCanvas"));
        Assert.True(DesktopInputContextState.AllowsGameplayInput);
    }

    [Fact]
    public void ClosingTheWindowMidDragEndsTheDrag()
    {
        // A drag is begun but never ended; closing the window must remove the drag ghost and clear
        // the static active drag.
        Slot(0).OnBeginDrag(new PointerEventData(EventSystem.current));
        Run("key I press");
        Run("key I press");

        Assert.Null(Find("ItemDragGhost"));
        Assert.Null(GarrovanItemSlot.ActiveDrag);
    }

    [Fact]
    public void MoveWithAStaleRevisionShowsTheRejection()
    {
        // The second move is sent before the first is confirmed, so it carries the old revision.
        // The server rejects it and the status shows the reject code's name, while the first move
        // still lands and item 1002 stays in slot 1.
        Drag(0, 10);
        Drag(1, 11);
        Until(() => Find("InventoryStatus").GetComponent<TMP_Text>().text.Contains(nameof(RejectCode.InventoryRevisionMismatch)));
        Until(() => Text(10, "Label") == "#1001");

        Assert.Equal("#1002", Text(1, "Label"));
    }

    /// <summary>Begin drag, drop and end drag as the event system sends them, with no frame between.</summary>
    private static void Drag(int from, int to)
    {
        var data = new PointerEventData(EventSystem.current);
        Slot(from).OnBeginDrag(data);
        Slot(to).GetComponent<GarrovanDropTarget>().OnDrop(data);
        Slot(from).OnEndDrag(data);
    }

    /// <summary>
    /// Searches every loaded object, inactive ones included, but keeps only those active in the
    /// hierarchy, so a closed window's objects count as absent.
    /// </summary>
    private static GameObject Find(string name) =>
        Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

    private static GarrovanItemSlot Slot(int slot) => Find("InventorySlot" + slot)?.GetComponent<GarrovanItemSlot>();

    /// <summary>
    /// Returns null when the slot itself is not found.
    /// </summary>
    private static string Text(int slot, string child) => Slot(slot)?.transform.Find(child).GetComponent<TMP_Text>().text;
}
