/*
 * Drives one game client through connecting, logging in or registering, zone admission and
 * character activation over a pluggable datagram transport. After that it offers gameplay requests
 * and routes every inbound server datagram to a typed event. Each outbound request takes a nonzero
 * id from a shared counter and is encoded with a per-kind delivery policy. It is then handed
 * either to a transport that queues typed messages or to a raw datagram transport. Inbound traffic
 * is handled only when the caller runs Pump, which feeds each datagram to Dispatch; Dispatch
 * updates the stored Auth, Zone and Character records and the local state before raising the
 * matching event. Many features test the transport's concrete type or optional interfaces, and
 * fall back to defaults or no-ops when the transport lacks them.
 */
using System;

namespace Alteren.Protocol {
    /// <summary>
    /// Managed no-engine walking-client SDK. It owns session state, canonical request IDs,
    /// auth -> zone -> character progression and typed callbacks. It intentionally assumes no
    /// Unity/Godot scene object and can be pumped from any game's fixed-step driver.
    /// </summary>
    public sealed class AlterenClient : IDisposable {
        /// <summary>
        /// The one transport for the client's whole lifetime. The members below type-test it to
        /// choose native, interface-backed or managed behaviour, and Dispose disposes it.
        /// </summary>
        private readonly IAlterenDatagramTransport _transport;
        /// <summary>
        /// Source of every outbound request id. It starts at 1 and is only advanced through
        /// NextNonZero, so returned ids stay nonzero even after the counter wraps.
        /// </summary>
        private ulong _nextRequestId = 1UL;
        /// <summary>
        /// Interaction ids inside gather requests advance on their own, separately from request
        /// ids, so they run 1, 2, 3 no matter how many other requests were sent in between.
        /// </summary>
        private ulong _nextInteractionRequestId = 1UL;
        /// <summary>
        /// Reused for every receive in Pump. The transport reports how many bytes it wrote, and
        /// only that prefix is passed to Dispatch.
        /// </summary>
        private readonly byte[] _receiveBuffer = new byte[1200];
        /// <summary>
        /// Collects replication frames into batches and exposes completed batch ids and ticks for
        /// feedback and resync. It is cleared on connect, zone admission, character activation,
        /// character release and dispose.
        /// </summary>
        private readonly ReplicationBatchAssembler _replicationAssembler = new ReplicationBatchAssembler();
        private bool _disposed;
        /// <summary>
        /// The state reported when the transport does not track its own session. Connect and
        /// successful responses write it directly; requests and rejections go through
        /// SetManagedState.
        /// </summary>
        private AlterenClientState _managedState;
        /// <summary>
        /// Failure generation last reported by TryConsumeNetworkLifecycleFailure. Zero means none
        /// has been reported yet.
        /// </summary>
        private ulong _observedLifecycleFailureGeneration;

        /// <summary>Observable lifecycle state. Session-state transports report their own state.</summary>
        public AlterenClientState State {
            // Disposed wins over everything, then a session-state transport's own value. The
            // managed field is used only when neither applies, so it can differ from what callers
            // see.
            get {
                if (_disposed) return AlterenClientState.Disposed;
                if (_transport is IAlterenSessionStateTransport native) return native.SessionState;
                return _managedState;
            }
        }

        /// <summary>Last auth token/zone grant. It is null before success or after a reset.</summary>
        public AuthGranted Auth { get; private set; }
        /// <summary>Last admitted zone session. Cleared on reconnect.</summary>
        public ZoneAccepted Zone { get; private set; }
        /// <summary>Last activated player token. Cleared on release or reconnect.</summary>
        public CharacterActivated Character { get; private set; }
        /// <summary>
        /// Native inventory view. Transports without inventory state return the default snapshot.
        /// </summary>
        public NativeInventorySnapshot InventoryState {
            // Transports without inventory state yield the default snapshot, not an exception.
            get { return _transport is IAlterenInventoryStateTransport native ? native.GetInventoryState() : default; }
        }
        public bool TryGetInventoryItem(ushort slot, out InventoryItemEntry item) {
            // Other transports report false with a null item.
            if (_transport is IAlterenInventoryStateTransport native) return native.TryGetInventoryItem(slot, out item);
            item = null; return false;
        }
        public InventoryItemEntry[] GetInventoryItems(ushort offset, ushort slotCount) =>
            _transport is IAlterenInventoryStateTransport native ? native.GetInventoryItems(offset, slotCount): Array.Empty<InventoryItemEntry>();

        /// <summary>
        /// Every event is raised synchronously from inside Dispatch, after the client has updated
        /// its own records for that message. During Pump, a handler that throws
        /// WireProtocolException, ArgumentException or InvalidOperationException is reported
        /// through ProtocolFaulted just like a decode error.
        /// </summary>
        public event Action<AlterenResponse<AuthGranted>> AuthGrantedReceived;
        public event Action<AlterenResponse<AuthRegistered>> AuthRegisteredReceived;
        public event Action<AlterenResponse<ZoneAccepted>> ZoneAcceptedReceived;
        public event Action<AlterenResponse<CharacterListResult>> CharacterListReceived;
        public event Action<AlterenResponse<CharacterCreated>> CharacterCreatedReceived;
        public event Action<AlterenResponse<CharacterActivated>> CharacterActivatedReceived;
        public event Action<AlterenResponse<CharacterReleased>> CharacterReleasedReceived;
        public event Action<AlterenResponse<MovementAccepted>> MovementAcceptedReceived;
        public event Action<AlterenResponse<OwnerMovementCommitted>> OwnerMovementCommittedReceived;
        public event Action<AlterenResponse<DeveloperTeleportAccepted>> DeveloperTeleportAcceptedReceived;
        public event Action<AlterenResponse<DeveloperConsoleCommandAccepted>> DeveloperConsoleCommandAcceptedReceived;
        public event Action<AlterenResponse<GatherAccepted>> GatherAcceptedReceived;
        public event Action<AlterenResponse<InventoryPage>> InventoryPageReceived;
        public event Action<AlterenResponse<InventoryChanged>> InventoryChangedReceived;
        public event Action<AlterenResponse<ZoneHeartbeatAck>> HeartbeatAcknowledged;
        /// <summary>
        /// Raised for every rejection kind that Dispatch handles, after any stage reset has been
        /// applied.
        /// </summary>
        public event Action<AlterenRejection> RequestRejected;
        public event Action<AlterenResponse<Pong>> PongReceived;
        public event Action<DecodedReplicationFrame> ReplicationFrameReceived;
        public event Action<DecodedReplicationBatch> ReplicationBatchReceived;
        /// <summary>
        /// Raised only by Pump, never by direct Dispatch calls, when one datagram throws a caught
        /// exception type; the pump then moves on to the next datagram.
        /// </summary>
        public event Action<AlterenProtocolFault> ProtocolFaulted;

