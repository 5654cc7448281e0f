/*
 * Sends local player input to a network port and applies the server's authoritative results back
 * onto the controlled transform. Configure attaches handlers to the port's entity, relocation,
 * acceptance and commit events, then replays the last relocation and current entity state; Update
 * does nothing until a port and target are set this way. Each Update first reconciles the local
 * pose through the port, allowing only a hard snap while the spawn gate is closed and a soft or
 * hard correction otherwise. It then sends a quantized move command at most once per send
 * interval, with zero movement while the gate is closed or UI owns input. An optional test
 * coroutine takes over sending, drives scripted phases and writes a timestamped log, while
 * diagnostic fields keep the last send, acknowledgement, commit and authoritative state for
 * display.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Alteren.Game.Client;
using Alteren.Game.Client.Replication;
using Garrovan.Game.Client.Input.Ports;
using Alteren.Protocol;
using Garrovan.Game.Client.Player;
using Garrovan.Game.Geo;
using UnityEngine;

namespace Garrovan.Game.Client.Input
{
    /// <summary>
    /// Runs before default-order scripts, so each frame's reconciliation and move send happen
    /// before other components' Update on the same frame.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class LocalPlayerInputBridge : MonoBehaviour, ILocalPlayerOwnedBehaviour
    {
        [SerializeField] private Transform controlledTransform;
        /// <summary>
        /// Send rate in hertz; every use also clamps it to at least 1 with Mathf.Max, so sends are
        /// never spaced more than one second apart. At 20 Hz they are spaced 0.05 s apart.
        /// </summary>
        [SerializeField, Min(1f)] private float sendRateHz = 20f;

        private ILocalPlayerNetworkPort runtime;
        private PlayerInputState inputState;
        private IPlayerLocomotion locomotion;
        private MonoBehaviour locomotionBehaviour;
        private INetworkCorrectionPresentation correctionPresentation;
        /// <summary>
        /// Unscaled time before which no move command is sent; a relocation also pushes this
        /// forward by one interval.
        /// </summary>
        private float nextSendAt;
        /// <summary>
        /// Set when a transform-bearing state or relocation for the active entity arrives, and
        /// cleared when that entity leaves; reconciliation runs only while it is true.
        /// </summary>
        private bool hasAuthority;
        private PlayerSpawnGate spawnGate;
        private bool movementDiagnosticsEnabled;
        private PlayerInputFrame lastInputFrame;
        private sbyte lastSentForward;
        private sbyte lastSentStrafe;
        private float lastSentYawRadians;
        private bool lastSentRun;
        private bool lastSentJump;
        /// <summary>
        /// Jump press generation last reported to the network; a jump is sent only when the input's
        /// generation differs, so each press is sent once even if the key stays held across several
        /// sends.
        /// </summary>
        private ulong lastNetworkedJumpPressGeneration;
        private float lastSentAt;
        /// <summary>
        /// Sequence and arrival times of the latest acceptance and commit events, kept for the
        /// diagnostics text; a time of zero means nothing has arrived and prints as an age of -1.
        /// </summary>
        private ulong lastAcceptedSequence;
        private float lastAcceptedAt;
        private ulong lastCommittedSequence;
        private ulong lastCommittedTick;
        private float lastCommittedAt;
        private Vector3 lastCommittedVelocity;
        /// <summary>
        /// Movement mode from the latest owner commit, exposed through AuthoritativeMovementMode.
        /// </summary>
        private AuthoritativeMovementMode lastAuthoritativeMovementMode;
        /// <summary>
        /// True once any authoritative transform was recorded; test results compare against
        /// lastAuthoritativePosition only when it is set.
        /// </summary>
        private bool hasAuthoritativeTransform;
        private Vector3 lastAuthoritativePosition;
        private float lastAuthoritativeYaw;
        private ulong lastAuthoritativeTick;
        private float lastAuthoritativeAt;
        /// <summary>
        /// Throttle for authoritative-state diagnostic logs, which are written at most once every
        /// 0.2 s.
        /// </summary>
        private float nextAuthorityDiagnosticLogAt;
        /// <summary>
        /// Mode returned by the last successful reconcile on the ungated path, shown in the
        /// diagnostics text.
        /// </summary>
        private uint lastReconcileMode;
        /// <summary>
        /// While true, Update returns before reconciling or sending, and the test coroutine alone
        /// sends moves.
        /// </summary>
        private bool movementTestRunning;
        private StreamWriter movementTestWriter;
        private float movementTestStartedAt;
        private int movementTestSendCount;
        private ulong movementTestFirstAckSequence;
        private ulong movementTestLastAckSequence;
        private string movementTestPhase = "idle";
        /// <summary>
        /// Path of the most recent test log; empty until a test starts.
        /// </summary>
        private string lastMovementTestPath = string.Empty;

        public AuthoritativeMovementMode AuthoritativeMovementMode => lastAuthoritativeMovementMode;


        /// <summary>
        /// Rebinds to a new port and target. Handlers are first removed from the previous port so
        /// events are not delivered twice, then the input state, spawn gate, locomotion and enabled
        /// correction presentation are looked up on the target or its parents; a null target leaves
        /// these null. After subscribing, the last relocation and current state are replayed so a
        /// bridge configured after spawn still starts from the authoritative pose.
        /// </summary>
        public void Configure(ILocalPlayerNetworkPort networkPort, Transform target)
        {
            Unsubscribe();
            runtime = networkPort;
            controlledTransform = target;
            inputState = target == null ? null : target.GetComponent<PlayerInputState>() ?? target.GetComponentInParent<PlayerInputState>();
            spawnGate = target == null ? null : target.GetComponent<PlayerSpawnGate>() ?? target.GetComponentInParent<PlayerSpawnGate>();
            locomotion = PlayerComponentContracts.FindOnSelfOrParent<IPlayerLocomotion>(target);
            locomotionBehaviour = locomotion as MonoBehaviour;
            correctionPresentation = PlayerComponentContracts.FindEnabledOnSelfOrParent<INetworkCorrectionPresentation>(target);

            if (runtime != null)
            {
                runtime.EntityEntered += ApplyEntityState;
                runtime.EntityChanged += ApplyEntityState;
                runtime.EntityLeft += OnEntityLeft;
                runtime.AuthoritativeRelocated += OnAuthoritativeRelocated;
                runtime.MovementAccepted += OnMovementAccepted;
                runtime.OwnerMovementCommitted += OnOwnerMovementCommitted;
                // The relocation replay snaps the pose; the state replay then only records the
                // latest transform and marks authority.
                TryApplyLatestRelocation();
                TryApplyCurrentState();
            }
        }

        private void OnDisable()
        {
            // Deactivating the object stops the test coroutine before its end (disabling the
            // component alone does not), so the test ends here and Update sends input again.
            if (movementTestRunning && !gameObject.activeInHierarchy)
            {
                movementTestWriter?.Dispose();
                movementTestWriter = null;
                movementTestRunning = false;
            }
        }

        /// <summary>
        /// Removes the port handlers so the destroyed component gets no further events, and closes
        /// any open test log.
        /// </summary>
        private void OnDestroy()
        {
            Unsubscribe();
            movementTestWriter?.Dispose();
        }

        /// <summary>
        /// Must list the same handlers as Configure, or a rebound or destroyed bridge keeps
        /// receiving events from the old port.
        /// </summary>
        private void Unsubscribe()
        {
            if (runtime != null)
            {
                runtime.EntityEntered -= ApplyEntityState;
                runtime.EntityChanged -= ApplyEntityState;
                runtime.EntityLeft -= OnEntityLeft;
                runtime.AuthoritativeRelocated -= OnAuthoritativeRelocated;
                runtime.MovementAccepted -= OnMovementAccepted;
                runtime.OwnerMovementCommitted -= OnOwnerMovementCommitted;
            }
        }

        /// <summary>
        /// Each frame it waits for an in-world port and a target, retries the spawn gate lookup and
        /// yields entirely to a running test. Reconciliation then runs every frame, while sending
        /// is throttled to the send interval.
        /// </summary>
        private void Update()
        {
            if (runtime == null || !runtime.IsInWorld || controlledTransform == null)
            {
                return;
            }

            if (spawnGate == null)
            {
                // The gate may be added after Configure, so it is looked up again each frame until
                // found.
                spawnGate = controlledTransform.GetComponent<PlayerSpawnGate>() ?? controlledTransform.GetComponentInParent<PlayerSpawnGate>();
            }

            if (movementTestRunning)
            {
                return;
            }

            // While the gate is closed, only a hard snap onto a verified surface is allowed, and
            // each send carries zero movement with the current yaw and no run or jump, tagged gate
            // in diagnostics.
            if (spawnGate != null && spawnGate.IsClosed)
            {
                ApplyAuthoritativeCorrectionWhileGated();
                if (Time.unscaledTime < nextSendAt)
                {
                    return;
                }

                // The deadline is set from the current time rather than added to the previous one,
                // so a long frame does not cause a burst of catch-up sends.
                nextSendAt = Time.unscaledTime + 1f / Mathf.Max(1f, sendRateHz);
                // Yaw is wrapped into [-180, 180] degrees before conversion; for example 270
                // degrees is sent as -90 degrees, about -1.571 radians.
                float gatedYaw = SignedYawRadians(GetMovementYawDegrees());
                runtime.Move(0, 0, gatedYaw, false, false);
                RecordMovementSend(default, 0, 0, gatedYaw, false, false, "gate");
                return;
            }

            // Ungated reconciliation runs every frame, even on frames that skip sending.
            ApplyAuthoritativeCorrection();
            if (Time.unscaledTime < nextSendAt)
            {
                return;
            }

            nextSendAt = Time.unscaledTime + 1f / Mathf.Max(1f, sendRateHz);

            // While chat captures keys or the input context disallows gameplay, held input is
            // cleared and a zero-movement command is still sent at the normal rate, keeping the
            // current facing.
            if (ChatInputCapture.IsCaptured || !DesktopInputContextState.AllowsGameplayInput)
            {
                inputState?.ClearGameplayInput();
                float uiYaw = SignedYawRadians(GetMovementYawDegrees());
                runtime.Move(0, 0, uiYaw, false, false);
                RecordMovementSend(default, 0, 0, uiYaw, false, false, "ui-captured");
                return;
            }

            // Without an input state the frame is default, which produces a zero-movement send.
            PlayerInputFrame frame = inputState?.ReadFrame() ?? default;
            // Limiting the stick to length 1 caps the combined magnitude: input (1,1) becomes
            // about (0.707,0.707), which quantizes to forward 90 and strafe 90.
            Vector2 move = Vector2.ClampMagnitude(frame.Move, 1f);
            sbyte forward = QuantizeAxis(move.y);
            sbyte strafe = QuantizeAxis(move.x);
            float yaw = SignedYawRadians(GetMovementYawDegrees());
            // A new press generation yields one jump; the stored generation is updated only after
            // the Move call, so the flag always matches what was sent.
            bool jump = frame.JumpPressGeneration != lastNetworkedJumpPressGeneration;
            runtime.Move(forward, strafe, yaw, frame.Sprint, jump);
            if (jump)
            {
                lastNetworkedJumpPressGeneration = frame.JumpPressGeneration;
            }
            RecordMovementSend(frame, forward, strafe, yaw, frame.Sprint, jump, "gameplay");
        }

        /// <summary>
        /// Replays the port's last stored relocation if it belongs to the active entity, so a
        /// bridge configured after that event still snaps to it, and logs the replay.
        /// </summary>
        private void TryApplyLatestRelocation()
        {
            if (runtime == null || controlledTransform == null)
            {
                return;
            }

            if (!runtime.TryGetLastAuthoritativeRelocation(out AuthoritativeRelocation relocation))
            {
                return;
            }

            if (relocation.EntityId != runtime.ActiveEntityId)
            {
                return;
            }

            OnAuthoritativeRelocated(relocation);
            Debug.Log(
                "[ALTEREN][RELOCATION] Replayed authoritative baseline for late consumer: " +
                $"entity={relocation.EntityId} tick={relocation.ZoneTick} " +
                $"position=({relocation.Position.x:0.###},{relocation.Position.y:0.###},{relocation.Position.z:0.###}) " +
                $"kind={relocation.Kind}.");
        }

        /// <summary>
        /// Applies the currently replicated state of the active entity, if any; an active id of 0
        /// is treated as no entity.
        /// </summary>
        private void TryApplyCurrentState()
        {
            if (runtime == null || runtime.ActiveEntityId == 0)
            {
                return;
            }

            if (runtime.TryGetEntity(runtime.ActiveEntityId, out ReplicatedEntityState state))
            {
                ApplyEntityState(state);
            }
        }

        /// <summary>
        /// Accepts only transform-bearing states of the active entity. These grant authority and
        /// are recorded for diagnostics but do not move the transform; corrections come from the
        /// port's reconcile call in Update.
        /// </summary>
        private void ApplyEntityState(ReplicatedEntityState state)
        {
            if (runtime == null || controlledTransform == null || state == null)
            {
                return;
            }

            if (state.EntityId != runtime.ActiveEntityId || !state.HasTransform)
            {
                return;
            }

            hasAuthority = true;
            RecordAuthoritativeState(state);
        }

        /// <summary>
        /// Change-event overload: changes whose mask lacks the Transform bit are ignored.
        /// </summary>
        private void ApplyEntityState(ReplicatedEntityState state, ChangeMask mask)
        {
            if ((mask & ChangeMask.Transform) == 0)
            {
                return;
            }

            ApplyEntityState(state);
        }

        /// <summary>
        /// Authority ends when the active entity leaves, which stops reconciliation in Update until
        /// new state or a relocation arrives.
        /// </summary>
        private void OnEntityLeft(ulong entityId)
        {
            if (runtime != null && entityId == runtime.ActiveEntityId)
            {
                hasAuthority = false;
            }
        }

        /// <summary>
        /// Handles a server teleport of the active entity. Held input is cleared, and the current
        /// jump generation is adopted so a press made before the teleport is not sent afterward.
        /// Position, yaw and view yaw are then snapped with velocity cleared, authority is granted
        /// and the next send is delayed by one interval.
        /// </summary>
        private void OnAuthoritativeRelocated(AuthoritativeRelocation relocation)
        {
            if (runtime == null || controlledTransform == null)
            {
                return;
            }

            if (relocation.EntityId != runtime.ActiveEntityId)
            {
                return;
            }

            inputState?.ClearGameplayInput();
            if (inputState != null)
            {
                lastNetworkedJumpPressGeneration = inputState.ReadFrame().JumpPressGeneration;
            }
            ApplyHardAuthoritativePose(relocation.Position, relocation.YawDegrees, clearVelocity: true, applyViewYaw: true);
            hasAuthority = true;
            nextSendAt = Time.unscaledTime + 1f / Mathf.Max(1f, sendRateHz);
        }

        /// <summary>
        /// Gated reconciliation acts only once authority exists and the gate reports a verified
        /// surface. A nonzero mode whose pose the gate accepts is applied as a hard pose with
        /// velocity cleared, without touching the view yaw; vertical state is copied and the gate
        /// is released.
        /// </summary>
        private void ApplyAuthoritativeCorrectionWhileGated()
        {
            if (!hasAuthority || runtime == null || spawnGate == null || !spawnGate.HasVerifiedSurface)
            {
                return;
            }

            if (runtime.TryReconcileLocalMovement(controlledTransform.position, GetPresentationYawDegrees(), Time.deltaTime, out Vector3 reconciledPosition, out float reconciledYaw, out uint mode, out float verticalVelocity, out bool grounded, out bool jumpLatched)
                && mode != 0
                && spawnGate.IsAuthoritativePoseCompatible(reconciledPosition))
            {
                ApplyHardAuthoritativePose(reconciledPosition, reconciledYaw, clearVelocity: true, applyViewYaw: false);
                ApplyAuthoritativeVerticalState(verticalVelocity, grounded, jumpLatched);
                spawnGate.Release();
            }
        }

        /// <summary>
        /// Ungated reconciliation: mode 0 leaves the pose alone, mode 1 is applied as a soft
        /// correction, and any other mode as a hard position snap that keeps velocity and the
        /// current presentation yaw.
        /// </summary>
        private void ApplyAuthoritativeCorrection()
        {
            if (!hasAuthority || runtime == null)
            {
                return;
            }

            // The reconciled yaw is discarded here, so this path corrects only position and
            // vertical state.
            if (!runtime.TryReconcileLocalMovement(controlledTransform.position, GetPresentationYawDegrees(), Time.deltaTime, out Vector3 reconciledPosition, out _, out uint mode, out float verticalVelocity, out bool grounded, out bool jumpLatched))
            {
                return;
            }

            // Recorded before the mode 0 return, so diagnostics also show frames that needed no
            // correction.
            lastReconcileMode = mode;
            if (mode == 0)
            {
                return;
            }

            if (mode == 1)
            {
                ApplySoftAuthoritativePosition(reconciledPosition);
                ApplyAuthoritativeVerticalState(verticalVelocity, grounded, jumpLatched);
                return;
            }

            ApplyHardAuthoritativePosition(reconciledPosition, clearVelocity: false);
            ApplyAuthoritativeVerticalState(verticalVelocity, grounded, jumpLatched);
        }

        /// <summary>
        /// Vertical state reaches only a locomotion that implements INetworkReconciliationTarget;
        /// otherwise the call does nothing.
        /// </summary>
        private void ApplyAuthoritativeVerticalState(float verticalVelocity, bool grounded, bool jumpLatched)
        {
            (GetLocomotion() as INetworkReconciliationTarget)?.ApplyAuthoritativeVerticalState(
                verticalVelocity,
                grounded,
                jumpLatched);
        }

        /// <summary>
        /// Nothing happens while the gate is closed. Otherwise the correction goes through the
        /// first that exists of the locomotion, an enabled and active CharacterController, a
        /// Rigidbody, or the bare transform. The before and after positions are then reported to
        /// the correction presentation.
        /// </summary>
        private void ApplySoftAuthoritativePosition(Vector3 correctedPosition)
        {
            if (spawnGate != null && spawnGate.IsClosed)
            {
                return;
            }

            Vector3 previousPosition = controlledTransform.position;
            IPlayerLocomotion target = GetLocomotion();
            if (target != null)
            {
                ((INetworkReconciliationTarget)target).ApplyReconciledSimulationPosition(correctedPosition, hard: false);
                NotifyCorrectionPresentation(previousPosition, correctedPosition, hard: false);
                return;
            }

            CharacterController controller = controlledTransform.GetComponent<CharacterController>() ?? controlledTransform.GetComponentInParent<CharacterController>();
            if (controller != null && controller.enabled && controller.gameObject.activeInHierarchy)
            {
                // CharacterController.Move applies the offset with collision, so the result may
                // fall short of the target; the notification therefore reports the transform's
                // actual position afterward.
                controller.Move(correctedPosition - controlledTransform.position);
                NotifyCorrectionPresentation(previousPosition, controlledTransform.position, hard: false);
                return;
            }

            Rigidbody body = controlledTransform.GetComponent<Rigidbody>() ?? controlledTransform.GetComponentInParent<Rigidbody>();
            if (body != null)
            {
                body.position = correctedPosition;
                NotifyCorrectionPresentation(previousPosition, correctedPosition, hard: false);
                return;
            }

            controlledTransform.position = correctedPosition;
            NotifyCorrectionPresentation(previousPosition, correctedPosition, hard: false);
        }

        /// <summary>
        /// Hard position-only snap that keeps the current presentation yaw.
        /// </summary>
        private void ApplyHardAuthoritativePosition(Vector3 position, bool clearVelocity)
        {
            float currentYaw = GetPresentationYawDegrees();
            ApplyHardAuthoritativePose(position, currentYaw, clearVelocity, applyViewYaw: false);
        }

        /// <summary>
        /// Snaps the pose without collision. With a locomotion component the transform keeps its
        /// current rotation and yaw reaches the view only through SetLookYaw; without one the
        /// transform takes the given yaw directly.
        /// </summary>
        private void ApplyHardAuthoritativePose(Vector3 position, float yawDegrees, bool clearVelocity, bool applyViewYaw)
        {
            IPlayerLocomotion target = GetLocomotion();
            Quaternion rotation = target == null ? Quaternion.Euler(0f, yawDegrees, 0f) : controlledTransform.rotation;
            CharacterController controller = controlledTransform.GetComponent<CharacterController>() ?? controlledTransform.GetComponentInParent<CharacterController>();
            Rigidbody body = controlledTransform.GetComponent<Rigidbody>() ?? controlledTransform.GetComponentInParent<Rigidbody>();
            // An enabled CharacterController is turned off during the direct write and back on
            // afterward, because an enabled controller can overwrite a direct position change.
            bool controllerWasEnabled = controller != null && controller.enabled;
            if (controllerWasEnabled)
            {
                controller.enabled = false;
            }

            // The Rigidbody is set as well so physics starts from the corrected pose; velocities
            // are zeroed only when requested.
            if (body != null)
            {
                body.position = position;
                body.rotation = rotation;
                if (clearVelocity)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }

            controlledTransform.SetPositionAndRotation(position, rotation);
            // Discontinuity handlers receive the current presentation yaw, unless the view yaw was
            // just overwritten.
            float presentationYaw = GetPresentationYawDegrees();
            if (applyViewYaw)
            {
                target?.SetLookYaw(yawDegrees);
                presentationYaw = yawDegrees;
            }

            if (controllerWasEnabled)
            {
                controller.enabled = true;
            }

            // Hard corrections must not inherit any pending presentation smoothing.
            correctionPresentation?.ClearCorrection();
            // Only handlers on the controlled object itself are told about the jump; parents are
            // not searched.
            NotifyPresentationDiscontinuity(presentationYaw);

            // Motion state is reset only for snaps that also clear velocity, that is relocations
            // and gated snaps, not ungated hard corrections.
            if (clearVelocity && target != null)
            {
                target.ResetMotionState();
            }

            // Make later readers of collider transforms this frame observe the corrected pose.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// If no enabled presentation was found at configure time, the lookup is repeated here, so
        /// one enabled later is picked up.
        /// </summary>
        private void NotifyCorrectionPresentation(Vector3 previousPosition, Vector3 correctedPosition, bool hard)
        {
            if (correctionPresentation == null)
            {
                correctionPresentation = PlayerComponentContracts.FindEnabledOnSelfOrParent<INetworkCorrectionPresentation>(controlledTransform);
            }

            correctionPresentation?.ApplySimulationCorrection(previousPosition, correctedPosition, hard);
        }

        /// <summary>
        /// Checks only components on the controlled transform's own object, skipping destroyed or
        /// inactive ones.
        /// </summary>
        private void NotifyPresentationDiscontinuity(float yawDegrees)
        {
            if (controlledTransform == null)
            {
                return;
            }

            MonoBehaviour[] behaviors = controlledTransform.GetComponents<MonoBehaviour>();
            for (int i = 0; i < behaviors.Length; i++)
            {
                MonoBehaviour behavior = behaviors[i];
                if (behavior == null || !behavior.isActiveAndEnabled)
                {
                    continue;
                }

                if (behavior is IPlayerPresentationDiscontinuityHandler handler)
                {
                    handler.OnPresentationDiscontinuity(yawDegrees);
                }
            }
        }

        /// <summary>
        /// Toggles the verbose send, acknowledgement, commit and authority logs, and logs the
        /// current local position.
        /// </summary>
        public void SetMovementDiagnostics(bool enabled)
        {
            movementDiagnosticsEnabled = enabled;
            Debug.Log("[MOVE-DIAG] " + (enabled ? "ENABLED" : "DISABLED") + " local=" + (controlledTransform?.position.ToString() ?? "missing"), this);
        }

        public bool MovementDiagnosticsEnabled => movementDiagnosticsEnabled;

        /// <summary>
        /// Builds a multi-line snapshot of input, the three yaw sources, the last send, server
        /// acknowledgement and commit, the last authoritative transform, local pose and test
        /// progress. Ages print as -1 when the matching event never arrived. The fwd and right
        /// vectors show where a full forward or strafe command would point at the current control
        /// yaw.
        /// </summary>
        public string GetMovementDiagnosticsText()
        {
            PlayerInputFrame frame = inputState?.ReadFrame() ?? default;
            CharacterController controller = controlledTransform == null ? null : controlledTransform.GetComponent<CharacterController>() ?? controlledTransform.GetComponentInParent<CharacterController>();
            // Called only to fill the cached locomotion lookup used below.
            GetLocomotion();
            Vector3 local = controlledTransform == null ? Vector3.zero : controlledTransform.position;
            float controlYaw = GetMovementYawDegrees();
            float bodyYaw = controlledTransform == null ? 0f : controlledTransform.eulerAngles.y;
            // Camera yaw is NaN when there is no main camera.
            float cameraYaw = GetCameraYawDegrees();

            Vector3 forwardPredicted = ProjectNetworkDirection(controlYaw, 127, 0);
            Vector3 rightPredicted = ProjectNetworkDirection(controlYaw, 0, 127);
            string gateState = spawnGate == null ? "missing" : spawnGate.IsClosed ? "CLOSED:" + spawnGate.Reason : "OPEN";
            string auth = hasAuthoritativeTransform
                ? $"pos=({lastAuthoritativePosition.x:0.00},{lastAuthoritativePosition.y:0.00},{lastAuthoritativePosition.z:0.00}) yaw={lastAuthoritativeYaw:0.0} tick={lastAuthoritativeTick} age={Time.unscaledTime - lastAuthoritativeAt:0.000}s"
                : "missing";

            return $"MOVE DEBUG verbose={(movementDiagnosticsEnabled ? "ON" : "OFF")} gate={gateState} authority={hasAuthority}\n" +
                   $"input move=({frame.Move.x:0.00},{frame.Move.y:0.00}) look=({frame.Look.x:0.00},{frame.Look.y:0.00}) sprint={frame.Sprint} jumpHeld={frame.Jump} jumpGen={frame.JumpPressGeneration}\n" +
                   $"control yaw={controlYaw:0.0} bodyYaw={bodyYaw:0.0} cameraYaw={cameraYaw:0.0} fwd=({forwardPredicted.x:0.00},{forwardPredicted.z:0.00}) right=({rightPredicted.x:0.00},{rightPredicted.z:0.00})\n" +
                   $"sent fwd={lastSentForward} strafe={lastSentStrafe} yaw={lastSentYawRadians * Mathf.Rad2Deg:0.0} run={lastSentRun} jump={lastSentJump} age={(lastSentAt <= 0f ? -1f : Time.unscaledTime - lastSentAt):0.000}s\n" +
                   $"server_admission seq={lastAcceptedSequence} age={(lastAcceptedAt <= 0f ? -1f : Time.unscaledTime - lastAcceptedAt):0.000}s committed={lastCommittedSequence}@{lastCommittedTick} vel=({lastCommittedVelocity.x:0.00},{lastCommittedVelocity.z:0.00}) age={(lastCommittedAt <= 0f ? -1f : Time.unscaledTime - lastCommittedAt):0.000}s\n" +
                   $"server_auth {auth}\n" +
                   $"local pos=({local.x:0.00},{local.y:0.00},{local.z:0.00}) reconcileMode={lastReconcileMode} controller={(controller == null ? "missing" : controller.enabled ? "ON" : "OFF")} motor={(GetLocomotionBehaviour() == null ? "missing" : GetLocomotionBehaviour().enabled ? "ON" : "OFF")}\n" +
                   $"auto_test={(movementTestRunning ? "RUNNING:" + movementTestPhase : "IDLE")} sends={movementTestSendCount} ack={movementTestFirstAckSequence}..{movementTestLastAckSequence}";
        }

        /// <summary>
        /// Every send updates the last-sent fields; the log line is written only when diagnostics
        /// are on. expectedXZ is the world direction that the sent axes project to at the sent yaw.
        /// </summary>
        private void RecordMovementSend(PlayerInputFrame frame, sbyte forward, sbyte strafe, float yawRadians, bool run, bool jump, string source)
        {
            lastInputFrame = frame;
            lastSentForward = forward;
            lastSentStrafe = strafe;
            lastSentYawRadians = yawRadians;
            lastSentRun = run;
            lastSentJump = jump;
            lastSentAt = Time.unscaledTime;

            if (!movementDiagnosticsEnabled)
            {
                return;
            }

            Vector3 local = controlledTransform == null ? Vector3.zero : controlledTransform.position;
            float yawDegrees = yawRadians * Mathf.Rad2Deg;
            Vector3 projected = HorizontalDirectionFromQuantized(yawDegrees, forward, strafe);
            Debug.Log(
                $"[MOVE-DIAG][SEND] source={source} input=({frame.Move.x:0.00},{frame.Move.y:0.00}) " +
                $"wire=({forward},{strafe}) run={run} jump={jump} yawDeg={yawDegrees:0.0} cameraYaw={GetCameraYawDegrees():0.0} " +
                $"expectedXZ=({projected.x:0.000},{projected.z:0.000}) " +
                $"local=({local.x:0.00},{local.y:0.00},{local.z:0.00}) gate={(spawnGate != null && spawnGate.IsClosed ? "CLOSED" : "OPEN")}",
                this);
        }

        /// <summary>
        /// While a test runs, the first and latest acknowledged sequences bracket the test's
        /// traffic; the first is taken only while it is still 0.
        /// </summary>
        private void OnMovementAccepted(MovementAccepted accepted)
        {
            lastAcceptedSequence = accepted.Sequence;
            lastAcceptedAt = Time.unscaledTime;
            if (movementTestRunning)
            {
                if (movementTestFirstAckSequence == 0)
                {
                    movementTestFirstAckSequence = accepted.Sequence;
                }

                movementTestLastAckSequence = accepted.Sequence;
                WriteMovementTestLine($"ACK character={accepted.CharacterId} seq={accepted.Sequence} " +
                                      $"after_last_send={(lastSentAt <= 0f ? -1f : Time.unscaledTime - lastSentAt):0.000}s");
            }

            if (movementDiagnosticsEnabled)
            {
                Debug.Log(
                    $"[MOVE-DIAG][ACK] server accepted character={accepted.CharacterId} sequence={accepted.Sequence} " +
                    $"afterSend={(lastSentAt <= 0f ? -1f : Time.unscaledTime - lastSentAt):0.000}s",
                    this);
            }
        }

        /// <summary>
        /// Ignored while no entity is active. Millimetre integers are converted to metres, so 2500
        /// mm/s becomes 2.5 m/s, and the commit's movement mode becomes the public
        /// AuthoritativeMovementMode.
        /// </summary>
        private void OnOwnerMovementCommitted(OwnerMovementCommitted committed)
        {
            if (runtime == null || runtime.ActiveEntityId == 0)
            {
                return;
            }
            lastCommittedSequence = committed.Sequence;
            lastCommittedTick = committed.AuthoritativeTick;
            lastCommittedAt = Time.unscaledTime;
            lastCommittedVelocity = new Vector3(
                committed.VelocityXMillimetersPerSecond / 1000f,
                committed.VelocityYMillimetersPerSecond / 1000f,
                committed.VelocityZMillimetersPerSecond / 1000f);
            lastAuthoritativeMovementMode = committed.MovementMode;

            if (movementTestRunning)
            {
                WriteMovementTestLine($"COMMIT seq={committed.Sequence} tick={committed.AuthoritativeTick} " +
                                      $"pos=({committed.WorldXMillimeters / 1000f:0.000},{committed.WorldYMillimeters / 1000f:0.000},{committed.WorldZMillimeters / 1000f:0.000})");
            }

            if (movementDiagnosticsEnabled)
            {
                Debug.Log(
                    $"[MOVE-DIAG][COMMIT] seq={committed.Sequence} tick={committed.AuthoritativeTick} " +
                    $"vel=({committed.VelocityXMillimetersPerSecond / 1000f:0.00}," +
                    $"{committed.VelocityYMillimetersPerSecond / 1000f:0.00}," +
                    $"{committed.VelocityZMillimetersPerSecond / 1000f:0.00}) mode={committed.MovementMode} grounded={committed.Grounded}",
                    this);
            }
        }

        /// <summary>
        /// Caches the last authoritative position, yaw and tick along with the arrival time.
        /// </summary>
        private void RecordAuthoritativeState(ReplicatedEntityState state)
        {
            if (state == null || !state.HasTransform)
            {
                return;
            }

            hasAuthoritativeTransform = true;
            lastAuthoritativePosition = state.Position;
            lastAuthoritativeYaw = state.YawDegrees;
            lastAuthoritativeTick = state.LastTick;
            lastAuthoritativeAt = Time.unscaledTime;

            if (movementTestRunning)
            {
                WriteMovementTestLine(
                    $"AUTH tick={state.LastTick} pos=({state.Position.x:0.000},{state.Position.y:0.000},{state.Position.z:0.000}) " +
                    $"yaw={state.YawDegrees:0.00}");
            }

            if (!movementDiagnosticsEnabled || Time.unscaledTime < nextAuthorityDiagnosticLogAt)
            {
                return;
            }

            nextAuthorityDiagnosticLogAt = Time.unscaledTime + 0.2f;
            Vector3 local = controlledTransform == null ? Vector3.zero : controlledTransform.position;
            // Delta is local minus server, so dist is how far the local simulation has drifted
            // from the replicated position.
            Vector3 delta = local - state.Position;
            Debug.Log(
                $"[MOVE-DIAG][AUTH] tick={state.LastTick} server=({state.Position.x:0.00},{state.Position.y:0.00},{state.Position.z:0.00}) " +
                $"yaw={state.YawDegrees:0.0} local=({local.x:0.00},{local.y:0.00},{local.z:0.00}) " +
                $"delta=({delta.x:0.00},{delta.y:0.00},{delta.z:0.00}) dist={delta.magnitude:0.00}",
                this);
        }

        /// <summary>
        /// Refuses while a test already runs or before the port is in world; returns whether the
        /// coroutine was started.
        /// </summary>
        public bool StartAutomatedMovementTest()
        {
            if (movementTestRunning || runtime == null || controlledTransform == null || !runtime.IsInWorld)
            {
                return false;
            }

            StartCoroutine(RunAutomatedMovementTest());
            return true;
        }

        public bool MovementTestRunning => movementTestRunning;
        public string LastMovementTestPath => lastMovementTestPath;

        /// <summary>
        /// Forces diagnostics on and opens a new log named by UTC start time under the persistent
        /// data path. It then runs forward, right, back and left phases at full scale, separated by
        /// stop phases. A full replication resync follows, then a 0.75 s real-time wait, a final
        /// snapshot and a summary. Diagnostics stay enabled after the test ends.
        /// </summary>
        private IEnumerator RunAutomatedMovementTest()
        {
            movementTestRunning = true;
            movementDiagnosticsEnabled = true;
            movementTestStartedAt = Time.unscaledTime;
            movementTestSendCount = 0;
            movementTestFirstAckSequence = 0;
            movementTestLastAckSequence = 0;
            movementTestPhase = "starting";

            string directory = Path.Combine(UnityEngine.Application.persistentDataPath, "GarrovanGame", "diagnostics");
            Directory.CreateDirectory(directory);
            lastMovementTestPath = Path.Combine(directory, $"movement-{DateTime.UtcNow:yyyyMMdd-HHmmss}.log");
            // No byte order mark is written, and AutoFlush pushes each line out at once, so a test
            // cut short still leaves every line written so far.
            movementTestWriter = new StreamWriter(lastMovementTestPath, false, new UTF8Encoding(false)) { AutoFlush = true };
            WriteMovementTestLine("ALTEREN AUTOMATED MOVEMENT PROBE v75 control-frame axis diagnostics");
            WriteMovementTestLine($"active_entity={runtime.ActiveEntityId} state={runtime.StateName} stage={runtime.NetworkStage}");
            WriteMovementTestSnapshot("BASELINE");

            yield return RunMovementPhase("STOP-0", 0, 0, run: false, durationSeconds: 0.5f);
            yield return RunMovementPhase("FORWARD", 127, 0, run: false, durationSeconds: 1.5f);
            yield return RunMovementPhase("STOP-1", 0, 0, run: false, durationSeconds: 0.75f);
            yield return RunMovementPhase("RIGHT", 0, 127, run: false, durationSeconds: 1.5f);
            yield return RunMovementPhase("STOP-2", 0, 0, run: false, durationSeconds: 0.75f);
            // Back and left use -128, the sbyte minimum, while forward and right use 127.
            yield return RunMovementPhase("BACK", -128, 0, run: false, durationSeconds: 1.5f);
            yield return RunMovementPhase("STOP-3", 0, 0, run: false, durationSeconds: 0.75f);
            yield return RunMovementPhase("LEFT", 0, -128, run: false, durationSeconds: 1.5f);
            yield return RunMovementPhase("STOP-4", 0, 0, run: false, durationSeconds: 0.75f);

            movementTestPhase = "resync";
            WriteMovementTestLine("RESYNC requested to test whether owner transform is present in replication.");
            runtime.RequestFullReplicationResync();
            yield return new WaitForSecondsRealtime(0.75f);
            WriteMovementTestSnapshot("AFTER-RESYNC");

            movementTestPhase = "done";
            WriteMovementTestLine($"SUMMARY sends={movementTestSendCount} ack_first={movementTestFirstAckSequence} " +
                                  $"ack_last={movementTestLastAckSequence} owner_auth_seen={hasAuthoritativeTransform} " +
                                  $"replicated_entities={runtime.EntityCount}");
            WriteMovementTestLine("Interpretation: ACK proves ingress acceptance only; AUTH proves an authoritative owner transform returned to this client.");
            WriteMovementTestLine("END");
            // A coroutine stopped early with its object is ended by OnDisable or OnDestroy.
            movementTestWriter.Dispose();
            movementTestWriter = null;
            movementTestRunning = false;
            Debug.Log("[MOVE-DIAG][TEST] completed path='" + lastMovementTestPath + "'", this);
        }

        /// <summary>
        /// Each frame for the phase duration, it feeds the same axes into the input state and
        /// snapshots every 0.2 s. At the configured rate it also sends directly to the port,
        /// bypassing Update and its jump logic. Afterward input is cleared, and the expected
        /// direction is compared with the local displacement, the authoritative displacement and
        /// the last commit velocity.
        /// </summary>
        private IEnumerator RunMovementPhase(string phase, sbyte forward, sbyte strafe, bool run, float durationSeconds)
        {
            movementTestPhase = phase;
            float controlYaw = GetMovementYawDegrees();
            Vector3 expectedDirection = HorizontalDirectionFromQuantized(controlYaw, forward, strafe);
            Vector3 localStart = controlledTransform.position;
            // Without an authoritative transform the start falls back to the local start, and the
            // AUTH result is skipped.
            Vector3 authoritativeStart = hasAuthoritativeTransform ? lastAuthoritativePosition : localStart;
            PlayerInputFrame savedFrame = inputState?.ReadFrame() ?? default;

            WriteMovementTestLine($"PHASE {phase} begin forward={forward} strafe={strafe} run={run} duration={durationSeconds:0.00}s " +
                                  $"controlYaw={controlYaw:0.00} bodyYaw={controlledTransform.eulerAngles.y:0.00} cameraYaw={GetCameraYawDegrees():0.00} " +
                                  $"expectedXZ=({expectedDirection.x:0.000},{expectedDirection.z:0.000})");
            WriteMovementTestSnapshot(phase + "-BEGIN");

            float endAt = Time.unscaledTime + durationSeconds;
            // Zero deadlines make the first frame both send and snapshot immediately.
            float nextSend = 0f;
            float nextSnapshot = 0f;
            while (Time.unscaledTime < endAt)
            {
                float now = Time.unscaledTime;
                if (inputState != null)
                {
                    // Axes fed back as input are divided by 127, so -128 becomes about -1.008.
                    inputState.MoveInput(new Vector2(strafe / 127f, forward / 127f));
                    inputState.SprintInput(run);
                    inputState.JumpInput(false);
                    inputState.LookInput(Vector2.zero);
                }

                if (now >= nextSend)
                {
                    nextSend = now + 1f / Mathf.Max(1f, sendRateHz);
                    float yaw = SignedYawRadians(GetMovementYawDegrees());
                    runtime.Move(forward, strafe, yaw, run, false);
                    movementTestSendCount++;
                    lastSentForward = forward;
                    lastSentStrafe = strafe;
                    lastSentYawRadians = yaw;
                    lastSentRun = run;
                    lastSentJump = false;
                    lastSentAt = now;
                    WriteMovementTestLine($"SEND phase={phase} n={movementTestSendCount} fwd={forward} strafe={strafe} " +
                                          $"yawDeg={yaw * Mathf.Rad2Deg:0.00} cameraYaw={GetCameraYawDegrees():0.00} " +
                                          $"local=({controlledTransform.position.x:0.000},{controlledTransform.position.y:0.000},{controlledTransform.position.z:0.000})");
                }

                if (now >= nextSnapshot)
                {
                    nextSnapshot = now + 0.20f;
                    WriteMovementTestSnapshot(phase);
                }

                yield return null;
            }

            if (inputState != null)
            {
                inputState.MoveInput(Vector2.zero);
                inputState.SprintInput(false);
                inputState.JumpInput(false);
                inputState.LookInput(Vector2.zero);
            }

            Vector3 localDelta = Horizontal(controlledTransform.position - localStart);
            Vector3 authDelta = hasAuthoritativeTransform ? Horizontal(lastAuthoritativePosition - authoritativeStart) : Vector3.zero;
            Vector3 commitVelocity = Horizontal(lastCommittedVelocity);
            WriteDirectionalResult("LOCAL", phase, expectedDirection, localDelta);
            if (hasAuthoritativeTransform)
            {
                WriteDirectionalResult("AUTH", phase, expectedDirection, authDelta);
            }
            WriteDirectionalResult("COMMIT-VEL", phase, expectedDirection, commitVelocity);
            // Notes when movement was held before the phase, since the phase ends with input
            // cleared rather than restored.
            if (inputState != null && savedFrame.Move != Vector2.zero)
            {
                WriteMovementTestLine($"NOTE phase={phase} pre-test input was {savedFrame.Move}; test leaves movement cleared for safety.");
            }
            WriteMovementTestSnapshot(phase + "-END");
            WriteMovementTestLine("PHASE " + phase + " end");
        }

        /// <summary>
        /// Compares directions by angle on the XZ plane: 15 degrees or less is OK, 45 or more is
        /// MISMATCH, anything between is CHECK, and a near-zero vector gives angle NA. Expected
        /// (0,1) and observed (0.5,0.5) normalize to a dot of about 0.707, an angle of 45 degrees,
        /// so MISMATCH.
        /// </summary>
        private void WriteDirectionalResult(string source, string phase, Vector3 expectedDirection, Vector3 observed)
        {
            float distance = observed.magnitude;
            if (expectedDirection.sqrMagnitude < 0.000001f || distance < 0.000001f)
            {
                WriteMovementTestLine($"RESULT {source} phase={phase} expected=({expectedDirection.x:0.000},{expectedDirection.z:0.000}) " +
                                      $"observed=({observed.x:0.000},{observed.z:0.000}) distance={distance:0.000} angle=NA");
                return;
            }

            Vector3 observedDir = observed / distance;
            // The dot is clamped because rounding can push it slightly outside [-1, 1], where Acos
            // returns NaN.
            float dot = Mathf.Clamp(Vector3.Dot(expectedDirection.normalized, observedDir), -1f, 1f);
            float angleDegrees = Mathf.Acos(dot) * Mathf.Rad2Deg;
            string verdict = angleDegrees <= 15f ? "OK" : angleDegrees >= 45f ? "MISMATCH" : "CHECK";
            WriteMovementTestLine($"RESULT {source} phase={phase} verdict={verdict} expected=({expectedDirection.x:0.000},{expectedDirection.z:0.000}) " +
                                  $"observed=({observed.x:0.000},{observed.z:0.000}) dir=({observedDir.x:0.000},{observedDir.z:0.000}) " +
                                  $"distance={distance:0.000} dot={dot:0.000} angle={angleDegrees:0.0}deg");
        }

        /// <summary>
        /// Writes one line with local pose, yaw sources, gate, commit velocity, controller and
        /// motor state, and whether the owner's replica currently carries a transform.
        /// </summary>
        private void WriteMovementTestSnapshot(string label)
        {
            CharacterController controller = controlledTransform.GetComponent<CharacterController>() ?? controlledTransform.GetComponentInParent<CharacterController>();
            GetLocomotion();
            ReplicatedEntityState own = null;
            string ownText = runtime.ActiveEntityId != 0 && runtime.TryGetEntity(runtime.ActiveEntityId, out own) && own != null && own.HasTransform
                ? $"owner_replica=YES tick={own.LastTick} pos=({own.Position.x:0.000},{own.Position.y:0.000},{own.Position.z:0.000})"
                : "owner_replica=NO";
            string gateText = spawnGate == null ? "missing" : spawnGate.IsClosed ? "CLOSED" : "OPEN";
            WriteMovementTestLine($"SNAP {label} local=({controlledTransform.position.x:0.000},{controlledTransform.position.y:0.000}," +
                                  $"{controlledTransform.position.z:0.000}) controlYaw={GetMovementYawDegrees():0.00} bodyYaw={controlledTransform.eulerAngles.y:0.00} " +
                                  $"cameraYaw={GetCameraYawDegrees():0.00} gate={gateText} commitVel=({lastCommittedVelocity.x:0.000},{lastCommittedVelocity.z:0.000}) " +
                                  $"controller=" + (controller != null && controller.enabled ? "ON" : "OFF") + " " +
                                  $"motor={(GetLocomotionBehaviour() != null && GetLocomotionBehaviour().enabled ? "ON" : "OFF")} entities={runtime.EntityCount} {ownText}");
        }

        /// <summary>
        /// Lines are prefixed with seconds since the test started; nothing is written when no log
        /// is open.
        /// </summary>
        private void WriteMovementTestLine(string message)
        {
            if (movementTestWriter == null)
            {
                return;
            }

            float elapsed = Time.unscaledTime - movementTestStartedAt;
            movementTestWriter.WriteLine($"[{elapsed,7:0.000}] {message}");
        }


        /// <summary>
        /// The lookup result is cached; while it is null the search is retried on every call, so a
        /// component added later is found.
        /// </summary>
        private IPlayerLocomotion GetLocomotion()
        {
            if (locomotion == null)
            {
                locomotion = PlayerComponentContracts.FindOnSelfOrParent<IPlayerLocomotion>(controlledTransform);
                locomotionBehaviour = locomotion as MonoBehaviour;
            }

            return locomotion;
        }

        private MonoBehaviour GetLocomotionBehaviour()
        {
            GetLocomotion();
            return locomotionBehaviour;
        }

        /// <summary>
        /// Look yaw from the locomotion, otherwise the transform's Y rotation; used for
        /// reconciliation and hard snaps.
        /// </summary>
        private float GetPresentationYawDegrees()
        {
            if (controlledTransform == null)
            {
                return 0f;
            }

            IPlayerLocomotion target = GetLocomotion();
            return target != null ? target.LookYawDegrees : controlledTransform.eulerAngles.y;
        }

        /// <summary>
        /// Movement yaw from the locomotion, otherwise the transform's Y rotation; this is the yaw
        /// sent with every command.
        /// </summary>
        private float GetMovementYawDegrees()
        {
            if (controlledTransform == null)
            {
                return 0f;
            }

            IPlayerLocomotion target = GetLocomotion();
            return target != null ? target.MovementYawDegrees : controlledTransform.eulerAngles.y;
        }

        /// <summary>
        /// Yaw of the main camera's flattened forward vector, measured from +Z toward +X, so
        /// forward (1,0,0) gives 90 degrees. NaN when there is no main camera or it looks straight
        /// up or down.
        /// </summary>
        private float GetCameraYawDegrees()
        {
            Camera cameraRef = Camera.main;
            if (cameraRef == null)
            {
                return float.NaN;
            }

            Vector3 forward = Horizontal(cameraRef.transform.forward);
            if (forward.sqrMagnitude < 0.000001f)
            {
                return float.NaN;
            }

            return Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        }

        private static Vector3 HorizontalDirectionFromQuantized(float yawDegrees, sbyte forward, sbyte strafe)
        {
            // Diagnostics use the same projection as the wire formatter.
            return ProjectNetworkDirection(yawDegrees, forward, strafe);
        }

        /// <summary>
        /// Uses the transport's projection from quantized axes and yaw in radians; if the transport
        /// reports failure the direction is zero.
        /// </summary>
        private static Vector3 ProjectNetworkDirection(float yawDegrees, sbyte forward, sbyte strafe)
        {
            if (!NativeUdpTransport.TryProjectMovementDirection(
                    forward,
                    strafe,
                    yawDegrees * Mathf.Deg2Rad,
                    out float x,
                    out float z))
            {
                return Vector3.zero;
            }

            return new Vector3(x, 0f, z);
        }

        private static Vector3 Horizontal(Vector3 value)
        {
            return new Vector3(value.x, 0f, value.z);
        }

        private static float SignedYawRadians(float yawDegrees)
        {
            float signed = Mathf.DeltaAngle(0f, yawDegrees);
            return signed * Mathf.Deg2Rad;
        }

        /// <summary>
        /// Clamps to [-1, 1], scales by 127 and rounds, so results range from -127 to 127 and never
        /// reach -128; 0.3 gives 38.1, which rounds to 38.
        /// </summary>
        private static sbyte QuantizeAxis(float value)
        {
            return (sbyte)Mathf.RoundToInt(Mathf.Clamp(value, -1f, 1f) * 127f);
        }
    }
}
