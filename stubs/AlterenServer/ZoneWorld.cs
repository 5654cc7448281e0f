// Stands in for the game's server: the zone's world — active characters, their movement, teleport
// and the replication sent to every active client.
using Alteren.Protocol;

namespace AlterenServer;

/// <summary>A client admitted into the zone, and the character it has active (if any).</summary>
public sealed class ZonePlayer
{
    public ZonePlayer(ServerPeer peer, Account account, ZoneAccepted accepted)
    {
        Peer = peer;
        Account = account;
        Accepted = accepted;
    }

    public ServerPeer Peer { get; }
    public Account Account { get; }
    public ZoneAccepted Accepted { get; }
    public CharacterRecord Character { get; set; }
    public ulong EntityId { get; set; }
    public int VelocityX { get; set; }
    public int VelocityY { get; set; }
    public int VelocityZ { get; set; }
    public bool Grounded { get; set; } = true;
    public bool JumpLatched { get; set; }
    public ulong LastSequence { get; set; }
    public ulong LastClientTick { get; set; }
    public uint MovementEpoch { get; set; }
    public double SpeedFactor { get; set; } = 1.0;
    /// <summary>The pose changed since the last replication tick.</summary>
    public bool Moved { get; set; }
    public bool MovedLastTick { get; set; }
    public ulong NextBatchId { get; set; } = 1;

    public AuthoritativeMovementMode Mode => Grounded ? AuthoritativeMovementMode.Ground : AuthoritativeMovementMode.Air;
    public EntityPose Pose => new(EntityId, Character.X, Character.Y, Character.Z, Character.YawMilliradians, Mode);
}

/// <summary>
/// The zone ticks at <see cref="TickHz"/> and sends the entities moved since the last tick as Delta
/// records to every active client. Movement runs each input sample through the client's own
/// movement kernel (NativeUdpTransport.TryStepMovementKernel) for the sample's duration, on flat
/// ground (<see cref="GroundY"/>) — the same steps the client replays over a commit.
/// </summary>
public sealed class ZoneWorld
{
    public const ushort TickHz = 20;
    public const ushort StepMillis = 1000 / TickHz;
    public const ulong ContentRevision = 1;
    public const ulong WorldRevision = 1;
    public const ulong WorldInstanceId = 1;

    private readonly List<ZonePlayer> _active = new();
    private ulong _nextEntityId = 1;

    public ulong Tick { get; private set; }

    public static int GroundY(long x, long z) => (int)Math.Round(GeoWorld.GroundHeightMeters(x / 1000f, z / 1000f) * 1000f);

    public void Select(ZonePlayer player, DatagramHeader request, ulong characterId)
    {
        CharacterRecord character = player.Account.Characters.FirstOrDefault(c => c.Id == characterId);
        if (character == null) { player.Peer.Reject(request, MessageKind.CharacterRejected, RejectCode.CharacterNotFound); return; }
        if (player.Character != character && (character.Active || player.Character != null))
        {
            player.Peer.Reject(request, MessageKind.CharacterRejected, RejectCode.CharacterAlreadyActive);
            return;
        }
        if (player.Character == null)
        {
            character.Active = true;
            character.LeaseEpoch++;
            player.Character = character;
            player.EntityId = _nextEntityId++;
            player.VelocityX = player.VelocityY = player.VelocityZ = 0;
            player.Grounded = true;
            player.JumpLatched = false;
            player.LastSequence = player.LastClientTick = 0;
            player.MovementEpoch++;
            _active.Add(player);
        }
        player.Peer.Reply(request, MessageKind.CharacterActivated, PayloadCodec.Encode(new CharacterActivated(
            character.Id, character.LeaseEpoch, WorldInstanceId, player.EntityId, Tick,
            character.X, character.Y, character.Z, character.YawMilliradians)));
        SendBatch(player, _active.Select(p => (ReplicationOpKind.Enter, p.Pose)).ToList());
        foreach (var other in _active.Where(p => p != player))
            SendBatch(other, new() { (ReplicationOpKind.Enter, player.Pose) });
    }

    public void Release(ZonePlayer player, DatagramHeader request, ulong characterId)
    {
        if (player.Character == null || player.Character.Id != characterId)
        {
            player.Peer.Reject(request, MessageKind.CharacterReleaseRejected, RejectCode.CharacterNotActive);
            return;
        }
        CharacterRecord character = player.Character;
        Leave(player);
        player.Peer.Reply(request, MessageKind.CharacterReleased, PayloadCodec.Encode(new CharacterReleased(character.Id, character.LeaseEpoch)));
    }

    /// <summary>Deactivates the player's character (release, lost client) and tells the others.</summary>
    public void Leave(ZonePlayer player)
    {
        if (player.Character == null) return;
        _active.Remove(player);
        foreach (var other in _active)
            SendBatch(other, new() { (ReplicationOpKind.Leave, player.Pose) });
        player.Character.Active = false;
        player.Character = null;
        player.EntityId = 0;
    }

