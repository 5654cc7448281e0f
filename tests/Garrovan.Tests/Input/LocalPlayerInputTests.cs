/*
 * Tests the local player's input path inside the engine host, with no server. SpawnPlayer builds
 * the player hierarchy and its components, applies the key bindings and configures the bridge with
 * a RecordingPort, which records every Move and feeds back scripted authority, relocation and
 * correction events. Keys are queued on the Input System keyboard, and EngineHost.Frame advances
 * 0.05 seconds per frame. The tests then read the last Move sent, the player transform and the
 * presentation root. This covers rebinding, sprint and jump, the spawn gate, corrections,
 * relocation and the camera view toggle.
 */
using Alteren.Game.Client;
using Alteren.Game.Client.Replication;
using Alteren.Protocol;
using Garrovan.Game.Client.Application.UI;
using Garrovan.Game.Client.Input;
using Garrovan.Game.Client.Input.Ports;
using Garrovan.Game.Client.Player;
using Garrovan.Game.Client.Player.Camera;
using Garrovan.Game.Client.Player.Presentation;
using Garrovan.Game.Client.World.Ports;
using Garrovan.Game.Geo;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Garrovan.Tests.Input;

// The local player as the installer puts it together: PlayerInput with the host's actions,
// PlayerInputState, the motor on its CharacterController, the camera orbit, and the bridge
// configured with a network port that records what it is asked to send.
public sealed class LocalPlayerInputTests : EngineScope
{
    private const ulong EntityId = 7;

    /// <summary>
    /// Implements both ports the input code reads. It always reports being in the world with entity
    /// 7, keeps every Move in order, and answers reconciliation with a correction only when one has
    /// been set.
    /// </summary>
    private sealed class RecordingPort : ILocalPlayerNetworkPort, IWorldLifecyclePort
    {
        /// <summary>
        /// LastMove reads the final entry of this list, so the tests read it only after frames in
        /// which the bridge has sent at least one Move.
        /// </summary>
        public readonly List<(sbyte Forward, sbyte Strafe, float Yaw, bool Run, bool Jump)> Moves = new();
        /// <summary>
        /// A pending correction. TryReconcileLocalMovement consumes it and resets it to null, so
        /// each assignment affects exactly one reconcile.
        /// </summary>
        public (Vector3 Position, uint Mode)? Correction;
        public bool IsInWorld => true;
        public ulong ActiveEntityId => EntityId;
        public int EntityCount => 1;
        public string StateName => "CharacterActive";
        public string NetworkStage => "in-world";
        public event Action<ReplicatedEntityState> EntityEntered;
        public event Action<ReplicatedEntityState, ChangeMask> EntityChanged;
        public event Action<ulong> EntityLeft;
        public event Action<AuthoritativeRelocation> AuthoritativeRelocated;
        public event Action<MovementAccepted> MovementAccepted;
        public event Action<OwnerMovementCommitted> OwnerMovementCommitted;
        public event Action WorldReset;
        public event Action<CharacterReleased> CharacterReleased;
        public void Move(sbyte forward, sbyte strafe, float yawRadians, bool run, bool jump) => Moves.Add((forward, strafe, yawRadians, run, jump));
        public bool TryGetLastAuthoritativeRelocation(out AuthoritativeRelocation relocation) { relocation = default; return false; }
        public bool TryGetEntity(ulong entityId, out ReplicatedEntityState state) { state = null; return false; }
        public void RequestFullReplicationResync() { }

        /// <summary>
        /// Always reports success. With no pending correction it echoes the given position with
        /// mode 0; with one, it returns the correction's position and mode. Either way it keeps the
        /// yaw and reports the body grounded, with no vertical speed and no jump latched.
        /// </summary>
        public bool TryReconcileLocalMovement(Vector3 position, float yawDegrees, float deltaTime, out Vector3 correctedPosition, out float correctedYaw,
            out uint mode, out float authoritativeVerticalVelocity, out bool authoritativeGrounded, out bool authoritativeJumpLatched)
        {
            correctedPosition = Correction?.Position ?? position;
            mode = Correction?.Mode ?? 0;
            correctedYaw = yawDegrees;
            authoritativeVerticalVelocity = 0f;
            authoritativeGrounded = true;
            authoritativeJumpLatched = false;
            Correction = null;
            return true;
        }

        /// <summary>
        /// Announces the active entity with a transform, which the correction and spawn gate tests
        /// raise before a correction is expected to apply.
        /// </summary>
        public void GrantAuthority() =>
            EntityEntered?.Invoke(new ReplicatedEntityState(EntityId) { HasTransform = true });

