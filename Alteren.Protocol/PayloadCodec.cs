/*
 * Turns each protocol message into a byte array and back, with one Encode overload and one named
 * Decode method per message type. Every Encode builds a WireWriter, lets the message write itself
 * into it through its own Encode(ref WireWriter), and returns the writer's ToArray result. Every
 * Decode wraps the given span in a WireReader, lets the message type's static Decode read from it,
 * then calls Finish on the reader before handing the message back. The class holds no state: each
 * call makes its own writer or reader, so calls never depend on one another or on their order.
 */
namespace Alteren.Protocol;

/// <summary>
/// The class is static and has no fields, so it is only a set of entry points. The byte layout of
/// each message is decided by that message's own Encode and Decode, not here. Neither kind of
/// method here writes or reads any marker for the message type, so the caller must already know
/// which Decode method matches the bytes it holds.
/// </summary>
public static class PayloadCodec
{
    /// <summary>
    /// Encode is overloaded on the parameter type, so the compiler picks the overload from the
    /// static type of the argument at the call site. The writer is a local passed by ref, so the
    /// writes AuthLoginRequest.Encode makes are the ones ToArray later sees. The constructor
    /// argument 64 is the same for this and every other message type, whatever the message's size.
    /// </summary>
    public static byte[] Encode(AuthLoginRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    /// <summary>
    /// Decode methods carry the type in their name because C# cannot overload on return type alone.
    /// The result is held in a local so Finish runs after the whole message has been read but
    /// before it is returned. If Decode or Finish throws, the exception reaches the caller and no
    /// message is returned.
    /// </summary>
    public static AuthLoginRequest DecodeAuthLoginRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = AuthLoginRequest.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// If a message type is a class and null is passed, the call to value.Encode throws
    /// NullReferenceException, so no bytes are produced.
    /// </summary>
    public static byte[] Encode(AuthGranted value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    /// <summary>
    /// The parameter is a ReadOnlySpan, so a byte array converts to it implicitly and a slice of a
    /// larger buffer can be passed without copying. For example, buffer.AsSpan(4, 20) gives the
    /// reader only those 20 bytes, so both the message's Decode and Finish work on that slice and
    /// never see the rest of the buffer.
    /// </summary>
    public static AuthGranted DecodeAuthGranted(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = AuthGranted.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// The zone connection messages use the same two steps; their wire layout lives entirely in
    /// ZoneConnectRequest and ZoneAccepted.
    /// </summary>
    public static byte[] Encode(ZoneConnectRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    /// <summary>
    /// An empty span still builds a reader. Whether it yields a message or an exception depends
    /// only on what ZoneConnectRequest.Decode reads and on Finish, not on this method.
    /// </summary>
    public static ZoneConnectRequest DecodeZoneConnectRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = ZoneConnectRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(ZoneAccepted value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static ZoneAccepted DecodeZoneAccepted(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = ZoneAccepted.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// The character selection, activation and release messages each get their own pair. Bytes from
    /// one type's Encode must go back through that same type's Decode method, since nothing here
    /// checks which type produced them.
    /// </summary>
    public static byte[] Encode(CharacterSelectRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static CharacterSelectRequest DecodeCharacterSelectRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = CharacterSelectRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(CharacterActivated value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static CharacterActivated DecodeCharacterActivated(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = CharacterActivated.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(CharacterReleaseRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static CharacterReleaseRequest DecodeCharacterReleaseRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = CharacterReleaseRequest.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// CharacterReleased pairs with the encode and decode pattern above; no extra validation is
    /// added here beyond what the type's Decode and the reader's Finish do.
    /// </summary>
    public static byte[] Encode(CharacterReleased value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static CharacterReleased DecodeCharacterReleased(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = CharacterReleased.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// The order of methods in this class has no effect; the GatherAccepted pair sits further down
    /// next to the movement messages.
    /// </summary>
    public static byte[] Encode(GatherRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static GatherRequest DecodeGatherRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = GatherRequest.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// The dialogue choice messages follow the same pattern; any rule about which choices are valid
    /// lives outside this class.
    /// </summary>
    public static byte[] Encode(DialogueChoiceRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static DialogueChoiceRequest DecodeDialogueChoiceRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = DialogueChoiceRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(DialogueChoiceAccepted value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static DialogueChoiceAccepted DecodeDialogueChoiceAccepted(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = DialogueChoiceAccepted.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// The quest claim and reward messages are passed through unchanged; this class adds no fields
    /// of its own to the payload.
    /// </summary>
    public static byte[] Encode(QuestClaimRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static QuestClaimRequest DecodeQuestClaimRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = QuestClaimRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(QuestRewarded value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static QuestRewarded DecodeQuestRewarded(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = QuestRewarded.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// The vendor transaction messages follow the same pattern; any amounts or items they carry are
    /// written and read only by the message types themselves.
    /// </summary>
    public static byte[] Encode(VendorTransactionRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static VendorTransactionRequest DecodeVendorTransactionRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = VendorTransactionRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(VendorTransactionAccepted value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static VendorTransactionAccepted DecodeVendorTransactionAccepted(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = VendorTransactionAccepted.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// MovementInputRequest, MovementAccepted and OwnerMovementCommitted each have separate pairs,
    /// so a payload written as one of them must be read with that same type's Decode method.
    /// </summary>
    public static byte[] Encode(MovementInputRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static MovementInputRequest DecodeMovementInputRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = MovementInputRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(MovementAccepted value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static MovementAccepted DecodeMovementAccepted(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = MovementAccepted.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(OwnerMovementCommitted value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static OwnerMovementCommitted DecodeOwnerMovementCommitted(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = OwnerMovementCommitted.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(GatherAccepted value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static GatherAccepted DecodeGatherAccepted(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = GatherAccepted.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// The heartbeat messages follow the same pattern; since no state is kept between calls, any
    /// timing or sequence values must travel inside the messages themselves.
    /// </summary>
    public static byte[] Encode(ZoneHeartbeat value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static ZoneHeartbeat DecodeZoneHeartbeat(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = ZoneHeartbeat.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(ZoneHeartbeatAck value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static ZoneHeartbeatAck DecodeZoneHeartbeatAck(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = ZoneHeartbeatAck.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// Rejected has its own pair like any other message; the caller has to know from elsewhere that
    /// the bytes hold a Rejected before calling DecodeRejected.
    /// </summary>
    public static byte[] Encode(Rejected value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static Rejected DecodeRejected(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = Rejected.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// Ping and Pong follow the same pattern; any value echoed from one to the other has to be
    /// copied by the caller, because this class does not link the two.
    /// </summary>
    public static byte[] Encode(Ping value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static Ping DecodePing(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = Ping.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(Pong value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static Pong DecodePong(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = Pong.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// The replication resync and delivery feedback messages are coded here. The
    /// DecodedReplicationFrame type has no pair in this class.
    /// </summary>
    public static byte[] Encode(ReplicationResyncRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static ReplicationResyncRequest DecodeReplicationResyncRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = ReplicationResyncRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(ReplicationDeliveryFeedback value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static ReplicationDeliveryFeedback DecodeReplicationDeliveryFeedback(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = ReplicationDeliveryFeedback.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// The account registration messages follow the same pattern; any credentials in them are
    /// written exactly as AuthRegisterRequest.Encode lays them out.
    /// </summary>
    public static byte[] Encode(AuthRegisterRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static AuthRegisterRequest DecodeAuthRegisterRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = AuthRegisterRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(AuthRegistered value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static AuthRegistered DecodeAuthRegistered(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = AuthRegistered.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// Token refresh and logout messages each have their own Encode overload and named Decode
    /// method.
    /// </summary>
    public static byte[] Encode(AuthRefreshRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static AuthRefreshRequest DecodeAuthRefreshRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = AuthRefreshRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(AuthLogoutRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static AuthLogoutRequest DecodeAuthLogoutRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = AuthLogoutRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(AuthLoggedOut value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static AuthLoggedOut DecodeAuthLoggedOut(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = AuthLoggedOut.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// The password change and recovery messages follow the same pattern; their content is produced
    /// and read only by their own Encode and Decode.
    /// </summary>
    public static byte[] Encode(AuthPasswordChangeRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static AuthPasswordChangeRequest DecodeAuthPasswordChangeRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = AuthPasswordChangeRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(AuthPasswordChanged value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static AuthPasswordChanged DecodeAuthPasswordChanged(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = AuthPasswordChanged.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(AuthPasswordRecoverRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static AuthPasswordRecoverRequest DecodeAuthPasswordRecoverRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = AuthPasswordRecoverRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(AuthPasswordRecovered value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static AuthPasswordRecovered DecodeAuthPasswordRecovered(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = AuthPasswordRecovered.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// The character list and creation messages follow the same pattern; CharacterListResult's pair
    /// comes after CharacterCreated's, which has no effect.
    /// </summary>
    public static byte[] Encode(CharacterListRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static CharacterListRequest DecodeCharacterListRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = CharacterListRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(CharacterCreateRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static CharacterCreateRequest DecodeCharacterCreateRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = CharacterCreateRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(CharacterCreated value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static CharacterCreated DecodeCharacterCreated(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = CharacterCreated.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(CharacterListResult value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static CharacterListResult DecodeCharacterListResult(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = CharacterListResult.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// The character deletion and restoration messages follow the same pattern, one pair per type.
    /// </summary>
    public static byte[] Encode(CharacterDeleteRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static CharacterDeleteRequest DecodeCharacterDeleteRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = CharacterDeleteRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(CharacterDeleted value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static CharacterDeleted DecodeCharacterDeleted(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = CharacterDeleted.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(CharacterRestoreRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static CharacterRestoreRequest DecodeCharacterRestoreRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = CharacterRestoreRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(CharacterRestored value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static CharacterRestored DecodeCharacterRestored(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = CharacterRestored.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// The rename and appearance change messages follow the same pattern, one pair per type.
    /// </summary>
    public static byte[] Encode(CharacterRenameRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static CharacterRenameRequest DecodeCharacterRenameRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = CharacterRenameRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(CharacterRenamed value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static CharacterRenamed DecodeCharacterRenamed(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = CharacterRenamed.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(CharacterAppearanceChangeRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static CharacterAppearanceChangeRequest DecodeCharacterAppearanceChangeRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = CharacterAppearanceChangeRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(CharacterAppearanceChanged value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static CharacterAppearanceChanged DecodeCharacterAppearanceChanged(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = CharacterAppearanceChanged.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// The inventory messages follow the same pattern. Any list carried in an InventoryPage is
    /// written and read entirely by that type.
    /// </summary>
    public static byte[] Encode(InventoryGetRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static InventoryGetRequest DecodeInventoryGetRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = InventoryGetRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(InventoryPage value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static InventoryPage DecodeInventoryPage(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = InventoryPage.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(InventoryMoveRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static InventoryMoveRequest DecodeInventoryMoveRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = InventoryMoveRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(InventorySplitRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static InventorySplitRequest DecodeInventorySplitRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = InventorySplitRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(InventoryChanged value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static InventoryChanged DecodeInventoryChanged(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = InventoryChanged.Decode(ref r); r.Finish(); return result; }
    /// <summary>
    /// The developer teleport and console command messages follow the same pattern; this class puts
    /// no limits on who may encode or decode them.
    /// </summary>
    public static byte[] Encode(DeveloperTeleportRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static DeveloperTeleportRequest DecodeDeveloperTeleportRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = DeveloperTeleportRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(DeveloperTeleportAccepted value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static DeveloperTeleportAccepted DecodeDeveloperTeleportAccepted(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = DeveloperTeleportAccepted.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(DeveloperConsoleCommandRequest value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static DeveloperConsoleCommandRequest DecodeDeveloperConsoleCommandRequest(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = DeveloperConsoleCommandRequest.Decode(ref r); r.Finish(); return result; }
    public static byte[] Encode(DeveloperConsoleCommandAccepted value) { var w = new WireWriter(64); value.Encode(ref w); return w.ToArray(); }
    public static DeveloperConsoleCommandAccepted DecodeDeveloperConsoleCommandAccepted(System.ReadOnlySpan<byte> payload) { var r = new WireReader(payload); var result = DeveloperConsoleCommandAccepted.Decode(ref r); r.Finish(); return result; }
}