        /// <summary>Creates an SDK client using the native UDP transport.</summary>
        public AlterenClient()
            : this(new NativeUdpTransport()) {
        }

        /// <summary>
        /// Dependency-injection constructor for deterministic tests and custom game-owned transports.
        /// </summary>
        public AlterenClient(IAlterenDatagramTransport transport) {
            // A null transport fails here, so no later member needs a null check on it.
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        }

        /// <summary>Connect to a rendezvous endpoint and reset the local handshake chain.</summary>
        public void Connect(string endpoint) {
            EnsureAlive();
            if (string.IsNullOrWhiteSpace(endpoint)) throw new ArgumentException("Endpoint is required.", nameof(endpoint));
            // The transport connects before any local reset. If it throws, the previous Auth,
            // Zone, Character and state stay as they were.
            _transport.Connect(endpoint);
            // Dropping all three records makes every zone and character request throw until the
            // new chain completes again.
            Auth = null; Zone = null; Character = null;
            // Leftover replication and inventory data from the previous endpoint cannot carry into
            // the new session.
            _replicationAssembler.Clear();
            (_transport as IAlterenInventoryStateTransport)?.ClearInventoryState();
            // Assigned directly rather than through SetManagedState. A session-state transport
            // still reports its own value through State.
            _managedState = AlterenClientState.EndpointConnected;
        }

        /// <summary>Send AUTH_LOGIN; the returned local RequestId echoes on AUTH_GRANTED/AUTH_REJECTED.</summary>
        public ulong Login(string accountName, string password) {
            // RequireAtLeast uses an ordered comparison, so login is also allowed from any later
            // stage, not only right after Connect.
            RequireAtLeast(AlterenClientState.EndpointConnected, "Connect to an auth endpoint before login.");
            if (string.IsNullOrWhiteSpace(accountName)) throw new ArgumentException("Account name is required.", nameof(accountName));
            // Only null or empty passwords are refused. A whitespace password is sent as given.
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password is required.", nameof(password));
            // The request id is reserved and the send attempted before the state changes, so a
            // throwing send leaves the state untouched.
            ulong id = Send(MessageKind.AuthLogin, PayloadCodec.Encode(new AuthLoginRequest(accountName, password)));
            SetManagedState(AlterenClientState.Authenticating);
            return id;
        }

        /// <summary>Send AUTH_REGISTER.</summary>
        public ulong Register(string accountName, string password) {
            // Same guards as Login. A success raises AuthRegisteredReceived but does not touch the
            // stored Auth record.
            RequireAtLeast(AlterenClientState.EndpointConnected, "Connect to an auth endpoint before registration.");
            if (string.IsNullOrWhiteSpace(accountName)) throw new ArgumentException("Account name is required.", nameof(accountName));
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password is required.", nameof(password));
            ulong id = Send(MessageKind.AuthRegister, PayloadCodec.Encode(new AuthRegisterRequest(accountName, password)));
            // No inbound handler moves the state out of Authenticating after a registration
            // success, so on managed transports it stays there until a login grant or rejection
            // arrives.
            SetManagedState(AlterenClientState.Authenticating);
            return id;
        }

        /// <summary>
        /// Connect to the authenticated zone endpoint and submit ZONE_CONNECT. The client nonce is
        /// opaque and should be unique per connection attempt.
        /// </summary>
        public ulong JoinZone(ulong clientNonce) {
            EnsureAlive();
            // The zone endpoint and admission ticket both come from the stored grant, so a
            // successful login or a pushed AuthGranted must come first.
            if (Auth == null) throw new InvalidOperationException("AuthGranted has not been received.");
            // Reconnects the same transport to the granted zone endpoint. Zone and Character are
            // not cleared here; they are replaced when ZoneAccepted arrives.
            _transport.Connect(FormatEndpoint(Auth.Zone));
            // The ticket from the grant is paired with the caller's nonce; the client neither
            // stores nor checks the nonce.
            ulong id = Send(MessageKind.ZoneConnect, PayloadCodec.Encode(new ZoneConnectRequest(Auth.AdmissionTicket, clientNonce)));
            // The state moves to ZoneConnecting after the send; ZoneAccepted or ZoneRejected
            // settles it.
            SetManagedState(AlterenClientState.ZoneConnecting);
            return id;
        }

        /// <summary>Activate one character inside the admitted zone. Returns the local request id.</summary>
        public ulong SelectCharacter(ulong characterId) {
            EnsureAlive();
            if (Zone == null) throw new InvalidOperationException("ZoneAccepted has not been received.");
            // Addresses the zone session from the stored ZoneAccepted. Character itself is set
            // only when CharacterActivated arrives.
            ulong id = Send(MessageKind.CharacterSelect, PayloadCodec.Encode(new CharacterSelectRequest(Zone.ZoneSessionId, characterId)));
            SetManagedState(AlterenClientState.CharacterActivating);
            return id;
        }

        /// <summary>Request the account's character roster.</summary>
        public ulong ListCharacters() {
            EnsureAlive();
            if (Zone == null) throw new InvalidOperationException("ZoneAccepted has not been received.");
            // Needs only an admitted zone and leaves the state unchanged, so it works both before
            // and after a character is active.
            return Send(MessageKind.CharacterList, PayloadCodec.Encode(new CharacterListRequest(Zone.ZoneSessionId)));
        }

        /// <summary>Create a character with the given race, class and appearance.</summary>
        public ulong CreateCharacter(string name, ushort raceId, ushort classId, CharacterAppearance appearance, Guid? operationId = null) {
            EnsureAlive();
            if (Zone == null) throw new InvalidOperationException("ZoneAccepted has not been received.");
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Character name is required.", nameof(name));
            // A null appearance is caught here, before any request id is consumed.
            if (appearance == null) throw new ArgumentNullException(nameof(appearance));
            // When no operationId is given, each call makes a fresh Guid. A caller who wants two
            // calls to carry the same operation must pass it in.
            return Send(MessageKind.CharacterCreate, PayloadCodec.Encode(new CharacterCreateRequest(
                Zone.ZoneSessionId, operationId ?? Guid.NewGuid(), name, raceId, classId, appearance)));
        }

        /// <summary>
        /// Ask the zone to deactivate the currently selected character while keeping the same admitted
        /// zone session.
        /// </summary>
        public ulong ReleaseCharacter() {
            EnsureAlive();
            // Both records are needed because the request names the zone session and the active
            // character's id.
            if (Zone == null || Character == null) throw new InvalidOperationException("No active character to release.");
            ulong id = Send(MessageKind.CharacterRelease, PayloadCodec.Encode(new CharacterReleaseRequest(
                Zone.ZoneSessionId,
                Character.CharacterId)));
            // Character stays set until CharacterReleased arrives with a matching id. A
            // CharacterReleaseRejected puts the state back to CharacterActive.
            SetManagedState(AlterenClientState.CharacterReleasing);
            return id;
        }