        /// <summary>
        /// Raises an authoritative developer-teleport relocation of the active entity to the given
        /// position and yaw in degrees.
        /// </summary>
        public void Relocate(Vector3 position, float yawDegrees) =>
            AuthoritativeRelocated?.Invoke(new AuthoritativeRelocation(EntityId, 1, position, yawDegrees, AuthoritativeRelocationKind.DeveloperTeleport));
    }

    /// <summary>
    /// Reports no console, settings or other UI layer, so UI never blocks gameplay input in these
    /// tests.
    /// </summary>
    private sealed class NoOpenLayers : IUiInputState
    {
        public bool IsConsoleOpen => false;
        public bool IsSettingsOpen => false;
        public bool IsGameplayInputBlocked => false;
        public bool HasOpenLayers => false;
    }

    private readonly RecordingPort port = new RecordingPort();
    private GameObject player;

    private (sbyte Forward, sbyte Strafe, float Yaw, bool Run, bool Jump) LastMove => port.Moves[^1];
    private Vector3 Position => player.transform.position;

    private void SpawnPlayer()
    {
        StartEngine();
        // Bindings are reset first so that a rebinding made by an earlier test does not carry
        // over. The input context then reads this port's world state and an empty UI state.
        GameplayKeyBindingStore.ResetAll();
        DesktopInputContextState.SetWorldState(port);
        DesktopInputContextState.SetUiState(new NoOpenLayers());
        player = new GameObject("PlayerCapsule");
        var cameraRoot = new GameObject("PlayerCameraRoot").transform;
        cameraRoot.SetParent(player.transform, false);
        // The camera root starts at 1.375, the third-person height the view test expects to return
        // to.
        cameraRoot.localPosition = new Vector3(0f, 1.375f, 0f);
        var presentation = new GameObject("PlayerPresentationRoot").transform;
        presentation.SetParent(player.transform, false);
        var body = new GameObject("PlayerBodyRoot").transform;
        body.SetParent(presentation, false);
        // The body's MeshRenderer is the renderer whose shadow mode the view toggle changes.
        body.gameObject.AddComponent<MeshRenderer>();
        player.AddComponent<PlayerPresentationRig>();
        player.AddComponent<PlayerModelBinding>();
        player.AddComponent<CharacterController>();
        var playerInput = player.AddComponent<PlayerInput>();
        player.AddComponent<PlayerInputState>();
        player.AddComponent<ThirdPersonCameraController>();
        player.AddComponent<LocalPlayerMotor>();
        player.AddComponent<LocalPlayerCorrectionPresentation>();
        // Bindings are applied to PlayerInput before the bridge is configured, which happens last,
        // once every component it works with exists.
        GameplayBindingCoordinator.ApplyAll(playerInput);
        player.AddComponent<LocalPlayerInputBridge>().Configure(port, player.transform);
    }

    private static void Frames(int count)
    {
        // Every frame is 0.05 seconds, so Frames(4) is 0.2 seconds of play and Frames(20) one
        // second.
        for (var i = 0; i < count; i++) EngineHost.Frame(0.05f);
    }

    private static void Hold(Key key, bool pressed)
    {
        // Queues the key's state and runs four frames, so that a press has reached the bridge and
        // been sent as a Move before the caller asserts.
        Keyboard.current[key].QueueState(pressed);
        Frames(4);
    }

    [Fact]
    public void Rebinding_a_key_changes_which_key_moves()
    {
        SpawnPlayer();
        // Once MoveForward is bound to the up arrow, holding W sends forward 0 and holding the up
        // arrow sends the full 127.
        GameKeyBindings.Set(GameBindingAction.MoveForward, Key.UpArrow, true);

        Hold(Key.W, true);
        Assert.Equal(0, LastMove.Forward);
        Hold(Key.W, false);
        Hold(Key.UpArrow, true);
        Assert.Equal(127, LastMove.Forward);
    }

    [Fact]
    public void Sprint_is_sent_while_held_and_each_jump_press_is_sent_once()
    {
        SpawnPlayer();
        // Shift is queued with no frames run, so it is held together with the space press that
        // follows.
        Keyboard.current[Key.LeftShift].QueueState(true);
        Hold(Key.Space, true);
        // Four frames of held space still produce exactly one jump Move, while sprint stays on for
        // as long as Shift is held; releasing and pressing space again adds a second jump.
        Assert.Single(port.Moves, m => m.Jump);
        Assert.True(LastMove.Run);

        Hold(Key.Space, false);
        Hold(Key.Space, true);
        Assert.Equal(2, port.Moves.Count(m => m.Jump));
    }

