using System;
using System.Collections.Generic;
using Alteren.Protocol;
using Garrovan.Game.Client;
using Garrovan.Game.Client.Content;
using Garrovan.Game.Client.Input;
using Garrovan.Game.Client.Inventory.Ports;
using Garrovan.Game.Content;
using Garrovan.Game.Localization;
using Garrovan.Game.UI.Components;
using Garrovan.Game.UI.Navigation;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Garrovan.Game.UI.Desktop.Inventory
{
    /// <summary>
    /// The desktop inventory window, toggled by the Inventory binding. It shows the pages the port
    /// receives, moves an item dropped on another slot and splits the selected stack; every command
    /// carries the revision of the last page or change, and each change refreshes the pages.
    /// </summary>
    public sealed class InventoryController : MonoBehaviour
    {
        /// <summary>
        /// Slots in one page: the server answers a request at an offset with the items of the next
        /// 24 slots (the inventory_page_entries bound).
        /// </summary>
        private const ushort PageSlots = 24;
        private const int SlotsPerRow = 8;

        private static InventoryController instance;

        private IInventoryNetworkPort port;
        private GameObject canvasRoot;
        private RectTransform grid;
        private TMP_Text statusText;
        private readonly List<GarrovanItemSlot> slots = new List<GarrovanItemSlot>();
        private InventoryItemEntry[] items = Array.Empty<InventoryItemEntry>();
        private ulong revision;
        /// <summary>
        /// Offset of the page the running refresh waits for; -1 when no refresh runs.
        /// </summary>
        private int awaitedOffset = -1;
        private GarrovanItemSlot selected;
        private UiLayerHandle layer;

        public bool IsOpen => canvasRoot.activeSelf;

        /// <summary>
        /// One window per scene: a new scene's composition creates it again, and a new port
        /// replaces the old one's subscriptions.
        /// </summary>
        public static InventoryController EnsureCreated(IInventoryNetworkPort port)
        {
            if (instance == null)
            {
                instance = new GameObject(nameof(InventoryController)).AddComponent<InventoryController>();
            }

            instance.Bind(port);
            return instance;
        }

        public void Toggle()
        {
            UiScreenRouter.Toggle(layer.Id);
            if (IsOpen)
            {
                SetStatus(string.Empty, false);
                Refresh();
            }
        }

        private void Awake()
        {
            canvasRoot = new GameObject("InventoryCanvas", typeof(RectTransform));
            canvasRoot.transform.SetParent(transform, false);
            RuntimeMenuKit.CreateCanvas(canvasRoot, 12000);
            Image panel = RuntimeMenuKit.CreateImage(
                "InventoryPanel",
                canvasRoot.transform,
                GarrovanUiTheme.Panel);
            panel.rectTransform.sizeDelta = new Vector2(SlotsPerRow * 78f + 40f, 620f);
            RuntimeMenuKit.AddVerticalLayout(panel.gameObject, 10f, new RectOffset(20, 20, 16, 16));
            TMP_Text title = RuntimeMenuKit.CreateText(
                "Title",
                panel.transform,
                "inventory.title",
                28f,
                FontStyles.Bold,
                TextAlignmentOptions.Center);
            RuntimeMenuKit.Layout(title.gameObject, 40f);
            grid = RuntimeMenuKit.CreateContainer("InventoryGrid", panel.transform);
            RuntimeMenuKit.AddVerticalLayout(grid.gameObject, 6f);
            RuntimeMenuKit.Layout(grid.gameObject, flexibleHeight: 1f);
            statusText = RuntimeMenuKit.CreateText(
                "InventoryStatus",
                panel.transform,
                string.Empty,
                18f,
                FontStyles.Normal,
                TextAlignmentOptions.Center);
            RuntimeMenuKit.Layout(statusText.gameObject, 28f);
            RuntimeMenuKit.CreateButton("SplitButton", panel.transform, "inventory.split", SplitSelected, 46f);
            canvasRoot.SetActive(false);
            layer = UiScreenRouter.Register("inventory", UiLayerOptions.Window, canvasRoot.SetActive);
        }

        private void OnDestroy()
        {
            Bind(null);
            layer?.Dispose();
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>
        /// While the window is open its layer takes gameplay bindings away, so the same key is read
        /// from the keyboard to close it.
        /// </summary>
        private void Update()
        {
            Key key = GameKeyBindings.Get(GameBindingAction.Inventory);
            bool closePressed = IsOpen && key != Key.None && Keyboard.current != null &&
                Keyboard.current[key].wasPressedThisFrame;
            if (closePressed || GameKeyBindings.WasPressedThisFrame(GameBindingAction.Inventory))
            {
                Toggle();
            }
        }

        private void Bind(IInventoryNetworkPort value)
        {
            if (ReferenceEquals(port, value))
            {
                return;
            }

            if (port != null)
            {
                port.InventoryReceived -= OnInventoryReceived;
                port.InventoryChanged -= OnInventoryChanged;
                port.RequestRejected -= OnRequestRejected;
                port.WorldReset -= OnWorldReset;
            }

            port = value;
            if (port != null)
            {
                port.InventoryReceived += OnInventoryReceived;
                port.InventoryChanged += OnInventoryChanged;
                port.RequestRejected += OnRequestRejected;
                port.WorldReset += OnWorldReset;
            }
        }

        /// <summary>
        /// Requests the pages from the first one on; each page asks for the next until all slots are
        /// known.
        /// </summary>
        private void Refresh()
        {
            if (port == null || !port.IsInWorld)
            {
                return;
            }

            awaitedOffset = 0;
            port.RequestInventory(0);
        }

        private void OnInventoryReceived(InventoryPage page)
        {
            revision = page.Revision;
            if (items.Length != page.SlotsTotal)
            {
                items = new InventoryItemEntry[page.SlotsTotal];
                BuildSlots();
            }

            // The page's slots are emptied first: a slot the page leaves out holds nothing.
            int end = Math.Min(page.Offset + PageSlots, items.Length);
            for (int slot = page.Offset; slot < end; slot++)
            {
                items[slot] = null;
            }

            foreach (InventoryItemEntry item in page.Items)
            {
                if (item.Slot < items.Length)
                {
                    items[item.Slot] = item;
                }
            }

            for (int slot = page.Offset; slot < end; slot++)
            {
                Show(slot);
            }

            // Only the awaited page asks for the next, so the pages of an earlier refresh do not
            // carry its chain on.
            if (page.Offset == awaitedOffset)
            {
                awaitedOffset = end < items.Length ? end : -1;
                if (awaitedOffset >= 0)
                {
                    port.RequestInventory((ushort)awaitedOffset);
                }
            }
        }

        private void OnInventoryChanged(InventoryChanged changed)
        {
            revision = changed.Revision;
            SetStatus(string.Empty, false);
            if (IsOpen)
            {
                Refresh();
            }
        }

        /// <summary>
        /// A refused command leaves the inventory as it was; the window says why.
        /// </summary>
        private void OnRequestRejected(AlterenRejection rejection)
        {
            if (rejection.Kind == MessageKind.InventoryRejected)
            {
                SetStatus(GameLocalization.Format("inventory.rejected", rejection.Code), true);
            }
        }

        private void OnWorldReset()
        {
            UiScreenRouter.Close(layer.Id);
            revision = 0;
            awaitedOffset = -1;
            Array.Clear(items, 0, items.Length);
            for (int slot = 0; slot < items.Length; slot++)
            {
                Show(slot);
            }
        }

        private void BuildSlots()
        {
            // Destroy takes effect at the frame's end, so the old rows are hidden at once.
            for (int i = grid.childCount - 1; i >= 0; i--)
            {
                GameObject row = grid.GetChild(i).gameObject;
                row.SetActive(false);
                Destroy(row);
            }

            slots.Clear();
            selected = null;
            RectTransform currentRow = null;
            for (int slot = 0; slot < items.Length; slot++)
            {
                if (slot % SlotsPerRow == 0)
                {
                    currentRow = RuntimeMenuKit.CreateContainer("InventoryRow" + slot / SlotsPerRow, grid);
                    HorizontalLayoutGroup layout = RuntimeMenuKit.AddHorizontalLayout(currentRow.gameObject, 6f);
                    layout.childForceExpandWidth = false;
                    RuntimeMenuKit.Layout(currentRow.gameObject, 72f);
                }

                GarrovanItemSlot view = GarrovanUiFactory.ItemSlot(
                    currentRow,
                    "InventorySlot" + slot,
                    new Vector2(72f, 72f));
                view.Bind(0, slot.ToString(), string.Empty, null, 0, Select);
                ushort target = (ushort)slot;
                view.gameObject.AddComponent<GarrovanDropTarget>()
                    .Configure(view.SlotId, null, source => Drop(source, target));
                slots.Add(view);
            }
        }

        /// <summary>
        /// The slot shows the item's content name, or its definition id when the content catalog
        /// does not name it, and the quantity.
        /// </summary>
        private void Show(int slot)
        {
            InventoryItemEntry item = items[slot];
            if (item == null)
            {
                slots[slot].Clear(GameLocalization.Get("inventory.empty"));
                return;
            }

            ServerContentEntry content = FindContent(item.DefinitionId);
            string label = content != null && !string.IsNullOrWhiteSpace(content.DisplayName)
                ? content.DisplayName
                : "#" + item.DefinitionId;
            slots[slot].Bind(
                item.InstanceId,
                slots[slot].SlotId,
                label,
                content != null ? content.Icon : null,
                item.Quantity,
                Select);
        }

        private ServerContentEntry FindContent(ulong definitionId)
        {
            ServerContentCatalog contentCatalog = ContentAssetResolver.Shared.Catalog;
            return contentCatalog != null && contentCatalog.TryGet((int)definitionId, out ServerContentEntry entry)
                ? entry
                : null;
        }

        private void Select(GarrovanItemSlot slot)
        {
            if (selected != null)
            {
                selected.SetSelected(false);
            }

            selected = slot;
            selected.SetSelected(true);
        }

        /// <summary>
        /// Onto an empty slot the item moves, onto a stack of the same item it merges, onto another
        /// item the two swap.
        /// </summary>
        private void Drop(GarrovanItemSlot source, ushort to)
        {
            int from = slots.IndexOf(source);
            if (from < 0 || from == to || items[from] == null)
            {
                return;
            }

            InventoryItemEntry target = items[to];
            InventoryMoveMode mode = target == null ? InventoryMoveMode.Move
                : target.DefinitionId == items[from].DefinitionId ? InventoryMoveMode.Merge
                : InventoryMoveMode.Swap;
            port.MoveInventory(revision, (ushort)from, to, mode);
        }

        /// <summary>
        /// Half of the selected stack goes to the first empty slot.
        /// </summary>
        private void SplitSelected()
        {
            int from = selected != null ? slots.IndexOf(selected) : -1;
            if (from < 0 || items[from] == null || items[from].Quantity < 2)
            {
                SetStatus(GameLocalization.Get("inventory.select_stack"), true);
                return;
            }

            int to = Array.IndexOf(items, null);
            if (to < 0)
            {
                SetStatus(GameLocalization.Get("inventory.no_free_slot"), true);
                return;
            }

            port.SplitInventory(revision, (ushort)from, (ushort)to, items[from].Quantity / 2);
        }

        private void SetStatus(string text, bool error)
        {
            statusText.text = text;
            statusText.color = error ? RuntimeMenuKit.ErrorText : RuntimeMenuKit.MutedText;
        }
    }
}