        /// <summary>
        /// Send an integer developer-only character move request. Millimeter coordinates avoid a
        /// lossy float teleport API; yaw is normalized into the protocol's ±π range and quantized to
        /// milliradians.
        /// </summary>
        public ulong DeveloperTeleport(float xMeters, float yMeters, float zMeters, float yawRadians = 0f) {
            // Turns meters into whole millimeters, rounding half away from zero; for example 2.5 m
            // becomes 2500 and -2.5 m becomes -2500. NaN and infinity throw
            // ArgumentOutOfRangeException. The checked cast throws OverflowException beyond the
            // int range, which is about 2,147,483 m either way.
            int Mm(float meters) {
                if (float.IsNaN(meters) || float.IsInfinity(meters)) throw new ArgumentOutOfRangeException(nameof(meters));
                return checked((int)Math.Round(meters * 1000.0, MidpointRounding.AwayFromZero));
            }

            EnsureAlive();
            if (Zone == null || Character == null) throw new InvalidOperationException("No active character.");
            // Yaw is validated before the coordinates are converted, and any invalid input throws
            // before a request id is taken.
            short yaw = QuantizeYawMilliradians(yawRadians);
            return Send(MessageKind.DeveloperTeleport, PayloadCodec.Encode(new DeveloperTeleportRequest(
                Zone.ZoneSessionId,
                Character.CharacterId,
                Mm(xMeters),
                Mm(yMeters),
                Mm(zMeters),
                yaw)));
        }

        public ulong DeveloperConsoleCommand(string command) {
            EnsureAlive();
            if (Zone == null || Character == null) throw new InvalidOperationException("No active character.");
            // A whitespace-only command is refused, and a valid one is sent trimmed.
            if (string.IsNullOrWhiteSpace(command)) throw new ArgumentException("Command is required.", nameof(command));
            return Send(MessageKind.DeveloperConsoleCommand, PayloadCodec.Encode(
                new DeveloperConsoleCommandRequest(Zone.ZoneSessionId, Character.CharacterId, command.Trim())));
        }

        /// <summary>
        /// Send bounded movement intent. The transport prepares the sample, including a redundant copy
        /// of the previous one. Movement packets remain unreliable and are coalesced: a newer sample
        /// supersedes any older input.
        /// </summary>
        public ulong Move(
            sbyte forward, sbyte strafe, float yawRadians, MovementModeRequest mode = MovementModeRequest.Walk, bool jump = false) {
            EnsureAlive();
            if (Zone == null || Character == null) throw new InvalidOperationException("No active character.");
            // The prepared sample type is nested in NativeUdpTransport, even when a verifier
            // transport supplies it.
            NativeUdpTransport.PreparedMovementInput prepared;
            // The concrete native transport is tested first, so it is used even if it also
            // implements the verifier interface.
            if (_transport is NativeUdpTransport native) {
                prepared = native.PrepareLocalMovementInput(forward, strafe, yawRadians, mode, jump);
            } else if (_transport is IAlterenMovementInputVerifierTransport verifier) {
                prepared = verifier.PrepareLocalMovementInput(forward, strafe, yawRadians, mode, jump);
            } else {
                // There is no managed fallback. Plain datagram transports cannot send movement at
                // all.
                throw new InvalidOperationException("Movement prediction requires the native ALTEREN transport.");
            }
            // The current and redundant samples are copied field by field. The policy is
            // unreliable sequenced with coalesce key 1 and priority 2, so a queue refusal on a
            // message transport is silent and a request id is still returned.
            return Send(MessageKind.MovementInput, PayloadCodec.Encode(new MovementInputRequest(
                Zone.ZoneSessionId,
                Character.CharacterId,
                prepared.ClientTick,
                prepared.Sequence,
                prepared.Forward,
                prepared.Strafe,
                prepared.YawMilliradians,
                prepared.Mode,
                prepared.JumpRequested,
                prepared.RedundantSequence,
                prepared.RedundantClientTick,
                prepared.RedundantForward,
                prepared.RedundantStrafe,
                prepared.RedundantYawMilliradians,
                prepared.RedundantMode,
                prepared.RedundantJumpRequested)));
        }

        /// <summary>
        /// Start a gathering interaction for an exact node. Each request carries its own interaction id.
        /// </summary>
        public ulong Gather(ulong nodeId) {
            EnsureAlive();
            if (Zone == null || Character == null) throw new InvalidOperationException("No active character.");
            // The interaction id is drawn before the send and is not returned. Callers get only
            // the request id that the reply echoes.
            ulong id = NextNonZero(ref _nextInteractionRequestId);
            return Send(MessageKind.GatherRequest, PayloadCodec.Encode(new GatherRequest(
                Zone.ZoneSessionId, Character.CharacterId, id, nodeId)));
        }

        /// <summary>
        /// Request a page of the active character's inventory starting at the given slot offset.
        /// </summary>
        public ulong GetInventory(ushort offset = 0) {
            EnsureAlive();
            if (Zone == null || Character == null) throw new InvalidOperationException("No active character.");
            // The reply is an InventoryPage, which Dispatch applies to the transport's inventory
            // state, if it has one, before raising InventoryPageReceived.
            return Send(MessageKind.InventoryGet, PayloadCodec.Encode(new InventoryGetRequest(
                Zone.ZoneSessionId, Character.CharacterId, offset)));
        }

        /// <summary>
        /// Move an item between two slots. The expected revision forms the precondition; committed
        /// state arrives through INVENTORY_CHANGED.
        /// </summary>
        public ulong MoveInventory(ulong expectedRevision, ushort fromSlot, ushort toSlot, InventoryMoveMode mode) {
            EnsureAlive();
            if (Zone == null || Character == null) throw new InvalidOperationException("No active character.");
            ulong id = Send(MessageKind.InventoryMove, PayloadCodec.Encode(new InventoryMoveRequest(
                Zone.ZoneSessionId, Character.CharacterId, expectedRevision, fromSlot, toSlot, mode)));
            // Only the concrete native transport records the pending command, with operation 1 and
            // zero quantity. This happens after Send returns, so a throwing send records nothing.
            if (_transport is NativeUdpTransport native) native.NoteInventoryCommand(id, expectedRevision, 1, fromSlot, toSlot, 0);
            return id;
        }

