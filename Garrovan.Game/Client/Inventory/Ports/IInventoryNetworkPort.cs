/*
 * Defines the inventory code's view of the network. It reads a snapshot or single slots, requests
 * pages by offset and sends move and split operations. Results, rejections and world resets arrive
 * as events.
 */
using System;
using Alteren.Protocol;

namespace Garrovan.Game.Client.Inventory.Ports
{
    public interface IInventoryNetworkPort
    {
        bool IsInWorld { get; }
        NativeInventorySnapshot InventoryState { get; }

        event Action<InventoryPage> InventoryReceived;
        event Action<InventoryChanged> InventoryChanged;
        event Action<AlterenRejection> RequestRejected;
        event Action WorldReset;

        bool TryGetInventoryItem(ushort slot, out InventoryItemEntry item);
        InventoryItemEntry[] GetInventoryItems(ushort offset, ushort slotCount);
        void RequestInventory(ushort offset = 0);
        /// <summary>
        /// Move and split each carry a ulong revision ahead of the slot indices.
        /// </summary>
        void MoveInventory(ulong revision, ushort from, ushort to, InventoryMoveMode mode);
        void SplitInventory(ulong revision, ushort from, ushort to, uint quantity);
    }
}
