namespace Alteren.Protocol;

/// <summary>Moves whole datagrams (at most 1200 bytes) between the client and one endpoint.</summary>
public interface IAlterenDatagramTransport : IDisposable
{
    void Connect(string endpoint);
    void Send(byte[] datagram);
    bool TryReceive(byte[] destination, out int length);
}

/// <summary>
/// A transport that frames typed messages itself. False means the message was dropped.
/// </summary>
public interface IAlterenMessageTransport
{
    bool QueueMessage(
        MessageKind kind,
        DeliveryClass deliveryClass,
        TransportChannel channel,
        ulong requestId,
        byte[] payload,
        byte priority,
        ulong coalesceKey);
}

/// <summary>A transport that owns the session state instead of the client.</summary>
public interface IAlterenSessionStateTransport
{
    AlterenClientState SessionState { get; }
}

/// <summary>A transport that mirrors the active character's inventory.</summary>
public interface IAlterenInventoryStateTransport
{
    NativeInventorySnapshot GetInventoryState();
    bool TryGetInventoryItem(ushort slot, out InventoryItemEntry item);
    InventoryItemEntry[] GetInventoryItems(ushort offset, ushort slotCount);
    void ClearInventoryState();
    void ApplyInventoryPage(InventoryPage page);
    void NoteInventoryChanged(InventoryChanged changed);
}

/// <summary>
/// A non-native transport that prepares movement samples for <see cref="AlterenClient.Move"/>.
/// </summary>
public interface IAlterenMovementInputVerifierTransport
{
    NativeUdpTransport.PreparedMovementInput PrepareLocalMovementInput(
        sbyte forward,
        sbyte strafe,
        float yawRadians,
        MovementModeRequest mode,
        bool jump);
}