        /// <summary>Split a positive quantity from one slot into another.</summary>
        public ulong SplitInventory(ulong expectedRevision, ushort fromSlot, ushort toSlot, uint quantity) {
            EnsureAlive();
            if (Zone == null || Character == null) throw new InvalidOperationException("No active character.");
            // A zero split is refused before a request id is consumed.
            if (quantity == 0) throw new ArgumentOutOfRangeException(nameof(quantity));
            ulong id = Send(MessageKind.InventorySplit, PayloadCodec.Encode(new InventorySplitRequest(
                Zone.ZoneSessionId, Character.CharacterId, expectedRevision, fromSlot, toSlot, quantity)));
            // Recorded as operation 2 with the requested quantity, so the native side can tell a
            // split from a move.
            if (_transport is NativeUdpTransport native) native.NoteInventoryCommand(id, expectedRevision, 2, fromSlot, toSlot, quantity);
            return id;
        }

        /// <summary>
        /// Send a small zone heartbeat.
        /// </summary>
        public ulong Heartbeat() {
            EnsureAlive();
            if (Zone == null) throw new InvalidOperationException("ZoneAccepted has not been received.");
            // Needs only an admitted zone, not an active character, and uses the coalescing
            // heartbeat policy.
            return Send(MessageKind.ZoneHeartbeat, PayloadCodec.Encode(new ZoneHeartbeat(Zone.ZoneSessionId)));
        }

        /// <summary>Send an application-level ping that works in managed and native transports.</summary>
        public ulong Ping(ulong nonce) {
            // Allowed from EndpointConnected onward, so it works before auth as well as inside a
            // zone.
            RequireAtLeast(AlterenClientState.EndpointConnected, "Connect before sending ping.");
            return Send(MessageKind.Ping, PayloadCodec.Encode(new Ping(nonce)));
        }

        /// <summary>
        /// Send the consumer's latest contiguous replication range. This is observability
        /// only: it does not carry a client snapshot.
        /// </summary>
        public ulong SendReplicationDeliveryFeedback() {
            EnsureAlive();
            if (Zone == null || Character == null) throw new InvalidOperationException("No active character for replication feedback.");
            // Reports the assembler's highest completed batch id and tick plus its recent
            // completion bitmap.
            return Send(MessageKind.ReplicationDeliveryFeedback, PayloadCodec.Encode(new ReplicationDeliveryFeedback(
                Zone.ZoneSessionId,
                Character.CharacterId,
                _replicationAssembler.HighestCompletedBatchId,
                _replicationAssembler.HighestCompletedBatchTick,
                _replicationAssembler.RecentCompletedBitmap)));
        }

        /// <summary>
        /// Request a fresh full authoritative replication baseline. The last completed batch and tick
        /// are included with the request.
        /// </summary>
        public ulong RequestReplicationResync(ReplicationResyncReason reason = ReplicationResyncReason.Manual) {
            EnsureAlive();
            if (Zone == null || Character == null) throw new InvalidOperationException("No active character for replication resync.");
            // Carries the last completed batch id and tick, which are separate assembler
            // properties from those used by the feedback message.
            return Send(MessageKind.ReplicationResyncRequest, PayloadCodec.Encode(new ReplicationResyncRequest(
                Zone.ZoneSessionId,
                Character.CharacterId,
                _replicationAssembler.LastCompletedBatchId,
                _replicationAssembler.LastCompletedTick,
                reason)));
        }

        /// <summary>
        /// Drain up to <paramref name="maxDatagrams"/> responses. The caller owns this budget each
        /// loop iteration, preventing one endpoint from consuming an unbounded amount of game time.
        /// </summary>
        public int Pump(int maxDatagrams = 64) {
            EnsureAlive();
            // A zero or negative budget throws instead of doing nothing.
            if (maxDatagrams <= 0) throw new ArgumentOutOfRangeException(nameof(maxDatagrams));
            // Sweep runs once per pump using the current UTC time, and any pending resync reason
            // is sent before the first datagram is read.
            _replicationAssembler.Sweep(DateTime.UtcNow);
            SendPendingReplicationRecovery();
            int count = 0;
            // The budget is checked before TryReceive, so with the default 64, a 65th queued
            // datagram is not read until the next pump.
            while (count < maxDatagrams && _transport.TryReceive(_receiveBuffer, out int written)) {
                try {
                    Dispatch(_receiveBuffer.AsSpan(0, written));
                } catch (Exception error) when (error is WireProtocolException || error is ArgumentException || error is InvalidOperationException) {
                    ProtocolFaulted?.Invoke(new AlterenProtocolFault(error));
                }
                // The resync check also runs after a faulted datagram, so a reason raised during a
                // failed dispatch is not left waiting for the next pump.
                SendPendingReplicationRecovery();
                // Faulted datagrams count toward the budget and the return value.
                ++count;
            }
            return count;
        }

