/*
 * Lets the inventory layer read and change item slots on the shared AlterenClientRuntime through
 * IInventoryNetworkPort. Reads (the snapshot, a single slot or a slot range) and writes
 * (requesting a page, moving, splitting) all go straight to the runtime. The inventory events are
 * wired onto the runtime's events, so this adapter holds no inventory data itself.
 */
using System;
using Garrovan.Game.Client.Inventory.Ports;
using Alteren.Game.Client;
using Alteren.Protocol;

namespace Garrovan.Game.Client.Networking
{
    internal sealed class AlterenInventoryNetworkAdapter : IInventoryNetworkPort
    {
        private readonly AlterenClientRuntime runtime;

        public AlterenInventoryNetworkAdapter(AlterenClientRuntime runtime)
        {
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        public bool IsInWorld => runtime.IsInWorld;

        public NativeInventorySnapshot InventoryState => runtime.InventoryState;

        public event Action<InventoryPage> InventoryReceived
        {
            add => runtime.InventoryReceived += value;
            remove => runtime.InventoryReceived -= value;
        }

        public event Action<InventoryChanged> InventoryChanged
        {
            add => runtime.InventoryChanged += value;
            remove => runtime.InventoryChanged -= value;
        }

        public event Action<AlterenRejection> RequestRejected
        {
            add => runtime.RequestRejected += value;
            remove => runtime.RequestRejected -= value;
        }

        public event Action WorldReset
        {
            add => runtime.WorldReset += value;
            remove => runtime.WorldReset -= value;
        }

        /// <summary>
        /// Follows the Try pattern: the runtime's boolean result and out value are returned as they
        /// are, so callers should check the result before using item.
        /// </summary>
        public bool TryGetInventoryItem(ushort slot, out InventoryItemEntry item)
        {
            return runtime.TryGetInventoryItem(slot, out item);
        }

        public InventoryItemEntry[] GetInventoryItems(ushort offset, ushort slotCount)
        {
            return runtime.GetInventoryItems(offset, slotCount);
        }

        public void RequestInventory(ushort offset = 0)
        {
            runtime.RequestInventory(offset);
        }

        /// <summary>
        /// The revision is forwarded untouched along with the slots and mode, and this adapter
        /// neither reads nor checks it. The same holds for the quantity in SplitInventory.
        /// </summary>
        public void MoveInventory(
            ulong revision,
            ushort from,
            ushort to,
            InventoryMoveMode mode)
        {
            runtime.MoveInventory(revision, from, to, mode);
        }

        public void SplitInventory(ulong revision, ushort from, ushort to, uint quantity)
        {
            runtime.SplitInventory(revision, from, to, quantity);
        }
    }
}