    /// <summary>
    /// Runs the samples not run yet (the redundant copy first when it was missed; not on the first
    /// input after activation, whose previous sample belongs to before it) and commits the result.
    /// </summary>
    public void Move(ZonePlayer player, DatagramHeader request, MovementInputRequest input)
    {
        if (input.Sequence <= player.LastSequence) return;
        if (player.LastSequence != 0 && input.RedundantSequence > player.LastSequence && input.RedundantSequence < input.Sequence)
        {
            ulong previousTick = input.RedundantSequence == player.LastSequence + 1 ? player.LastClientTick : 0;
            Step(player, input.RedundantForward, input.RedundantStrafe, input.RedundantYawMilliradians, input.RedundantRequestedMode,
                input.RedundantJumpRequested, StepDuration(input.RedundantClientTick, previousTick));
        }
        Step(player, input.Forward, input.Strafe, input.YawMilliradians, input.RequestedMode, input.JumpRequested,
            StepDuration(input.ClientTick, input.RedundantClientTick));
        player.LastSequence = input.Sequence;
        player.LastClientTick = input.ClientTick;
        Commit(player, request.RequestId, MovementDiscontinuityReason.None);
    }

    /// <summary>Places the character at x/z on the ground (the request's y is not used), yaw as asked.</summary>
    public void Teleport(ZonePlayer player, DatagramHeader request, DeveloperTeleportRequest teleport)
    {
        CharacterRecord character = player.Character;
        character.X = teleport.XMillimeters;
        character.Z = teleport.ZMillimeters;
        character.Y = GroundY(character.X, character.Z);
        character.YawMilliradians = teleport.YawMilliradians;
        player.VelocityX = player.VelocityY = player.VelocityZ = 0;
        player.Grounded = true;
        player.JumpLatched = false;
        player.MovementEpoch++;
        player.Moved = true;
        player.Peer.Reply(request, MessageKind.DeveloperTeleportAccepted, PayloadCodec.Encode(new DeveloperTeleportAccepted(
            character.Id, character.X, character.Y, character.Z, character.YawMilliradians, Tick)));
        Commit(player, request.RequestId, MovementDiscontinuityReason.Teleport);
    }

    /// <summary>A fresh full baseline: an Enter for every active entity.</summary>
    public void Resync(ZonePlayer player) =>
        SendBatch(player, _active.Select(p => (ReplicationOpKind.Enter, p.Pose)).ToList());

    /// <summary>One zone tick: the moved entities go to every active client as Delta records.</summary>
    public void Step()
    {
        Tick++;
        // A player that moved on the tick before gets one more delta at rest, so observers see it stop.
        var moved = _active.Where(p => p.Moved || p.MovedLastTick).Select(p => (ReplicationOpKind.Delta, p.Pose)).ToList();
        foreach (var player in _active)
        {
            player.MovedLastTick = player.Moved;
            player.Moved = false;
            if (moved.Count > 0) SendBatch(player, moved);
        }
    }

    /// <summary>A sample covers the client ticks (ms) since the one before it, 1..250 ms; 50 ms when that one is unknown.</summary>
    private static ushort StepDuration(ulong clientTick, ulong previousClientTick) =>
        previousClientTick == 0 || clientTick <= previousClientTick ? StepMillis : (ushort)Math.Min(clientTick - previousClientTick, 250);

    /// <summary>One kernel step, then the landing: a falling body at or below the ground stands on it.</summary>
    private static void Step(ZonePlayer player, sbyte forward, sbyte strafe, short yaw, MovementModeRequest mode, bool jump, ushort millis)
    {
        if (!NativeUdpTransport.TryStepMovementKernel(player.VelocityX, player.VelocityY, player.VelocityZ, forward, strafe, yaw,
                mode, jump, player.Grounded, player.JumpLatched, millis, out var output)) return;
        CharacterRecord character = player.Character;
        int x = character.X + (int)Math.Round(output.DisplacementXMillimeters * player.SpeedFactor);
        int y = character.Y + output.DisplacementYMillimeters;
        int z = character.Z + (int)Math.Round(output.DisplacementZMillimeters * player.SpeedFactor);
        player.VelocityX = output.VelocityXMillimetersPerSecond;
        player.VelocityY = output.VelocityYMillimetersPerSecond;
        player.VelocityZ = output.VelocityZMillimetersPerSecond;
        player.Grounded = output.Grounded != 0;
        player.JumpLatched = output.JumpLatched != 0;
        int ground = GroundY(x, z);
        if (!player.Grounded && player.VelocityY <= 0 && y <= ground)
        {
            y = ground;
            player.VelocityY = 0;
            player.Grounded = true;
        }
        player.Moved |= x != character.X || y != character.Y || z != character.Z || yaw != character.YawMilliradians;
        (character.X, character.Y, character.Z, character.YawMilliradians) = (x, y, z, yaw);
    }

    private void Commit(ZonePlayer player, ulong requestId, MovementDiscontinuityReason reason)
    {
        CharacterRecord c = player.Character;
        player.Peer.Send(MessageKind.OwnerMovementCommitted, DeliveryClass.UnreliableSequenced, TransportChannel.RealtimeInput, requestId,
            PayloadCodec.Encode(new OwnerMovementCommitted(c.Id, 1, player.MovementEpoch, reason, player.LastSequence, Tick,
                c.X, c.Y, c.Z, player.VelocityX, player.VelocityY, player.VelocityZ, player.Mode, player.Grounded,
                GroundY(c.X, c.Z), player.JumpLatched, c.YawMilliradians)));
    }

    private void SendBatch(ZonePlayer player, List<(ReplicationOpKind, EntityPose)> operations)
    {
        ulong batchId = player.NextBatchId++;
        foreach (byte[] payload in ReplicationFrameWriter.EncodeBatch(player.Accepted.ReplicationEpoch, Tick, operations))
            player.Peer.Send(MessageKind.ReplicationFrame, DeliveryClass.Unreliable, TransportChannel.GameplayOperations, batchId, payload);
    }
}