        /// <summary>Testable inbound projection.</summary>
        public void Dispatch(byte[] datagram) {
            if (datagram == null) throw new ArgumentNullException(nameof(datagram));
            // Wraps the array as a span so both overloads share one path.
            Dispatch(datagram.AsSpan());
        }
        /// <summary>Span dispatch used by <see cref="Pump"/>.</summary>
        public void Dispatch(ReadOnlySpan<byte> datagram) {
            EnsureAlive();
            // Splits off the header; payload is the span after it, which most cases decode.
            DatagramHeader header = DatagramCodec.DecodeHeader(datagram, out ReadOnlySpan<byte> payload);
            switch (header.Kind) {
                case MessageKind.AuthGranted: {
                    AuthGranted auth = PayloadCodec.DecodeAuthGranted(payload);
                    // A grant replaces the stored grant and drops zone and character, but does not
                    // clear the assembler or inventory.
                    Auth = auth; Zone = null; Character = null; _managedState = AlterenClientState.Authenticated;
                    AuthGrantedReceived?.Invoke(new AlterenResponse<AuthGranted>(header.RequestId, auth));
                    break;
                }
                case MessageKind.AuthRegistered:
                    AuthRegisteredReceived?.Invoke(new AlterenResponse<AuthRegistered>(header.RequestId, PayloadCodec.DecodeAuthRegistered(payload)));
                    break;
                case MessageKind.ZoneAccepted: {
                    ZoneAccepted zone = PayloadCodec.DecodeZoneAccepted(payload);
                    // Admission drops any character and all assembled replication, since frames
                    // are accepted only for this zone's epoch.
                    Zone = zone; Character = null; _replicationAssembler.Clear(); _managedState = AlterenClientState.ZoneConnected;
                    ZoneAcceptedReceived?.Invoke(new AlterenResponse<ZoneAccepted>(header.RequestId, zone));
                    break;
                }
                case MessageKind.CharacterActivated: {
                    CharacterActivated character = PayloadCodec.DecodeCharacterActivated(payload);
                    // Activation clears both replication assembly and the transport's inventory
                    // view, so pages from a previous character are not mixed in.
                    Character = character; _replicationAssembler.Clear();
                    (_transport as IAlterenInventoryStateTransport)?.ClearInventoryState();
                    _managedState = AlterenClientState.CharacterActive;
                    CharacterActivatedReceived?.Invoke(new AlterenResponse<CharacterActivated>(header.RequestId, character));
                    break;
                }
                case MessageKind.CharacterListResult:
                    CharacterListReceived?.Invoke(new AlterenResponse<CharacterListResult>(header.RequestId, PayloadCodec.DecodeCharacterListResult(payload)));
                    break;
                case MessageKind.CharacterCreated:
                    CharacterCreatedReceived?.Invoke(new AlterenResponse<CharacterCreated>(header.RequestId, PayloadCodec.DecodeCharacterCreated(payload)));
                    break;
                case MessageKind.CharacterReleased: {
                    CharacterReleased released = PayloadCodec.DecodeCharacterReleased(payload);
                    // Character is cleared only when the released id matches. Inventory, assembler
                    // and state are reset either way.
                    if (Character != null && Character.CharacterId == released.CharacterId) Character = null;
                    (_transport as IAlterenInventoryStateTransport)?.ClearInventoryState();
                    _replicationAssembler.Clear();
                    // Returns to ZoneConnected while a zone is held. Without one it falls back to
                    // EndpointConnected.
                    if (!_disposed) _managedState = Zone == null ? AlterenClientState.EndpointConnected : AlterenClientState.ZoneConnected;
                    CharacterReleasedReceived?.Invoke(new AlterenResponse<CharacterReleased>(header.RequestId, released));
                    break;
                }
                case MessageKind.MovementAccepted:
                    MovementAcceptedReceived?.Invoke(new AlterenResponse<MovementAccepted>(header.RequestId, PayloadCodec.DecodeMovementAccepted(payload)));
                    break;
                case MessageKind.OwnerMovementCommitted: {
                    OwnerMovementCommitted committed = PayloadCodec.DecodeOwnerMovementCommitted(payload);
                    // Only the concrete native transport gets the commit, and only for the active
                    // character's id; the event fires for every commit.
                    if (_transport is NativeUdpTransport native && Character != null && Character.CharacterId == committed.CharacterId) {
                        native.CommitLocalMovement(Character.EntityId, committed);
                    }
                    OwnerMovementCommittedReceived?.Invoke(new AlterenResponse<OwnerMovementCommitted>(header.RequestId, committed));
                    break;
                }
                case MessageKind.DeveloperTeleportAccepted:
                    DeveloperTeleportAcceptedReceived?.Invoke(new AlterenResponse<DeveloperTeleportAccepted>(
                        header.RequestId,
                        PayloadCodec.DecodeDeveloperTeleportAccepted(payload)));
                    break;
                case MessageKind.DeveloperConsoleCommandAccepted:
                    DeveloperConsoleCommandAcceptedReceived?.Invoke(new AlterenResponse<DeveloperConsoleCommandAccepted>(
                        header.RequestId,
                        PayloadCodec.DecodeDeveloperConsoleCommandAccepted(payload)));
                    break;
                case MessageKind.GatherAccepted:
                    GatherAcceptedReceived?.Invoke(new AlterenResponse<GatherAccepted>(header.RequestId, PayloadCodec.DecodeGatherAccepted(payload)));
                    break;
                case MessageKind.InventoryPage: {
                    InventoryPage page = PayloadCodec.DecodeInventoryPage(payload);
                    // The page is applied to the transport's inventory state before handlers run,
                    // so handlers see the updated view.
                    if (_transport is IAlterenInventoryStateTransport inventoryState) inventoryState.ApplyInventoryPage(page);
                    InventoryPageReceived?.Invoke(new AlterenResponse<InventoryPage>(header.RequestId, page));
                    break;
                }
                case MessageKind.InventoryChanged: {
                    InventoryChanged changed = PayloadCodec.DecodeInventoryChanged(payload);
                    // The change is recorded before the event, in the same way as pages.
                    if (_transport is IAlterenInventoryStateTransport inventoryState) inventoryState.NoteInventoryChanged(changed);
                    InventoryChangedReceived?.Invoke(new AlterenResponse<InventoryChanged>(header.RequestId, changed));
                    break;
                }
                case MessageKind.ZoneHeartbeatAck:
                    HeartbeatAcknowledged?.Invoke(new AlterenResponse<ZoneHeartbeatAck>(header.RequestId, PayloadCodec.DecodeZoneHeartbeatAck(payload)));
                    break;
                case MessageKind.AuthRejected:
                case MessageKind.ZoneRejected:
                case MessageKind.CharacterRejected:
                case MessageKind.CharacterReleaseRejected:
                case MessageKind.GatherRejected:
                case MessageKind.MovementRejected:
                case MessageKind.CharacterCreateRejected:
                case MessageKind.CharacterDeleteRejected:
                case MessageKind.CharacterRestoreRejected:
                case MessageKind.CharacterRenameRejected:
                case MessageKind.CharacterAppearanceChangeRejected:
                case MessageKind.InventoryRejected:
                case MessageKind.DeveloperTeleportRejected:
                case MessageKind.DeveloperConsoleCommandRejected: {
                    Rejected rejected = PayloadCodec.DecodeRejected(payload);
                    // Only the native transport clears its pending inventory command, matched by
                    // the echoed request id.
                    if (header.Kind == MessageKind.InventoryRejected && _transport is NativeUdpTransport rejectedInventory) {
                        rejectedInventory.NoteInventoryRejected(header.RequestId);
                    }
                    // Rejections are stage-specific. Reset only the local stage that the server refused.
                    switch (header.Kind) {
                        // Rejection kinds not listed in this switch, such as gather, movement,
                        // inventory, create and developer rejections, leave the state unchanged.
                        case MessageKind.AuthRejected: SetManagedState(AlterenClientState.EndpointConnected); break;
                        case MessageKind.ZoneRejected: SetManagedState(AlterenClientState.Authenticated); break;
                        case MessageKind.CharacterRejected: SetManagedState(AlterenClientState.ZoneConnected); break;
                        case MessageKind.CharacterReleaseRejected: SetManagedState(AlterenClientState.CharacterActive); break;
                    }
                    // Handlers receive the rejection kind, the echoed request id and the decoded
                    // code. The rest of the rejected payload is not passed on.
                    RequestRejected?.Invoke(new AlterenRejection(header.Kind, header.RequestId, rejected.Code));
                    break;
                }
                case MessageKind.Pong:
                    PongReceived?.Invoke(new AlterenResponse<Pong>(header.RequestId, PayloadCodec.DecodePong(payload)));
                    break;
                case MessageKind.ReplicationFrame: {
                    try {
                        // Decodes the whole datagram, header included, rather than the payload
                        // span used by the other cases.
                        DecodedReplicationFrame frame = ReplicationCodec.Decode(datagram);
                        // Frames that arrive with no zone, or whose epoch differs from the
                        // admitted zone's, are dropped silently. The break still runs the finally
                        // below.
                        if (Zone == null || frame.ReplicationEpoch != Zone.ReplicationEpoch) break;
                        // Every frame that passes the epoch check is raised before assembly,
                        // whether or not it completes a batch.
                        ReplicationFrameReceived?.Invoke(frame);
                        // Along with the frame, the assembler receives the datagram's full length,
                        // an FNV-1a hash of its bytes and the current UTC time.
                        if (_replicationAssembler.TryAdd(
                                frame,
                                datagram.Length,
                                FingerprintDatagram(datagram),
                                DateTime.UtcNow,
                                out DecodedReplicationBatch completed) && completed != null) {
                            ReplicationBatchReceived?.Invoke(completed);
                        }
                    } finally {
                        // Runs even when decoding throws, so a resync reason raised by the
                        // assembler is sent right away.
                        SendPendingReplicationRecovery();
                    }
                    break;
                }
                default:
                    // Unknown or client-bound kinds throw; Pump turns this into ProtocolFaulted.
                    throw new WireProtocolException($"Unexpected server message kind {header.Kind}.");
            }
        }

