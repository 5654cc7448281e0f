/*
 * Wraps one AlterenClient behind a per-frame Pump: the client's reply events land in the handlers
 * here, which advance a small login state machine, record authoritative relocations, keep the
 * managed and native entity registries in step, and raise the results again as this class's own
 * events. The login flow lives in the step and flow fields. ConnectAndLogin begins it, only
 * replies whose request id is at or after the step's first send advance it, Pump resends or fails
 * it, and EndFlow ends it before any completion or failure callback runs. Both entity registries
 * are dropped together whenever the session, zone or character changes, and listeners hear
 * EntitiesCleared each time. Positions go out as rounded millimetres and yaw as millidegrees
 * wrapped into 0..359999, and both come back divided by 1000.
 */
using System;
using System.Diagnostics;
using Alteren.Game.Client.Replication;
using Alteren.Protocol;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Alteren.Game.Client
{
    /// <summary>
    /// The game's one network session: owns an AlterenClient over the native UDP transport, runs
    /// register → login → zone join → character list with resends of the unreliable steps, keeps
    /// the replicated entities, sends the zone heartbeat and converts engine units (metres,
    /// degrees, seconds) to the protocol's (mm, millidegrees or mrad, ms). Everything, callbacks
    /// included, runs on the thread that calls <see cref="Pump"/>.
    /// </summary>
    public sealed class AlterenClientRuntime : IDisposable
    {
        /// <summary>
        /// Pump resends an unanswered step once at least this many seconds have passed since its
        /// latest send.
        /// </summary>
        private const double ResendIntervalSeconds = 1.0;
        /// <summary>
        /// Counts sends per step, the first included. A step first sent at t is resent at t+1
        /// through t+4 and fails at about t+5, when the fifth send has waited a full interval.
        /// </summary>
        private const int MaxSendAttempts = 5;
        /// <summary>
        /// Measured in Now() seconds, and only while the client knows a zone.
        /// </summary>
        private const double HeartbeatIntervalSeconds = 1.0;
        /// <summary>
        /// Every CreateCharacter sends this same appearance; callers of this class cannot choose
        /// another.
        /// </summary>
        private static readonly CharacterAppearance DefaultAppearance =
            new CharacterAppearance(0, 1, 1, 0x3B2A1E, 0xE0B89A);

        /// <summary>
        /// The login step waiting for its reply; None when no flow runs. Each step is resent until
        /// answered or out of attempts.
        /// </summary>
        private enum FlowStep { None, Registering, LoggingIn, JoiningZone }

        private readonly AlterenClient client;
        /// <summary>
        /// Managed mirror of the replicated entities; ClearEntities always clears it together with
        /// the client's native replication state.
        /// </summary>
        private readonly ReplicatedEntityRegistry entities = new ReplicatedEntityRegistry();
        /// <summary>
        /// Set only by ConfigureAuthEndpoint; ConnectAndLogin throws while it is null or empty.
        /// </summary>
        private string authHost;
        private int authPort;
        /// <summary>
        /// Pump reads this to decide on resends and to route a lost connection through Fail while a
        /// flow runs.
        /// </summary>
        private FlowStep step;
        /// <summary>
        /// Id of the current step's first send, reset to 0 by StartStep and filled by the next
        /// SendStep; IsStepReply ignores replies with a smaller id.
        /// </summary>
        private ulong stepFirstRequestId;
        /// <summary>
        /// Time of the latest send of the current step; the resend timer in Pump counts from it.
        /// </summary>
        private double stepSentAt;
        private int stepAttempts;
        private string flowLogin;
        /// <summary>
        /// Kept only while a flow runs, because every register and login resend needs it; EndFlow
        /// drops it.
        /// </summary>
        private string flowPassword;
        /// <summary>
        /// Fixed per ConnectAndLogin, so every JoinZone resend in one flow carries the same value.
        /// </summary>
        private ulong flowZoneNonce;
        /// <summary>
        /// At most one of flowCompleted and flowFailed runs per flow, because both are cleared by
        /// EndFlow before either is invoked.
        /// </summary>
        private Action flowCompleted;
        private Action<string> flowFailed;
        private double nextHeartbeatAt;
        /// <summary>
        /// Meaningful only while hasRelocation is true. Connecting and releasing the character
        /// clear that flag, and Relocate sets it.
        /// </summary>
        private AuthoritativeRelocation lastRelocation;
        private bool hasRelocation;

        public AlterenClientRuntime()
        {
            // The client lives for the whole runtime; every handler below is subscribed once here
            // and never removed.
            client = new AlterenClient();
            client.AuthRegisteredReceived += OnAuthRegistered;
            client.AuthGrantedReceived += OnAuthGranted;
            client.ZoneAcceptedReceived += OnZoneAccepted;
            // These lambdas pass the reply value straight through with no change to runtime state,
            // unlike the named handlers.
            client.CharacterListReceived += response => CharactersReceived?.Invoke(response.Value);
            client.CharacterCreatedReceived += response => CharacterCreated?.Invoke(response.Value);
            client.CharacterActivatedReceived += OnCharacterActivated;
            client.CharacterReleasedReceived += OnCharacterReleased;
            client.MovementAcceptedReceived += response => MovementAccepted?.Invoke(response.Value);
            client.OwnerMovementCommittedReceived += OnOwnerMovementCommitted;
            client.DeveloperTeleportAcceptedReceived += OnDeveloperTeleportAccepted;
            client.DeveloperConsoleCommandAcceptedReceived +=
                response => DeveloperConsoleCommandAccepted?.Invoke(response.Value);
            client.InventoryPageReceived += response => InventoryReceived?.Invoke(response.Value);
            client.InventoryChangedReceived += response => InventoryChanged?.Invoke(response.Value);
            client.RequestRejected += OnRequestRejected;
            client.ReplicationBatchReceived += OnReplicationBatch;
            // Protocol faults are only logged; they raise no event of this class.
            client.ProtocolFaulted +=
                fault => Debug.LogWarning("[ALTEREN] Protocol fault: " + fault.Error.Message);
        }

        /// <summary>
        /// Both checks are needed: a known character alone does not mean the client has reached
        /// CharacterActive.
        /// </summary>
        public bool IsInWorld =>
            client.Character != null && client.State == AlterenClientState.CharacterActive;
        public AlterenClientState State => client.State;
        /// <summary>
        /// Host and port joined with a colon, the form passed to client.Connect and shown in status
        /// texts; empty until configured.
        /// </summary>
        public string AuthEndpoint =>
            string.IsNullOrEmpty(authHost) ? string.Empty : authHost + ":" + authPort;
        /// <summary>
        /// Set only through SetStage, together with a StatusChanged text.
        /// </summary>
        public string NetworkStage { get; private set; } = "idle";
        /// <summary>
        /// 0 means no active character; TryReconcileLocalMovement stops on it.
        /// </summary>
        public ulong ActiveEntityId => client.Character?.EntityId ?? 0UL;
        public ulong ZoneContentRevision => client.Zone?.ContentRevision ?? 0UL;
        public string ZoneContentChecksum => client.Zone?.ContentChecksum ?? string.Empty;
        public string TransportDiagnostics => client.GetTransportDiagnostics();
        public ReplicatedEntityRegistry Entities => entities;
        public NativeInventorySnapshot InventoryState => client.InventoryState;

        public event Action<string> StatusChanged;
        public event Action Authenticated;
        public event Action<CharacterListResult> CharactersReceived;
        public event Action<CharacterCreated> CharacterCreated;
        public event Action<CharacterActivated> CharacterActivated;
        public event Action<CharacterReleased> CharacterReleased;
        public event Action<AlterenRejection> RequestRejected;
        public event Action<string> ConnectionFailed;
        /// <summary>
        /// The world was lost without a CharacterReleased: a new login or a dead connection.
        /// </summary>
        public event Action WorldReset;
        public event Action<DeveloperTeleportAccepted> DeveloperTeleportAccepted;
        public event Action<DeveloperConsoleCommandAccepted> DeveloperConsoleCommandAccepted;
        public event Action<InventoryPage> InventoryReceived;
        public event Action<InventoryChanged> InventoryChanged;
        public event Action<ReplicatedEntityState> EntityEntered;
        public event Action<ReplicatedEntityState, ChangeMask> EntityChanged;
        public event Action<ulong> EntityLeft;
        /// <summary>All replicated entities were dropped (new zone, character or world loss).</summary>
        public event Action EntitiesCleared;
        public event Action<AuthoritativeRelocation> AuthoritativeRelocated;
        public event Action<MovementAccepted> MovementAccepted;
        public event Action<OwnerMovementCommitted> OwnerMovementCommitted;

        /// <summary>
        /// Nothing is validated here; the values take effect at the next ConnectAndLogin.
        /// </summary>
        public void ConfigureAuthEndpoint(string host, int port)
        {
            authHost = host;
            authPort = port;
        }

        /// <summary>
        /// Connects to the auth endpoint, registers first when asked, logs in and joins the zone the
        /// grant names, then asks for the character list. <paramref name="completed"/> runs when the
        /// zone accepts the session; <paramref name="failed"/> gets the text of a rejection or of a
        /// step that stayed unanswered after its resends.
        /// </summary>
        public void ConnectAndLogin(
            string login,
            string password,
            bool registerFirst,
            Action completed,
            Action<string> failed)
        {
            if (string.IsNullOrEmpty(authHost))
            {
                throw new InvalidOperationException("The auth endpoint is not configured.");
            }

            // Read before Connect, which forgets the character.
            bool wasInWorld = IsInWorld;
            // Connecting restarts the session, so a flow left over from before is simply replaced
            // by the StartStep below.
            client.Connect(AuthEndpoint);
            // Entities and the last relocation belong to the old session and are dropped before
            // any new reply can arrive.
            ClearEntities();
            hasRelocation = false;
            if (wasInWorld) WorldReset?.Invoke();
            flowLogin = login;
            flowPassword = password;
            // UTC ticks give each ConnectAndLogin call a fresh zone nonce.
            flowZoneNonce = (ulong)DateTime.UtcNow.Ticks;
            flowCompleted = completed;
            flowFailed = failed;
            // The first send happens right away; Pump handles the later resends.
            StartStep(registerFirst ? FlowStep.Registering : FlowStep.LoggingIn);
        }

        public void SelectCharacter(ulong characterId)
        {
            // The outcome arrives as OnCharacterActivated or as a CharacterRejected rejection,
            // which puts the stage back to in_zone.
            client.SelectCharacter(characterId);
            SetStage("activating", "Activating character " + characterId);
        }

        public void CreateCharacter(string name, ushort raceId, ushort classId)
        {
            client.CreateCharacter(name, raceId, classId, DefaultAppearance);
        }

        public void ReleaseCharacter()
        {
            client.ReleaseCharacter();
            SetStage("releasing", "Releasing character");
        }

        public void Move(sbyte forward, sbyte strafe, float yawRadians, bool run, bool jump)
        {
            // Only Run and Walk can be requested from here.
            MovementModeRequest mode = run ? MovementModeRequest.Run : MovementModeRequest.Walk;
            client.Move(forward, strafe, yawRadians, mode, jump);
        }

        public bool TryGetLastAuthoritativeRelocation(out AuthoritativeRelocation relocation)
        {
            relocation = lastRelocation;
            return hasRelocation;
        }

        /// <summary>
        /// Reconciles the predicted pose with the native movement state. Mode 0 = no correction,
        /// 1 = soft, higher = hard.
        /// </summary>
        public bool TryReconcileLocalMovement(
            Vector3 position,
            float yawDegrees,
            float deltaTime,
            out Vector3 correctedPosition,
            out float correctedYaw,
            out uint mode,
            out float authoritativeVerticalVelocity,
            out bool authoritativeGrounded,
            out bool authoritativeJumpLatched)
        {
            // The outputs start as echoes of the inputs, so a false return leaves the caller's
            // pose unchanged.
            correctedPosition = position;
            correctedYaw = yawDegrees;
            mode = 0;
            authoritativeVerticalVelocity = 0f;
            authoritativeGrounded = false;
            authoritativeJumpLatched = false;
            ulong entityId = ActiveEntityId;
            // Without an active character there is nothing to reconcile against.
            if (entityId == 0) return false;
            if (!client.TryReconcileLocalMovement(
                    entityId,
                    Millimeters(position.x),
                    Millimeters(position.y),
                    Millimeters(position.z),
                    Millidegrees(yawDegrees),
                    (uint)Math.Round(Math.Max(0f, deltaTime) * 1000.0),
                    out NativeUdpTransport.LocalMovementCorrection correction)) return false;
            // The native correction comes in millimetres and millidegrees, and each is divided by
            // 1000 back to engine units.
            correctedPosition = new Vector3(
                correction.WorldXMillimeters / 1000f,
                correction.WorldYMillimeters / 1000f,
                correction.WorldZMillimeters / 1000f);
            correctedYaw = correction.YawMillidegrees / 1000f;
            mode = correction.Mode;
            authoritativeVerticalVelocity = correction.VerticalVelocityMillimetersPerSecond / 1000f;
            // The native flags are integers, and any non-zero value counts as true.
            authoritativeGrounded = correction.Grounded != 0;
            authoritativeJumpLatched = correction.JumpLatched != 0;
            return true;
        }

        public ulong RequestDeveloperTeleport(float x, float y, float z, float yawRadians)
        {
            // Returns the client's request id. The acceptance comes later through
            // OnDeveloperTeleportAccepted, which relocates the active character.
            return client.DeveloperTeleport(x, y, z, yawRadians);
        }

        public ulong RequestDeveloperConsoleCommand(string command)
        {
            return client.DeveloperConsoleCommand(command);
        }

        public void RequestFullReplicationResync()
        {
            client.RequestReplicationResync();
        }

        public bool TryGetInventoryItem(ushort slot, out InventoryItemEntry item)
        {
            return client.TryGetInventoryItem(slot, out item);
        }

        public InventoryItemEntry[] GetInventoryItems(ushort offset, ushort slotCount)
        {
            return client.GetInventoryItems(offset, slotCount);
        }

        public void RequestInventory(ushort offset)
        {
            client.GetInventory(offset);
        }

        public void MoveInventory(ulong revision, ushort from, ushort to, InventoryMoveMode mode)
        {
            // The revision is passed through unchanged, so the caller must supply the inventory
            // revision it acted on.
            client.MoveInventory(revision, from, to, mode);
        }

        public void SplitInventory(ulong revision, ushort from, ushort to, uint quantity)
        {
            client.SplitInventory(revision, from, to, quantity);
        }

        /// <summary>
        /// Interpolated render transforms of the replicated entities (native registry).
        /// </summary>
        public int SampleRenderTransforms(
            ref NativeUdpTransport.ReplicationRenderTransform[] renderTransforms,
            ref NativeUdpTransport.ReplicationInterpolationState[] interpolationStates)
        {
            return client.SampleAdaptiveNativeReplicationRenderTransforms(
                ref renderTransforms,
                ref interpolationStates);
        }

        /// <summary>
        /// Call once per frame: receives and dispatches replies, resends an unanswered login step,
        /// sends the zone heartbeat and reports a connection the transport declared dead.
        /// </summary>
        public void Pump()
        {
            // After Dispose, Pump returns without touching the client.
            if (client.State == AlterenClientState.Disposed) return;
            // Replies first, so a step answered this frame is not sent again.
            client.Pump();
            double now = Now();
            // Resend timing runs only while a flow step is pending and a full interval has passed
            // since its latest send.
            if (step != FlowStep.None && now - stepSentAt >= ResendIntervalSeconds)
            {
                // All sends used up: the step fails instead of sending again.
                if (stepAttempts >= MaxSendAttempts)
                {
                    string server = step == FlowStep.JoiningZone
                        ? "the zone server"
                        : "the auth server " + AuthEndpoint;
                    Fail("No answer from " + server + ".");
                }
                else
                {
                    SendStep();
                }
            }
            if (client.Zone != null && now >= nextHeartbeatAt)
            {
                // The next deadline counts from now, not from the previous deadline, so a long
                // frame yields one heartbeat rather than a burst.
                nextHeartbeatAt = now + HeartbeatIntervalSeconds;
                client.Heartbeat();
            }
            // Consuming the failure means it is reported once, not on every following frame.
            if (client.TryConsumeNetworkLifecycleFailure(
                    out NativeUdpTransport.LifecycleFailureReason reason))
            {
                string text = "Connection lost: " + reason + ".";
                // Read before clearing, so WorldReset fires only if a character was actually
                // active.
                bool wasInWorld = IsInWorld;
                ClearEntities();
                if (wasInWorld) WorldReset?.Invoke();
                // Fail also raises ConnectionFailed, so listeners hear that event exactly once on
                // either branch.
                if (step != FlowStep.None) Fail(text);
                else
                {
                    SetStage("disconnected", text);
                    ConnectionFailed?.Invoke(text);
                }
            }
        }

        public void Dispose()
        {
            step = FlowStep.None;
            client.Dispose();
        }

        private void StartStep(FlowStep next)
        {
            step = next;
            // Each step gets its own full set of sends and its own first request id.
            stepAttempts = 0;
            stepFirstRequestId = 0;
            switch (next)
            {
                case FlowStep.Registering:
                    SetStage("registering", "Registering account " + flowLogin + " at " + AuthEndpoint);
                    break;
                case FlowStep.LoggingIn:
                    SetStage("logging_in", "Logging in as " + flowLogin + " at " + AuthEndpoint);
                    break;
                case FlowStep.JoiningZone:
                    SetStage(
                        "joining_zone",
                        "Joining zone " + client.Auth.Zone.Host + ":" + client.Auth.Zone.Port);
                    break;
            }
            // A step's first send happens at once, not on the next Pump.
            SendStep();
        }

        /// <summary>
        /// Sends (or resends) the current unreliable step; replies to any attempt count.
        /// </summary>
        private void SendStep()
        {
            ulong id;
            switch (step)
            {
                case FlowStep.Registering: id = client.Register(flowLogin, flowPassword); break;
                case FlowStep.LoggingIn: id = client.Login(flowLogin, flowPassword); break;
                // The default branch serves JoiningZone; SendStep is only reached while step is
                // not None.
                default: id = client.JoinZone(flowZoneNonce); break;
            }
            // Only the first send's id is kept, so a reply to that send or to any later resend
            // still passes IsStepReply.
            if (stepFirstRequestId == 0) stepFirstRequestId = id;
            stepAttempts++;
            stepSentAt = Now();
        }

        private bool IsStepReply(FlowStep expected, ulong requestId)
        {
            // A reply that arrives after its step has moved on is ignored, e.g. a late AuthGranted
            // once the zone join has begun.
            return step == expected && requestId >= stepFirstRequestId;
        }

        private void Fail(string text)
        {
            // The flow ends before its callback runs, so the callback may start a new one.
            Action<string> failed = flowFailed;
            // Captured above and cleared here, so a new flow started from the callback keeps its
            // own callbacks and is not wiped afterwards.
            EndFlow();
            SetStage("failed", text);
            ConnectionFailed?.Invoke(text);
            failed?.Invoke(text);
        }

        private void EndFlow()
        {
            step = FlowStep.None;
            // Only the secret is dropped; flowLogin stays for later status texts.
            flowPassword = null;
            flowCompleted = null;
            flowFailed = null;
        }

        private void OnAuthRegistered(AlterenResponse<AuthRegistered> response)
        {
            // A successful registration goes straight on to logging in with the same login and
            // password.
            if (IsStepReply(FlowStep.Registering, response.RequestId)) StartStep(FlowStep.LoggingIn);
        }

        private void OnAuthGranted(AlterenResponse<AuthGranted> response)
        {
            if (!IsStepReply(FlowStep.LoggingIn, response.RequestId)) return;
            SetStage("authenticated", "Authenticated as " + flowLogin);
            Authenticated?.Invoke();
            // The grant names the zone server that StartStep reads from client.Auth.
            StartStep(FlowStep.JoiningZone);
        }

        private void OnZoneAccepted(AlterenResponse<ZoneAccepted> response)
        {
            if (!IsStepReply(FlowStep.JoiningZone, response.RequestId)) return;
            // As in Fail: the flow ends before its callback runs.
            Action completed = flowCompleted;
            EndFlow();
            // A fresh zone session starts with no entities, whatever the old connection left
            // behind.
            ClearEntities();
            // The first heartbeat is due one interval after acceptance, not on the next Pump.
            nextHeartbeatAt = Now() + HeartbeatIntervalSeconds;
            SetStage("in_zone", "Zone session accepted");
            // Asked before the completion callback, so the list request is always sent even if the
            // callback starts something else.
            client.ListCharacters();
            completed?.Invoke();
        }

        private void OnRequestRejected(AlterenRejection rejection)
        {
            // Listeners see every rejection before any flow handling.
            RequestRejected?.Invoke(rejection);
            if (IsStepReply(FlowStep.Registering, rejection.RequestId) ||
                IsStepReply(FlowStep.LoggingIn, rejection.RequestId))
            {
                // During register or login only an AuthRejected ends the flow; any other kind
                // leaves the step resending until its attempts run out.
                if (rejection.Kind == MessageKind.AuthRejected) Fail("Authentication rejected: " + rejection.Code);
            }
            else if (IsStepReply(FlowStep.JoiningZone, rejection.RequestId) &&
                     rejection.Kind == MessageKind.ZoneRejected)
            {
                Fail("Zone join rejected: " + rejection.Code);
            }
            else if (rejection.Kind == MessageKind.CharacterRejected)
            {
                // The zone session continues after a refused activation; only the stage and status
                // change.
                SetStage("in_zone", "Character activation rejected: " + rejection.Code);
            }
        }

        private void OnCharacterActivated(AlterenResponse<CharacterActivated> response)
        {
            CharacterActivated activated = response.Value;
            ClearEntities();
            // The server's yaw comes in milliradians, and the native movement code needs
            // millidegrees.
            uint yawMillidegrees = MilliradiansToMillidegrees(activated.YawMilliradians);
            // The entity is set first, then its movement is rebased on the server's tick and pose.
            client.SetLocalMovementEntity(activated.EntityId);
            client.RebaseLocalMovement(
                activated.EntityId,
                activated.ZoneTick,
                activated.XMillimeters,
                activated.YMillimeters,
                activated.ZMillimeters,
                yawMillidegrees);
            SetStage("in_world", "Character " + activated.CharacterId + " active as entity " + activated.EntityId);
            // Kept before the activation event: its listeners build the world and replay it.
            Relocate(
                activated.EntityId,
                activated.ZoneTick,
                activated.XMillimeters,
                activated.YMillimeters,
                activated.ZMillimeters,
                activated.YawMilliradians,
                AuthoritativeRelocationKind.CharacterActivation);
            CharacterActivated?.Invoke(activated);
        }

        private void OnCharacterReleased(AlterenResponse<CharacterReleased> response)
        {
            ClearEntities();
            // A released character leaves nothing to reconcile against, so
            // TryGetLastAuthoritativeRelocation returns false until the next activation.
            hasRelocation = false;
            SetStage("in_zone", "Character " + response.Value.CharacterId + " released");
            CharacterReleased?.Invoke(response.Value);
        }

        private void OnOwnerMovementCommitted(AlterenResponse<OwnerMovementCommitted> response)
        {
            OwnerMovementCommitted committed = response.Value;
            // Only a discontinuity of the active character moves it; plain commits only go to the
            // listeners.
            if (committed.DiscontinuityReason != MovementDiscontinuityReason.None &&
                client.Character != null &&
                client.Character.CharacterId == committed.CharacterId)
            {
                Relocate(
                    client.Character.EntityId,
                    committed.AuthoritativeTick,
                    committed.WorldXMillimeters,
                    committed.WorldYMillimeters,
                    committed.WorldZMillimeters,
                    committed.YawMilliradians,
                    AuthoritativeRelocationKind.MovementDiscontinuity);
            }
            OwnerMovementCommitted?.Invoke(committed);
        }

        private void OnDeveloperTeleportAccepted(AlterenResponse<DeveloperTeleportAccepted> response)
        {
            DeveloperTeleportAccepted accepted = response.Value;
            // Without an active character the teleport is only forwarded to listeners.
            if (client.Character != null)
            {
                Relocate(
                    client.Character.EntityId,
                    accepted.ZoneTick,
                    accepted.XMillimeters,
                    accepted.YMillimeters,
                    accepted.ZMillimeters,
                    accepted.YawMilliradians,
                    AuthoritativeRelocationKind.DeveloperTeleport);
            }
            DeveloperTeleportAccepted?.Invoke(accepted);
        }

        private void OnReplicationBatch(DecodedReplicationBatch batch)
        {
            // The native registry is fed first, when it exists, and then the managed registry is
            // fed below.
            if (client.HasNativeReplicationRegistry) client.ApplyNativeReplicationBatch(batch);
            foreach (DecodedEntityOp op in batch.Operations)
            {
                // A leave is reported even for an entity never entered; a delta of one is not.
                ReplicatedEntityState state = entities.Apply(op, batch.Tick);
                if (op.OpKind == ReplicationOpKind.Leave) EntityLeft?.Invoke(op.EntityId);
                else if (state == null) continue;
                else if (op.OpKind == ReplicationOpKind.Enter) EntityEntered?.Invoke(state);
                else EntityChanged?.Invoke(state, op.Mask);
            }
        }

        private void Relocate(
            ulong entityId,
            ulong tick,
            long x,
            long y,
            long z,
            short yawMilliradians,
            AuthoritativeRelocationKind kind)
        {
            // Millimetres become metres, and yaw goes from milliradians through wrapped
            // millidegrees to degrees. For example, -1571 mrad gives -90.01167°, which becomes
            // -90012, wraps to 269988 and ends as 269.988°.
            lastRelocation = new AuthoritativeRelocation(
                entityId,
                tick,
                new Vector3(x / 1000f, y / 1000f, z / 1000f),
                MilliradiansToMillidegrees(yawMilliradians) / 1000f,
                kind);
            hasRelocation = true;
            // Listeners get the same value that TryGetLastAuthoritativeRelocation returns from
            // then on.
            AuthoritativeRelocated?.Invoke(lastRelocation);
        }

        private void ClearEntities()
        {
            entities.Clear();
            // The native side is cleared together with the managed one, so the two never disagree
            // about which entities exist.
            client.ClearNativeReplicationState();
            EntitiesCleared?.Invoke();
        }

        private void SetStage(string stage, string status)
        {
            NetworkStage = stage;
            StatusChanged?.Invoke(status);
        }

        private static double Now()
        {
            // Monotonic seconds from Stopwatch, unaffected by changes to the wall clock; only
            // differences between readings are used.
            return Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        }

        private static long Millimeters(float metres)
        {
            // The float is widened to double before scaling and rounded to the nearest millimetre,
            // e.g. -0.75 m gives -750.
            return (long)Math.Round(metres * 1000.0);
        }

        private static uint Millidegrees(float degrees)
        {
            // The remainder keeps the sign of the input, so negatives are shifted up. For example,
            // -90° gives -90000, then 270000, and 370.5° gives 370500 % 360000 = 10500.
            long value = (long)Math.Round(degrees * 1000.0) % 360000L;
            return (uint)(value < 0 ? value + 360000L : value);
        }

        private static uint MilliradiansToMillidegrees(short milliradians)
        {
            // Converts radians to degrees in double, then wraps through Millidegrees, e.g. 1571
            // mrad is 90.01167°, which becomes 90012.
            return Millidegrees((float)(milliradians * 180.0 / Math.PI / 1000.0));
        }
    }
}