    [Fact]
    public void A_closed_spawn_gate_holds_movement_until_the_server_pose_matches_the_verified_surface()
    {
        SpawnPlayer();
        var gate = player.AddComponent<PlayerSpawnGate>();
        // With the gate closed, held W sends forward 0 and the player stays at the origin.
        gate.Close("loading");
        Hold(Key.W, true);
        Assert.Equal(0, LastMove.Forward);
        Assert.Equal(Vector3.zero, Position);

        // The gate opens within one frame once three things are in place: authority is granted,
        // the verified surface is (2, 0, 2) with 0.5 passed alongside, and a correction to that
        // same point is pending.
        port.GrantAuthority();
        gate.ConfirmVerifiedSurface(new Vector3(2f, 0f, 2f), 0.5f);
        port.Correction = (new Vector3(2f, 0f, 2f), 1);
        Frames(1);
        Assert.False(gate.IsClosed);

        // Four frames of W at full forward then move z past 2.3, beyond the surface point's 2.0.
        Frames(4);
        Assert.Equal(127, LastMove.Forward);
        Assert.True(Position.z > 2.3f);
    }

    [Fact]
    public void The_view_key_toggles_between_first_and_third_person()
    {
        SpawnPlayer();
        var view = player.AddComponent<PlayerCameraViewController>();
        var target = player.transform.Find("PlayerCameraRoot");
        var body = player.GetComponentInChildren<MeshRenderer>();
        // Configured for first person, the camera root rises to 1.65 and the body casts shadows
        // only; one press of C switches to third person, at 1.375 with normal shadows.
        view.Configure(null, true);
        Assert.Equal((1.65f, UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly), (target.localPosition.y, body.shadowCastingMode));

        Keyboard.current[Key.C].QueueState(true);
        Frames(1);
        Assert.Equal(PlayerCameraViewMode.ThirdPerson, view.Mode);
        Assert.Equal((1.375f, UnityEngine.Rendering.ShadowCastingMode.On), (target.localPosition.y, body.shadowCastingMode));

        // C must be released and pressed again before it toggles back to first person.
        Hold(Key.C, false);
        Hold(Key.C, true);
        Assert.True(view.IsFirstPerson);

        // Entering the world again configures the view anew while it is in first person.
        view.Configure(null, true);
        // A toggle after configuring again in first person must restore the body's normal shadows.
        view.Toggle();
        Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.On, body.shadowCastingMode);
    }

    [Fact]
    public void A_movement_test_cut_short_with_the_player_object_gives_the_keys_back()
    {
        SpawnPlayer();
        // The automated movement test takes over the keys. Deactivating and reactivating the
        // player partway through must hand them back, so W sends 127 again.
        Assert.True(player.GetComponent<LocalPlayerInputBridge>().StartAutomatedMovementTest());
        Frames(2);
        player.SetActive(false);
        player.SetActive(true);

        Hold(Key.W, true);
        Assert.Equal(127, LastMove.Forward);
    }

    [Fact]
    public void A_soft_correction_moves_the_player_and_the_body_eases_after_it()
    {
        SpawnPlayer();
        port.GrantAuthority();
        // A correction to x = 1 moves the transform there within one frame, while the presentation
        // root is offset back by more than 0.5 toward the old place and returns to 0 within 20
        // frames.
        port.Correction = (new Vector3(1f, 0f, 0f), 1);
        Frames(1);

        Assert.Equal(1f, Position.x, 3);
        var presented = player.GetComponent<PlayerPresentationRig>().PresentationRoot;
        Assert.True(presented.localPosition.x < -0.5f);
        Frames(20);
        Assert.Equal(0f, presented.localPosition.x, 2);
    }

    [Fact]
    public void A_relocation_places_the_player_and_turns_the_view_so_keys_move_along_it()
    {
        SpawnPlayer();
        // The relocation is applied as the event is raised, with no frame run in between.
        port.Relocate(new Vector3(10f, 0f, 10f), 90f);
        Assert.Equal(new Vector3(10f, 0f, 10f), Position);

        Hold(Key.W, true);
        // The yaw is sent in radians; at 90 degrees, forward points along +x, so W carries x past
        // 10.3 while z stays at 10.
        Assert.Equal(90f, LastMove.Yaw * Mathf.Rad2Deg, 1);
        Assert.True(Position.x > 10.3f);
        Assert.Equal(10f, Position.z, 2);
    }
}