        private void SendPendingReplicationRecovery() {
            // The reason is taken before the session check, so without an active zone and
            // character a pending reason is consumed and discarded.
            if (!_replicationAssembler.TryTakeResyncReason(out ReplicationResyncReason reason)) return;
            if (Zone == null || Character == null) return;
            // Sends through the public request path, so it picks up the reliable unordered,
            // priority 0 policy and a normal request id.
            RequestReplicationResync(reason);
        }

        /// <summary>
        /// Tell the native adapter which authoritative entity is this avatar so local input prediction
        /// has an actor to apply to. Managed transports ignore this hook.
        /// </summary>
        public void SetLocalMovementEntity(ulong entityId) {
            // Does nothing for other transports.
            if (_transport is NativeUdpTransport native) native.SetLocalMovementEntity(entityId);
        }

        /// <summary>
        /// Rebase the local actor's predicted movement onto an authoritative position at the given tick.
        /// </summary>
        public void RebaseLocalMovement(ulong entityId, ulong authoritativeTick, long xMillimeters, long yMillimeters, long zMillimeters, uint yawMillidegrees) {
            // Yaw here is in millidegrees, unlike the milliradians used for outbound input. Does
            // nothing for non-native transports.
            if (_transport is NativeUdpTransport native) native.RebaseLocalMovement(entityId, authoritativeTick, xMillimeters, yMillimeters, zMillimeters, yawMillidegrees);
        }

        /// <summary>
        /// Reconcile the local actor's predicted movement; false for managed transports.
        /// </summary>
        public bool TryReconcileLocalMovement(ulong entityId, long xMillimeters, long yMillimeters, long zMillimeters, uint yawMillidegrees, uint deltaMillis, out NativeUdpTransport.LocalMovementCorrection correction) {
            // Other transports give false and a default correction.
            if (_transport is NativeUdpTransport native) return native.TryReconcileLocalMovement(entityId, xMillimeters, yMillimeters, zMillimeters, yawMillidegrees, deltaMillis, out correction);
            correction = default; return false;
        }

        /// <summary>Native pending-inventory state; default for managed transports.</summary>
        public NativeUdpTransport.InventoryPendingState GetNativeInventoryPendingState() =>
            _transport is NativeUdpTransport native ? native.GetInventoryPendingState() : default;

        /// <summary>True when the native client owns an engine-neutral replication registry.</summary>
        public bool HasNativeReplicationRegistry => _transport is NativeUdpTransport;

        /// <summary>Enqueue a fully assembled replication batch into the native registry.</summary>
        public void ApplyNativeReplicationBatch(DecodedReplicationBatch batch) {
            // Unlike the other native hooks, this one throws for non-native transports instead of
            // doing nothing.
            if (!(_transport is NativeUdpTransport native)) throw new InvalidOperationException("Native replication registry requires NativeUdpTransport.");
            native.ApplyReplicationBatch(batch);
        }
        /// <summary>Clear only the native replication mirror, independent of managed callback delivery state.</summary>
        public void ClearNativeReplicationState() {
            // Leaves the managed assembler alone, so callback delivery of batches continues
            // unaffected.
            if (_transport is NativeUdpTransport native) native.ClearReplicationState();
        }
        /// <summary>Number of active native mirrored entities; zero for managed transports.</summary>
        public int NativeReplicationEntityCount =>
            _transport is NativeUdpTransport native ? native.ReplicationEntityCount : 0;
        /// <summary>Copy one native mirrored entity.</summary>
        public bool TryGetNativeReplicationEntity(ulong entityId, out NativeUdpTransport.ReplicationEntitySnapshot snapshot) {
            // Other transports give false and a null snapshot.
            if (_transport is NativeUdpTransport native) return native.TryGetReplicationEntity(entityId, out snapshot);
            snapshot = null; return false;
        }
        /// <summary>
        /// Sample a remote entity's adaptively interpolated render transform; false for managed transports.
        /// </summary>
        public bool TrySampleAdaptiveNativeReplicationRenderTransform(ulong entityId, out NativeUdpTransport.ReplicationRenderTransform transform, out NativeUdpTransport.ReplicationInterpolationState interpolation) {
            // Other transports give false with default transform and interpolation values.
            if (_transport is NativeUdpTransport native) return native.TrySampleAdaptiveReplicationRenderTransform(entityId, out transform, out interpolation);
            transform = default; interpolation = default; return false;
        }

        /// <summary>Bulk adaptive remote render samples; zero for managed transports.</summary>
        public int SampleAdaptiveNativeReplicationRenderTransforms(ref NativeUdpTransport.ReplicationRenderTransform[] transforms, ref NativeUdpTransport.ReplicationInterpolationState[] interpolation) =>
            _transport is NativeUdpTransport native ? native.SampleAdaptiveReplicationRenderTransforms(ref transforms, ref interpolation) : 0;
        /// <summary>
        /// Sample a remote entity interpolated with the given delay; false for managed transports.
        /// </summary>
        public bool TrySampleNativeReplicationRenderTransform(ulong entityId, uint interpolationDelayMillis, out NativeUdpTransport.ReplicationRenderTransform transform) {
            // Uses the caller's fixed delay instead of the adaptive one above. Other transports
            // give false.
            if (_transport is NativeUdpTransport native) return native.TrySampleReplicationRenderTransform(entityId, interpolationDelayMillis, out transform);
            transform = default; return false;
        }

        /// <summary>
        /// Enable the adapter's pre-action gate from content, world and map identity.
        /// </summary>
        public void ConfigureNativeRevisionGate(ulong contentRevision, string contentChecksum, ulong worldRevision, string worldChecksum, ushort mapPackageVersion, string mapChecksum) {
            // Does nothing for non-native transports, so no gate is configured there.
            if (_transport is NativeUdpTransport native) native.ConfigureRevisionGate(contentRevision, contentChecksum, worldRevision, worldChecksum, mapPackageVersion, mapChecksum);
        }

        /// <summary>Poll the native client event queue.</summary>
        public bool TryPollNativeClientEvent(out NativeUdpTransport.ClientEvent value) {
            // Other transports always report that no event is waiting.
            if (_transport is NativeUdpTransport native) return native.TryPollClientEvent(out value);
            value = default; return false;
        }
        /// <summary>Poll one event category by mask.</summary>
        public bool TryPollNativeClientEvent(ulong eventMask, out NativeUdpTransport.ClientEvent value) {
            // Same fallback as the unmasked overload. Only events matching the mask are returned.
            if (_transport is NativeUdpTransport native) return native.TryPollClientEvent(eventMask, out value);
            value = default; return false;
        }

        /// <summary>
        /// Observe a native transport's newest unexpected close once. On true, reason is the
        /// adapter's disconnect reason.
        /// </summary>
        public bool TryConsumeNetworkLifecycleFailure(out NativeUdpTransport.LifecycleFailureReason reason) {
            // Set before any early return, so callers always get a defined reason.
            reason = NativeUdpTransport.LifecycleFailureReason.None;
            if (!(_transport is NativeUdpTransport native)) return false;
            NativeUdpTransport.NativeLifecycleState state = native.GetLifecycleState();
            // Generation zero means no failure has happened. A generation already seen is not
            // reported twice.
            if (state.FailureGeneration == 0 || state.FailureGeneration == _observedLifecycleFailureGeneration) return false;
            // Recorded before the reason is checked, so a generation whose reason is None is
            // consumed without being reported.
            _observedLifecycleFailureGeneration = state.FailureGeneration;
            reason = (NativeUdpTransport.LifecycleFailureReason)state.FailureReason;
            return reason != NativeUdpTransport.LifecycleFailureReason.None;
        }

        /// <summary>Compact native transport state for QA/logging without disclosing credentials.</summary>
        public string GetTransportDiagnostics() {
            // Only counters, timings and state are included, read from the native stats and
            // lifecycle snapshots.
            if (_transport is NativeUdpTransport native) {
                NativeUdpTransport.NativeStats stats = native.GetStats();
                NativeUdpTransport.NativeLifecycleState life = native.GetLifecycleState();
                return $"state={native.SessionState} connected={stats.Connected} tx={stats.DatagramsSent} rx={stats.DatagramsReceived} "
                    + $"reliable_inflight={stats.ReliableInflight} retransmits={stats.ReliableRetransmits} "
                    + $"wrong_session={stats.RxWrongSession} rejected={stats.RxRejected} malformed={stats.MalformedDatagrams} "
                    + $"srtt_us={stats.SrttMicros} rto_us={stats.RtoMicros} "
                    + $"inputs={stats.LocalInputHistoryDepth} inv_pending={stats.InventoryPendingCount} "
                    + $"soft_correct={stats.MovementSoftCorrections} hard_snaps={stats.MovementHardSnaps} "
                    + $"move_overflow={stats.MovementInputHistoryOverflows} move_resync={stats.MovementResyncs} "
                    + $"resync_done={stats.MovementResyncCompletions} commit_timeout={stats.MovementCommitTimeouts} "
                    + $"replay_budget_exhausted={stats.MovementReplayBudgetExhaustions} resync_pending={stats.MovementResyncPending} "
                    + $"stale_commit={stats.MovementStaleCommits} "
                    + $"epoch_mismatch={stats.MovementEpochMismatches} replay_steps={stats.MovementReplaySteps} "
                    + $"commit_age_ms={stats.MovementCommitAgeMillis} error_mm[p50/p95/p99/max]="
                    + $"{stats.MovementErrorP50Millimeters}/{stats.MovementErrorP95Millimeters}/"
                    + $"{stats.MovementErrorP99Millimeters}/{stats.MovementErrorMaxMillimeters} "
                    + $"inbound_age_ms={life.LastInboundAgeMillis} heartbeat_sent={life.HeartbeatsSent} "
                    + $"probe_pending={life.ProbePending} probes_sent={life.ProbesSent}";
            }
            // Other transports are described only by their runtime type name.
            return _transport.GetType().Name;
        }

        /// <summary>Release transport/native resources. The client becomes terminal; callback registrations remain inert.</summary>
        public void Dispose() {
            // Safe to call more than once; later calls return at once.
            if (_disposed) return;
            _disposed = true;
            // The transport is disposed first, and then the records, assembler and managed state
            // are cleared.
            _transport.Dispose();
            Auth = null; Zone = null; Character = null;
            _replicationAssembler.Clear();
            _managedState = AlterenClientState.Disposed;
            // Finalization is suppressed even though the class declares no finalizer.
            GC.SuppressFinalize(this);
        }

        private ulong Send(MessageKind kind, byte[] payload) {
            EnsureAlive();
            // The id is taken before the policy is resolved and the message queued, so a send that
            // throws still uses up an id.
            ulong requestId = NextNonZero(ref _nextRequestId);
            ResolveOutboundPolicy(kind, out DeliveryClass delivery, out TransportChannel channel, out byte priority, out ulong coalesceKey);
            // Message transports get the payload and policy separately and frame the datagram
            // themselves. Plain transports get fully encoded bytes.
            if (_transport is IAlterenMessageTransport native) {
                // Keep the typed LIOR payload/policy intact. Native movement coalesces by exact
                // state key; queue-full may drop only non-critical unreliable samples.
                if (!native.QueueMessage(kind, delivery, channel, requestId, payload, priority, coalesceKey) &&
                    (priority == 0 || delivery == DeliveryClass.ReliableOrdered || delivery == DeliveryClass.ReliableUnordered)) {
                    throw new InvalidOperationException($"LIOR native transport dropped critical/reliable message {kind}.");
                }
                return requestId;
            }
            // The managed path stamps the current zone's transport epoch, or 0 before admission;
            // the other metadata fields are zero.
            TransportMeta meta = new TransportMeta(0, delivery, channel, Zone?.TransportEpoch ?? 0UL, 0U, 0U, 0U, 0UL);
            _transport.Send(DatagramCodec.EncodeWithTransport(kind, meta, requestId, payload));
            return requestId;
        }

        private static void ResolveOutboundPolicy(MessageKind kind, out DeliveryClass delivery, out TransportChannel channel, out byte priority, out ulong coalesceKey) {
            // The defaults apply to any case that does not override them: priority 1 and no
            // coalescing key.
            priority = 1; coalesceKey = 0;
            switch (kind) {
                // Auth and zone-connect messages are unreliable but priority 0, so a native queue
                // refusal throws instead of dropping them silently.
                case MessageKind.AuthLogin:
                case MessageKind.AuthRegister:
                case MessageKind.ZoneConnect:
                    delivery = DeliveryClass.Unreliable;
                    channel = TransportChannel.SessionControl;
                    priority = 0; return;
                // Roster and creation travel reliable and ordered on the gameplay channel with
                // critical priority.
                case MessageKind.CharacterList:
                case MessageKind.CharacterCreate:
                    delivery = DeliveryClass.ReliableOrdered;
                    channel = TransportChannel.GameplayOperations;
                    priority = 0; return;
                // Selection and release share the session-control channel with the handshake,
                // reliable and ordered.
                case MessageKind.CharacterSelect:
                case MessageKind.CharacterRelease:
                    delivery = DeliveryClass.ReliableOrdered;
                    channel = TransportChannel.SessionControl;
                    priority = 0; return;
                // Gameplay and inventory operations keep the default priority 1, so on a native
                // queue they are refused loudly only because their delivery is reliable.
                case MessageKind.GatherRequest:
                case MessageKind.InventoryGet:
                case MessageKind.InventoryMove:
                case MessageKind.InventorySplit:
                    delivery = DeliveryClass.ReliableOrdered;
                    channel = TransportChannel.GameplayOperations; return;
                // Coalesce keys 1 to 4 are unique to movement, heartbeat, ping and feedback, so a
                // newer message replaces only an older one of the same kind.
                case MessageKind.MovementInput:
                    delivery = DeliveryClass.UnreliableSequenced;
                    channel = TransportChannel.RealtimeInput; priority = 2; coalesceKey = 1; return;
                case MessageKind.ZoneHeartbeat:
                    delivery = DeliveryClass.UnreliableSequenced;
                    channel = TransportChannel.SessionControl; priority = 2; coalesceKey = 2; return;
                case MessageKind.Ping:
                    delivery = DeliveryClass.Unreliable;
                    channel = TransportChannel.TransportControl; priority = 2; coalesceKey = 3; return;
                case MessageKind.ReplicationDeliveryFeedback:
                    delivery = DeliveryClass.UnreliableSequenced;
                    channel = TransportChannel.TransportControl; priority = 3; coalesceKey = 4; return;
                // Resync requests are reliable but unordered and critical, so they cannot be
                // silently dropped.
                case MessageKind.ReplicationResyncRequest:
                    delivery = DeliveryClass.ReliableUnordered;
                    channel = TransportChannel.SessionControl; priority = 0; return;
                default:
                    // Unlisted kinds, such as developer teleport and console commands, default to
                    // reliable unordered gameplay messages at priority 1.
                    delivery = DeliveryClass.ReliableUnordered;
                    channel = TransportChannel.GameplayOperations; return;
            }
        }

        /// <summary>
        /// 64-bit FNV-1a over every byte: xor in the byte, then multiply by the FNV prime, with the
        /// multiply wrapping in unchecked arithmetic. Identical datagrams always give the same
        /// value.
        /// </summary>
        private static ulong FingerprintDatagram(ReadOnlySpan<byte> datagram) {
            ulong hash = 14695981039346656037UL;
            for (int index = 0; index < datagram.Length; ++index) {
                hash ^= datagram[index];
                hash *= 1099511628211UL;
            }
            return hash;
        }

        private static ulong NextNonZero(ref ulong counter) {
            // Returns the current value and advances. When the counter has wrapped to 0, it skips
            // ahead: with the counter at ulong.MaxValue one call returns MaxValue and leaves 0,
            // and the next call returns 1 and leaves 2.
            ulong value = counter;
            ++counter;
            if (value != 0) return value;
            value = counter;
            ++counter;
            if (value != 0) return value;
            return 1UL;
        }
        private static short QuantizeYawMilliradians(float yawRadians) {
            if (float.IsNaN(yawRadians) || float.IsInfinity(yawRadians)) throw new ArgumentOutOfRangeException(nameof(yawRadians));
            // Normalize before quantizing so the boundary is exactly ±π and the response is canonical.
            const double TwoPi = Math.PI * 2.0;
            // C# remainder keeps the dividend's sign, so the result lies within one full turn of
            // zero. For example 7.0 becomes about 0.7168 and then 717; -4.0 stays -4.0 here, is
            // below -π, and moves to about 2.2832, giving 2283.
            double normalized = yawRadians % TwoPi;
            if (normalized > Math.PI) normalized -= TwoPi;
            else if (normalized < -Math.PI) normalized += TwoPi;
            // Milliradians are rounded half away from zero. Because π×1000 is about 3141.59,
            // normalized values can round up to ±3142 but no further, which the range check
            // allows.
            double rounded = Math.Round(normalized * 1000.0, MidpointRounding.AwayFromZero);
            if (rounded < -3142.0 || rounded > 3142.0) throw new ArgumentOutOfRangeException(nameof(yawRadians), "Normalized yaw is outside the protocol range.");
            // The range check above guarantees the cast fits in a short without wrapping.
            return (short)rounded;
        }
        private static string FormatEndpoint(ZoneEndpoint endpoint) {
            // A null endpoint throws here, before the transport is touched.
            if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));
            string host = endpoint.Host;
            // A host containing a colon, such as an IPv6 literal, is wrapped in brackets unless it
            // already both starts with "[" and ends with "]", so the port separator appended below
            // stays unambiguous.
            if (host.IndexOf(':') >= 0 && (!host.StartsWith("[", StringComparison.Ordinal) || !host.EndsWith("]", StringComparison.Ordinal))) {
                host = "[" + host + "]";
            }
            // The result is host, colon, port, with the port in its default decimal form.
            return host + ":" + endpoint.Port.ToString();
        }
        private void SetManagedState(AlterenClientState state) {
            // Does nothing for session-state transports, whose State comes from the transport
            // itself.
            if (!(_transport is IAlterenSessionStateTransport)) _managedState = state;
        }
        private void RequireAtLeast(AlterenClientState state, string message) {
            EnsureAlive();
            // Relies on the declared numeric order of AlterenClientState members, and on State, so
            // session-state transports are judged by their own reported state.
            if (State < state) throw new InvalidOperationException(message);
        }
        private void EnsureAlive() {
            // Every public request and Dispatch call goes through this, so after Dispose they all
            // throw instead of touching the disposed transport.
            if (_disposed) throw new ObjectDisposedException(nameof(AlterenClient));
        }
    }
}
