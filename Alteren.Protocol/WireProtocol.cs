/*
 * Defines the message payloads of a binary wire protocol. Each class holds get-only properties set
 * by its constructor, an internal Encode that writes them to a WireWriter in a fixed order, and an
 * internal static Decode that reads the same sequence back from a WireReader into a new instance.
 * No field tags are written, so a message's layout is just the order and type of its write calls,
 * and each Decode must match its Encode call for call. Enums go out as a byte cast and come back
 * through ProtocolValidation helpers. Strings and the list counts in CharacterListResult carry
 * bounds that both directions apply.
 */
using System;
using System.Buffers.Binary;

namespace Alteren.Protocol
{
    /// <summary>
    /// Carries two movement samples in one payload: the current one (Sequence, ClientTick, axes,
    /// yaw, mode, jump) and a second set under the Redundant prefix with the same field types. The
    /// second set sits after the first on the wire in the same internal order, so both halves
    /// encode and decode through identical call patterns.
    /// </summary>
    public sealed class MovementInputRequest
    {
        /// <summary>
        /// Every request in this file that names a zone session puts the Guid first on the wire, so
        /// its Decode reads this before anything else.
        /// </summary>
        public Guid ZoneSessionId { get; }
        public ulong CharacterId { get; }
        public ulong ClientTick { get; }
        public ulong Sequence { get; }
        /// <summary>
        /// Signed bytes, so each axis can carry -128 to 127; the constructor does not clamp, so any
        /// sbyte value is sent as given.
        /// </summary>
        public sbyte Forward { get; }
        public sbyte Strafe { get; }
        /// <summary>
        /// A 16-bit signed integer, so it is limited to -32768 to 32767 whole units; a yaw of 1570
        /// is written and read back exactly as 1570.
        /// </summary>
        public short YawMilliradians { get; }
        public MovementModeRequest RequestedMode { get; }
        public bool JumpRequested { get; }
        /// <summary>
        /// Start of the second sample; it has no ZoneSessionId or CharacterId of its own because
        /// those two identify the whole message and are sent once.
        /// </summary>
        public ulong RedundantSequence { get; }
        public ulong RedundantClientTick { get; }
        public sbyte RedundantForward { get; }
        public sbyte RedundantStrafe { get; }
        public short RedundantYawMilliradians { get; }
        public MovementModeRequest RedundantRequestedMode { get; }
        public bool RedundantJumpRequested { get; }

        /// <summary>
        /// Stores every argument unchanged with no range or consistency checks, so a caller can
        /// build a message whose redundant sequence is newer than its primary; any such rules must
        /// be enforced by whatever consumes the decoded object.
        /// </summary>
        public MovementInputRequest(
            Guid zoneSessionId,
            ulong characterId,
            ulong clientTick,
            ulong sequence,
            sbyte forward,
            sbyte strafe,
            short yawMilliradians,
            MovementModeRequest requestedMode,
            bool jumpRequested,
            ulong redundantSequence,
            ulong redundantClientTick,
            sbyte redundantForward,
            sbyte redundantStrafe,
            short redundantYawMilliradians,
            MovementModeRequest redundantRequestedMode,
            bool redundantJumpRequested)
        {
            ZoneSessionId = zoneSessionId;
            CharacterId = characterId;
            ClientTick = clientTick;
            Sequence = sequence;
            Forward = forward;
            Strafe = strafe;
            YawMilliradians = yawMilliradians;
            RequestedMode = requestedMode;
            JumpRequested = jumpRequested;
            RedundantSequence = redundantSequence;
            RedundantClientTick = redundantClientTick;
            RedundantForward = redundantForward;
            RedundantStrafe = redundantStrafe;
            RedundantYawMilliradians = redundantYawMilliradians;
            RedundantRequestedMode = redundantRequestedMode;
            RedundantJumpRequested = redundantJumpRequested;
        }

        /// <summary>
        /// Writes identity first (session, character), then the primary sample, then the redundant
        /// sample. Reordering any two calls changes the byte layout and breaks every peer still
        /// running the old Decode, even if both fields have the same type.
        /// </summary>
        internal void Encode(ref WireWriter writer)
        {
            writer.WriteGuid(ZoneSessionId);
            writer.WriteUInt64(CharacterId);
            writer.WriteUInt64(ClientTick);
            writer.WriteUInt64(Sequence);
            writer.WriteSByte(Forward);
            writer.WriteSByte(Strafe);
            writer.WriteInt16(YawMilliradians);
            // The enum is narrowed to a byte by a plain cast, so its underlying values must fit in
            // 0-255 to survive the round trip; out-of-range values are not caught here.
            writer.WriteByte((byte)RequestedMode);
            writer.WriteBool(JumpRequested);
            writer.WriteUInt64(RedundantSequence);
            writer.WriteUInt64(RedundantClientTick);
            writer.WriteSByte(RedundantForward);
            writer.WriteSByte(RedundantStrafe);
            writer.WriteInt16(RedundantYawMilliradians);
            writer.WriteByte((byte)RedundantRequestedMode);
            writer.WriteBool(RedundantJumpRequested);
        }

        /// <summary>
        /// Reads fields into locals in exactly the order Encode writes them, then passes them to
        /// the constructor. Because each read advances the shared reader, a read of the wrong width
        /// shifts every later field and corrupts the rest of the message rather than failing at the
        /// bad field.
        /// </summary>
        internal static MovementInputRequest Decode(ref WireReader reader)
        {
            var zoneSessionId = reader.ReadGuid("ZoneSessionId");
            var characterId = reader.ReadUInt64("CharacterId");
            var clientTick = reader.ReadUInt64("ClientTick");
            var sequence = reader.ReadUInt64("Sequence");
            var forward = reader.ReadSByte("Forward");
            var strafe = reader.ReadSByte("Strafe");
            var yawMilliradians = reader.ReadInt16("YawMilliradians");
            // The mode byte goes through ProtocolValidation instead of a cast, so decoding depends
            // on that helper's rules for values the enum does not define, while Encode uses a raw
            // cast with no such check.
            var requestedMode = ProtocolValidation.ReadMovementModeRequest(ref reader, "RequestedMode");
            var jumpRequested = reader.ReadBool("JumpRequested");
            var redundantSequence = reader.ReadUInt64("RedundantSequence");
            var redundantClientTick = reader.ReadUInt64("RedundantClientTick");
            var redundantForward = reader.ReadSByte("RedundantForward");
            var redundantStrafe = reader.ReadSByte("RedundantStrafe");
            var redundantYawMilliradians = reader.ReadInt16("RedundantYawMilliradians");
            var redundantRequestedMode = ProtocolValidation.ReadMovementModeRequest(ref reader, "RedundantRequestedMode");
            var redundantJumpRequested = reader.ReadBool("RedundantJumpRequested");
            // Argument order here must match the constructor's parameter order, which differs from
            // neither the wire order nor the property order; a swapped pair of same-typed ulongs
            // would compile and silently mix fields.
            return new MovementInputRequest(
                zoneSessionId,
                characterId,
                clientTick,
                sequence,
                forward,
                strafe,
                yawMilliradians,
                requestedMode,
                jumpRequested,
                redundantSequence,
                redundantClientTick,
                redundantForward,
                redundantStrafe,
                redundantYawMilliradians,
                redundantRequestedMode,
                redundantJumpRequested);
        }
    }

    /// <summary>
    /// A two-field reply: character id then sequence, both 64-bit unsigned, written and read in
    /// that order.
    /// </summary>
    public sealed class MovementAccepted
    {
        public ulong CharacterId { get; }
        public ulong Sequence { get; }

        public MovementAccepted(ulong characterId, ulong sequence)
        {
            CharacterId = characterId;
            Sequence = sequence;
        }

        /// <summary>
        /// No validation on write; whatever CharacterId and Sequence hold is sent.
        /// </summary>
        internal void Encode(ref WireWriter writer)
        {
            writer.WriteUInt64(CharacterId);
            writer.WriteUInt64(Sequence);
        }

        internal static MovementAccepted Decode(ref WireReader reader)
        {
            var characterId = reader.ReadUInt64("CharacterId");
            var sequence = reader.ReadUInt64("Sequence");
            return new MovementAccepted(characterId, sequence);
        }
    }

    /// <summary>
    /// An owner-side movement snapshot: character id, version and epoch counters, a discontinuity
    /// reason, sequence and tick, integer position and velocity triples, mode, ground state and
    /// yaw. All physical values are fixed-point integers, so they round-trip exactly with no float
    /// rounding between peers.
    /// </summary>
    public sealed class OwnerMovementCommitted
    {
        public ulong CharacterId { get; }
        /// <summary>
        /// A single byte, so it ranges 0-255 and wraps nothing here; any wrap or comparison rules
        /// belong to code that builds or reads this object.
        /// </summary>
        public byte StateVersion { get; }
        public uint MovementEpoch { get; }
        public MovementDiscontinuityReason DiscontinuityReason { get; }
        public ulong Sequence { get; }
        public ulong AuthoritativeTick { get; }
        /// <summary>
        /// Signed 32-bit, so each axis spans -2147483648 to 2147483647 units; a position of 1500 on
        /// X is sent as the integer 1500.
        /// </summary>
        public int WorldXMillimeters { get; }
        public int WorldYMillimeters { get; }
        public int WorldZMillimeters { get; }
        public int VelocityXMillimetersPerSecond { get; }
        public int VelocityYMillimetersPerSecond { get; }
        public int VelocityZMillimetersPerSecond { get; }
        public AuthoritativeMovementMode MovementMode { get; }
        public bool Grounded { get; }
        /// <summary>
        /// Sent even when Grounded is false; Encode and Decode always include it, so its value is
        /// present in every message whatever the grounded flag says.
        /// </summary>
        public int GroundYMillimeters { get; }
        public bool JumpLatched { get; }
        public short YawMilliradians { get; }

        public OwnerMovementCommitted(
            ulong characterId,
            byte stateVersion,
            uint movementEpoch,
            MovementDiscontinuityReason discontinuityReason,
            ulong sequence,
            ulong authoritativeTick,
            int worldXMillimeters,
            int worldYMillimeters,
            int worldZMillimeters,
            int velocityXMillimetersPerSecond,
            int velocityYMillimetersPerSecond,
            int velocityZMillimetersPerSecond,
            AuthoritativeMovementMode movementMode,
            bool grounded,
            int groundYMillimeters,
            bool jumpLatched,
            short yawMilliradians)
        {
            CharacterId = characterId;
            StateVersion = stateVersion;
            MovementEpoch = movementEpoch;
            DiscontinuityReason = discontinuityReason;
            Sequence = sequence;
            AuthoritativeTick = authoritativeTick;
            WorldXMillimeters = worldXMillimeters;
            WorldYMillimeters = worldYMillimeters;
            WorldZMillimeters = worldZMillimeters;
            VelocityXMillimetersPerSecond = velocityXMillimetersPerSecond;
            VelocityYMillimetersPerSecond = velocityYMillimetersPerSecond;
            VelocityZMillimetersPerSecond = velocityZMillimetersPerSecond;
            MovementMode = movementMode;
            Grounded = grounded;
            GroundYMillimeters = groundYMillimeters;
            JumpLatched = jumpLatched;
            YawMilliradians = yawMilliradians;
        }

        /// <summary>
        /// The order here is character id, StateVersion byte, MovementEpoch, reason byte, Sequence,
        /// AuthoritativeTick, then positions X, Y, Z, velocities X, Y, Z, mode, Grounded, GroundY,
        /// JumpLatched, yaw. Decode mirrors this exactly; adding a field means adding it at the
        /// same position in both.
        /// </summary>
        internal void Encode(ref WireWriter writer)
        {
            writer.WriteUInt64(CharacterId);
            writer.WriteByte(StateVersion);
            writer.WriteUInt32(MovementEpoch);
            // Cast to a byte like the other enums; on decode this byte is read back through
            // ProtocolValidation.
            writer.WriteByte((byte)DiscontinuityReason);
            writer.WriteUInt64(Sequence);
            writer.WriteUInt64(AuthoritativeTick);
            writer.WriteInt32(WorldXMillimeters);
            writer.WriteInt32(WorldYMillimeters);
            writer.WriteInt32(WorldZMillimeters);
            writer.WriteInt32(VelocityXMillimetersPerSecond);
            writer.WriteInt32(VelocityYMillimetersPerSecond);
            writer.WriteInt32(VelocityZMillimetersPerSecond);
            writer.WriteByte((byte)MovementMode);
            writer.WriteBool(Grounded);
            writer.WriteInt32(GroundYMillimeters);
            writer.WriteBool(JumpLatched);
            writer.WriteInt16(YawMilliradians);
        }

        /// <summary>
        /// Reads the seventeen fields in Encode's order. The two enum fields use ProtocolValidation
        /// helpers while the StateVersion byte next to them uses a plain ReadByte, so only the enum
        /// bytes are checked against their types.
        /// </summary>
        internal static OwnerMovementCommitted Decode(ref WireReader reader)
        {
            var characterId = reader.ReadUInt64("CharacterId");
            var stateVersion = reader.ReadByte("StateVersion");
            var movementEpoch = reader.ReadUInt32("MovementEpoch");
            // Read between MovementEpoch and Sequence, matching the single reason byte Encode
            // writes at that position.
            var discontinuityReason = ProtocolValidation.ReadMovementDiscontinuityReason(ref reader, "DiscontinuityReason");
            var sequence = reader.ReadUInt64("Sequence");
            var authoritativeTick = reader.ReadUInt64("AuthoritativeTick");
            var worldXMillimeters = reader.ReadInt32("WorldXMillimeters");
            var worldYMillimeters = reader.ReadInt32("WorldYMillimeters");
            var worldZMillimeters = reader.ReadInt32("WorldZMillimeters");
            var velocityXMillimetersPerSecond = reader.ReadInt32("VelocityXMillimetersPerSecond");
            var velocityYMillimetersPerSecond = reader.ReadInt32("VelocityYMillimetersPerSecond");
            var velocityZMillimetersPerSecond = reader.ReadInt32("VelocityZMillimetersPerSecond");
            // Validated read of the mode byte; the Grounded flag follows immediately, as in
            // Encode.
            var movementMode = ProtocolValidation.ReadAuthoritativeMovementMode(ref reader, "MovementMode");
            var grounded = reader.ReadBool("Grounded");
            var groundYMillimeters = reader.ReadInt32("GroundYMillimeters");
            var jumpLatched = reader.ReadBool("JumpLatched");
            var yawMilliradians = reader.ReadInt16("YawMilliradians");
            return new OwnerMovementCommitted(
                characterId,
                stateVersion,
                movementEpoch,
                discontinuityReason,
                sequence,
                authoritativeTick,
                worldXMillimeters,
                worldYMillimeters,
                worldZMillimeters,
                velocityXMillimetersPerSecond,
                velocityYMillimetersPerSecond,
                velocityZMillimetersPerSecond,
                movementMode,
                grounded,
                groundYMillimeters,
                jumpLatched,
                yawMilliradians);
        }
    }

    /// <summary>
    /// Four 64-bit unsigned fields in a fixed order: character, interaction request id, zone tick,
    /// content revision.
    /// </summary>
    public sealed class GatherAccepted
    {
        public ulong CharacterId { get; }
        public ulong InteractionRequestId { get; }
        public ulong ZoneTick { get; }
        public ulong ContentRevision { get; }

        public GatherAccepted(ulong characterId, ulong interactionRequestId, ulong zoneTick, ulong contentRevision)
        {
            CharacterId = characterId;
            InteractionRequestId = interactionRequestId;
            ZoneTick = zoneTick;
            ContentRevision = contentRevision;
        }

        /// <summary>
        /// All four fields are the same type, so the compiler cannot catch a swapped pair here or
        /// in Decode; only the call order keeps them aligned.
        /// </summary>
        internal void Encode(ref WireWriter writer)
        {
            writer.WriteUInt64(CharacterId);
            writer.WriteUInt64(InteractionRequestId);
            writer.WriteUInt64(ZoneTick);
            writer.WriteUInt64(ContentRevision);
        }

        internal static GatherAccepted Decode(ref WireReader reader)
        {
            var characterId = reader.ReadUInt64("CharacterId");
            var interactionRequestId = reader.ReadUInt64("InteractionRequestId");
            var zoneTick = reader.ReadUInt64("ZoneTick");
            var contentRevision = reader.ReadUInt64("ContentRevision");
            return new GatherAccepted(characterId, interactionRequestId, zoneTick, contentRevision);
        }
    }

    /// <summary>
    /// Payload is only the session Guid.
    /// </summary>
    public sealed class ZoneHeartbeat
    {
        public Guid ZoneSessionId { get; }

        public ZoneHeartbeat(Guid zoneSessionId)
        {
            ZoneSessionId = zoneSessionId;
        }

        internal void Encode(ref WireWriter writer)
        {
            writer.WriteGuid(ZoneSessionId);
        }

        /// <summary>
        /// Reads the single Guid and wraps it; no other bytes belong to this payload.
        /// </summary>
        internal static ZoneHeartbeat Decode(ref WireReader reader)
        {
            return new ZoneHeartbeat(reader.ReadGuid("ZoneSessionId"));
        }
    }

    /// <summary>
    /// Session Guid followed by a 64-bit unsigned ServerUnix value, in that order.
    /// </summary>
    public sealed class ZoneHeartbeatAck
    {
        public Guid ZoneSessionId { get; }
        public ulong ServerUnix { get; }

        public ZoneHeartbeatAck(Guid zoneSessionId, ulong serverUnix)
        {
            ZoneSessionId = zoneSessionId;
            ServerUnix = serverUnix;
        }

        internal void Encode(ref WireWriter writer)
        {
            writer.WriteGuid(ZoneSessionId);
            writer.WriteUInt64(ServerUnix);
        }

        internal static ZoneHeartbeatAck Decode(ref WireReader reader)
        {
            var zoneSessionId = reader.ReadGuid("ZoneSessionId");
            var serverUnix = reader.ReadUInt64("ServerUnix");
            return new ZoneHeartbeatAck(zoneSessionId, serverUnix);
        }
    }

    /// <summary>
    /// Carries a single RejectCode enum value as one byte.
    /// </summary>
    public sealed class Rejected
    {
        public RejectCode Code { get; }

        public Rejected(RejectCode code)
        {
            Code = code;
        }

        /// <summary>
        /// A raw cast to byte, so RejectCode values above 255 would lose their high bits here.
        /// </summary>
        internal void Encode(ref WireWriter writer)
        {
            writer.WriteByte((byte)Code);
        }

        /// <summary>
        /// Goes through ProtocolValidation rather than casting the byte, so decoding depends on
        /// that helper's handling of codes the enum does not define.
        /// </summary>
        internal static Rejected Decode(ref WireReader reader)
        {
            return new Rejected(ProtocolValidation.ReadRejectCode(ref reader, "Code"));
        }
    }

    /// <summary>
    /// Payload is one 64-bit unsigned Nonce; the value is opaque to this class and sent unchanged.
    /// </summary>
    public sealed class Ping
    {
        public ulong Nonce { get; }

        public Ping(ulong nonce)
        {
            Nonce = nonce;
        }

        internal void Encode(ref WireWriter writer)
        {
            writer.WriteUInt64(Nonce);
        }

        internal static Ping Decode(ref WireReader reader)
        {
            return new Ping(reader.ReadUInt64("Nonce"));
        }
    }

    /// <summary>
    /// Starts with a 64-bit Nonce in the same position and type as Ping's, followed by a 16-bit
    /// ProtocolVersion.
    /// </summary>
    public sealed class Pong
    {
        public ulong Nonce { get; }
        public ushort ProtocolVersion { get; }

        public Pong(ulong nonce, ushort protocolVersion)
        {
            Nonce = nonce;
            ProtocolVersion = protocolVersion;
        }

        /// <summary>
        /// Nonce is written before ProtocolVersion; Decode reads them in the same order, so the
        /// version sits after the first eight-byte-wide value rather than at the start.
        /// </summary>
        internal void Encode(ref WireWriter writer)
        {
            writer.WriteUInt64(Nonce);
            writer.WriteUInt16(ProtocolVersion);
        }

        internal static Pong Decode(ref WireReader reader)
        {
            var nonce = reader.ReadUInt64("Nonce");
            var protocolVersion = reader.ReadUInt16("ProtocolVersion");
            return new Pong(nonce, protocolVersion);
        }
    }

    /// <summary>
    /// Session Guid, character id, last completed batch id and tick, then a reason enum as the
    /// final byte.
    /// </summary>
    public sealed class ReplicationResyncRequest
    {
        public Guid ZoneSessionId { get; }
        public ulong CharacterId { get; }
        public ulong LastCompletedBatchId { get; }
        public ulong LastCompletedTick { get; }
        public ReplicationResyncReason Reason { get; }

        public ReplicationResyncRequest(Guid zoneSessionId, ulong characterId, ulong lastCompletedBatchId, ulong lastCompletedTick, ReplicationResyncReason reason)
        {
            ZoneSessionId = zoneSessionId;
            CharacterId = characterId;
            LastCompletedBatchId = lastCompletedBatchId;
            LastCompletedTick = lastCompletedTick;
            Reason = reason;
        }

        internal void Encode(ref WireWriter writer)
        {
            writer.WriteGuid(ZoneSessionId);
            writer.WriteUInt64(CharacterId);
            writer.WriteUInt64(LastCompletedBatchId);
            writer.WriteUInt64(LastCompletedTick);
            // Reason is the last field, so it is the only byte-wide value in this payload and is
            // cast from the enum without a range check.
            writer.WriteByte((byte)Reason);
        }

        internal static ReplicationResyncRequest Decode(ref WireReader reader)
        {
            var zoneSessionId = reader.ReadGuid("ZoneSessionId");
            var characterId = reader.ReadUInt64("CharacterId");
            var lastCompletedBatchId = reader.ReadUInt64("LastCompletedBatchId");
            var lastCompletedTick = reader.ReadUInt64("LastCompletedTick");
            // Validated through ProtocolValidation, matching the byte written last by Encode.
            var reason = ProtocolValidation.ReadReplicationResyncReason(ref reader, "Reason");
            return new ReplicationResyncRequest(zoneSessionId, characterId, lastCompletedBatchId, lastCompletedTick, reason);
        }
    }

    /// <summary>
    /// Session Guid, character id, highest completed batch id and tick, then a 64-bit
    /// RecentCompletedBitmap, all fixed width.
    /// </summary>
    public sealed class ReplicationDeliveryFeedback
    {
        public Guid ZoneSessionId { get; }
        public ulong CharacterId { get; }
        public ulong HighestCompletedBatchId { get; }
        public ulong HighestCompletedTick { get; }
        /// <summary>
        /// Carried as a plain ulong; this class neither sets nor interprets individual bits, so all
        /// 64 pass through encode and decode unchanged.
        /// </summary>
        public ulong RecentCompletedBitmap { get; }

        public ReplicationDeliveryFeedback(Guid zoneSessionId, ulong characterId, ulong highestCompletedBatchId, ulong highestCompletedTick, ulong recentCompletedBitmap)
        {
            ZoneSessionId = zoneSessionId;
            CharacterId = characterId;
            HighestCompletedBatchId = highestCompletedBatchId;
            HighestCompletedTick = highestCompletedTick;
            RecentCompletedBitmap = recentCompletedBitmap;
        }

        internal void Encode(ref WireWriter writer)
        {
            writer.WriteGuid(ZoneSessionId);
            writer.WriteUInt64(CharacterId);
            writer.WriteUInt64(HighestCompletedBatchId);
            writer.WriteUInt64(HighestCompletedTick);
            writer.WriteUInt64(RecentCompletedBitmap);
        }

        internal static ReplicationDeliveryFeedback Decode(ref WireReader reader)
        {
            var zoneSessionId = reader.ReadGuid("ZoneSessionId");
            var characterId = reader.ReadUInt64("CharacterId");
            var highestCompletedBatchId = reader.ReadUInt64("HighestCompletedBatchId");
            var highestCompletedTick = reader.ReadUInt64("HighestCompletedTick");
            var recentCompletedBitmap = reader.ReadUInt64("RecentCompletedBitmap");
            return new ReplicationDeliveryFeedback(zoneSessionId, characterId, highestCompletedBatchId, highestCompletedTick, recentCompletedBitmap);
        }
    }

    /// <summary>
    /// Account name and password as two bounded strings: 128 for the name, 256 for the password.
    /// </summary>
    public sealed class AuthRegisterRequest
    {
        public string AccountName { get; }
        public string Password { get; }

        public AuthRegisterRequest(string accountName, string password)
        {
            AccountName = accountName;
            Password = password;
        }

        /// <summary>
        /// The bound and field name given to WriteString must match those given to ReadString in
        /// Decode; changing one side only makes values that one side accepts fail on the other.
        /// </summary>
        internal void Encode(ref WireWriter writer)
        {
            writer.WriteString(AccountName, 128, "AccountName");
            writer.WriteString(Password, 256, "Password");
        }

        /// <summary>
        /// Reads the name with bound 128 and the password with bound 256, in the order Encode
        /// writes them.
        /// </summary>
        internal static AuthRegisterRequest Decode(ref WireReader reader)
        {
            var accountName = reader.ReadString(128, "AccountName");
            var password = reader.ReadString(256, "Password");
            return new AuthRegisterRequest(accountName, password);
        }
    }

    public sealed class AuthRegistered
    {
        public Guid AccountId { get; }

        public AuthRegistered(Guid accountId)
        {
            AccountId = accountId;
        }

        internal void Encode(ref WireWriter writer)
        {
            writer.WriteGuid(AccountId);
        }

        internal static AuthRegistered Decode(ref WireReader reader)
        {
            return new AuthRegistered(reader.ReadGuid("AccountId"));
        }
    }

    /// <summary>
    /// Session Guid followed by a refresh token string bounded at 256.
    /// </summary>
    public sealed class AuthRefreshRequest
    {
        public Guid SessionId { get; }
        public string RefreshToken { get; }

        public AuthRefreshRequest(Guid sessionId, string refreshToken)
        {
            SessionId = sessionId;
            RefreshToken = refreshToken;
        }

        /// <summary>
        /// The Guid goes first and the token second; AuthLogoutRequest uses the same layout, so the
        /// two payloads cannot be told apart by their bytes alone.
        /// </summary>
        internal void Encode(ref WireWriter writer)
        {
            writer.WriteGuid(SessionId);
            writer.WriteString(RefreshToken, 256, "RefreshToken");
        }

        internal static AuthRefreshRequest Decode(ref WireReader reader)
        {
            var sessionId = reader.ReadGuid("SessionId");
            var refreshToken = reader.ReadString(256, "RefreshToken");
            return new AuthRefreshRequest(sessionId, refreshToken);
        }
    }

    /// <summary>
    /// Same fields, bounds and order as AuthRefreshRequest: session Guid then a token string
    /// bounded at 256.
    /// </summary>
    public sealed class AuthLogoutRequest
    {
        public Guid SessionId { get; }
        public string RefreshToken { get; }

        public AuthLogoutRequest(Guid sessionId, string refreshToken)
        {
            SessionId = sessionId;
            RefreshToken = refreshToken;
        }

        internal void Encode(ref WireWriter writer)
        {
            writer.WriteGuid(SessionId);
            writer.WriteString(RefreshToken, 256, "RefreshToken");
        }

        internal static AuthLogoutRequest Decode(ref WireReader reader)
        {
            var sessionId = reader.ReadGuid("SessionId");
            var refreshToken = reader.ReadString(256, "RefreshToken");
            return new AuthLogoutRequest(sessionId, refreshToken);
        }
    }

    /// <summary>
    /// Payload is only the session Guid.
    /// </summary>
    public sealed class AuthLoggedOut
    {
        public Guid SessionId { get; }

        public AuthLoggedOut(Guid sessionId)
        {
            SessionId = sessionId;
        }

        internal void Encode(ref WireWriter writer)
        {
            writer.WriteGuid(SessionId);
        }

        internal static AuthLoggedOut Decode(ref WireReader reader)
        {
            return new AuthLoggedOut(reader.ReadGuid("SessionId"));
        }
    }

    /// <summary>
    /// Session Guid followed by three strings, each bounded at 256: refresh token, current
    /// password, new password.
    /// </summary>
    public sealed class AuthPasswordChangeRequest
    {
        public Guid SessionId { get; }
        public string RefreshToken { get; }
        public string CurrentPassword { get; }
        public string NewPassword { get; }

        public AuthPasswordChangeRequest(Guid sessionId, string refreshToken, string currentPassword, string newPassword)
        {
            SessionId = sessionId;
            RefreshToken = refreshToken;
            CurrentPassword = currentPassword;
            NewPassword = newPassword;
        }

        /// <summary>
        /// The three strings share one bound and type, so the compiler will not catch a swap;
        /// Decode depends on this exact order to assign them.
        /// </summary>
        internal void Encode(ref WireWriter writer)
        {
            writer.WriteGuid(SessionId);
            writer.WriteString(RefreshToken, 256, "RefreshToken");
            writer.WriteString(CurrentPassword, 256, "CurrentPassword");
            writer.WriteString(NewPassword, 256, "NewPassword");
        }

        internal static AuthPasswordChangeRequest Decode(ref WireReader reader)
        {
            var sessionId = reader.ReadGuid("SessionId");
            var refreshToken = reader.ReadString(256, "RefreshToken");
            var currentPassword = reader.ReadString(256, "CurrentPassword");
            var newPassword = reader.ReadString(256, "NewPassword");
            return new AuthPasswordChangeRequest(sessionId, refreshToken, currentPassword, newPassword);
        }
    }

    /// <summary>
    /// Payload is one 64-bit unsigned AuthEpoch value.
    /// </summary>
    public sealed class AuthPasswordChanged
    {
        public ulong AuthEpoch { get; }

        public AuthPasswordChanged(ulong authEpoch)
        {
            AuthEpoch = authEpoch;
        }

        internal void Encode(ref WireWriter writer)
        {
            writer.WriteUInt64(AuthEpoch);
        }

        internal static AuthPasswordChanged Decode(ref WireReader reader)
        {
            return new AuthPasswordChanged(reader.ReadUInt64("AuthEpoch"));
        }
    }

    /// <summary>
    /// Two strings with a 256 bound, recovery token first, new password second; no session or
    /// account id is sent.
    /// </summary>
    public sealed class AuthPasswordRecoverRequest
    {
        public string RecoveryToken { get; }
        public string NewPassword { get; }

        public AuthPasswordRecoverRequest(string recoveryToken, string newPassword)
        {
            RecoveryToken = recoveryToken;
            NewPassword = newPassword;
        }

        /// <summary>
        /// Same bound on both writes; Decode reads them in this order with the same bounds.
        /// </summary>
        internal void Encode(ref WireWriter writer)
        {
            writer.WriteString(RecoveryToken, 256, "RecoveryToken");
            writer.WriteString(NewPassword, 256, "NewPassword");
        }

        internal static AuthPasswordRecoverRequest Decode(ref WireReader reader)
        {
            var recoveryToken = reader.ReadString(256, "RecoveryToken");
            var newPassword = reader.ReadString(256, "NewPassword");
            return new AuthPasswordRecoverRequest(recoveryToken, newPassword);
        }
    }

    /// <summary>
    /// Account Guid followed by a 64-bit unsigned AuthEpoch.
    /// </summary>
    public sealed class AuthPasswordRecovered
    {
        public Guid AccountId { get; }
        public ulong AuthEpoch { get; }

        public AuthPasswordRecovered(Guid accountId, ulong authEpoch)
        {
            AccountId = accountId;
            AuthEpoch = authEpoch;
        }

        internal void Encode(ref WireWriter writer)
        {
            writer.WriteGuid(AccountId);
            writer.WriteUInt64(AuthEpoch);
        }

        internal static AuthPasswordRecovered Decode(ref WireReader reader)
        {
            var accountId = reader.ReadGuid("AccountId");
            var authEpoch = reader.ReadUInt64("AuthEpoch");
            return new AuthPasswordRecovered(accountId, authEpoch);
        }
    }

    /// <summary>
    /// Payload is only the zone session Guid; nothing else is needed on the wire for this request.
    /// </summary>
    public sealed class CharacterListRequest
    {
        public Guid ZoneSessionId { get; }

        public CharacterListRequest(Guid zoneSessionId)
        {
            ZoneSessionId = zoneSessionId;
        }

        internal void Encode(ref WireWriter writer)
        {
            writer.WriteGuid(ZoneSessionId);
        }

        internal static CharacterListRequest Decode(ref WireReader reader)
        {
            return new CharacterListRequest(reader.ReadGuid("ZoneSessionId"));
        }
    }

    /// <summary>
    /// Session and operation Guids, a name string bounded at 48, two 16-bit ids, then a nested
    /// CharacterAppearance encoded inline at the end.
    /// </summary>
    public sealed class CharacterCreateRequest
    {
        public Guid ZoneSessionId { get; }
        public Guid OperationId { get; }
        public string Name { get; }
        public ushort RaceId { get; }
        public ushort ClassId { get; }
        public CharacterAppearance Appearance { get; }

        public CharacterCreateRequest(Guid zoneSessionId, Guid operationId, string name, ushort raceId, ushort classId, CharacterAppearance appearance)
        {
            ZoneSessionId = zoneSessionId;
            OperationId = operationId;
            Name = name;
            RaceId = raceId;
            ClassId = classId;
            Appearance = appearance;
        }

        /// <summary>
        /// Appearance is written last by its own Encode, sharing this writer, so its bytes follow
        /// ClassId directly; a null Appearance makes the call throw NullReferenceException.
        /// </summary>
        internal void Encode(ref WireWriter writer)
        {
            writer.WriteGuid(ZoneSessionId);
            writer.WriteGuid(OperationId);
            writer.WriteString(Name, 48, "Name");
            writer.WriteUInt16(RaceId);
            writer.WriteUInt16(ClassId);
            Appearance.Encode(ref writer);
        }

        /// <summary>
        /// Reads the fixed fields in Encode's order, then hands the same reader to
        /// CharacterAppearance.Decode, which consumes the appearance bytes from where ClassId
        /// ended.
        /// </summary>
        internal static CharacterCreateRequest Decode(ref WireReader reader)
        {
            var zoneSessionId = reader.ReadGuid("ZoneSessionId");
            var operationId = reader.ReadGuid("OperationId");
            var name = reader.ReadString(48, "Name");
            var raceId = reader.ReadUInt16("RaceId");
            var classId = reader.ReadUInt16("ClassId");
            // Must stay last to match Encode, since the appearance's length is only known by its
            // own Decode.
            var appearance = CharacterAppearance.Decode(ref reader);
            return new CharacterCreateRequest(zoneSessionId, operationId, name, raceId, classId, appearance);
        }
    }

    /// <summary>
    /// A nested CharacterSummary followed by two 16-bit slot counts.
    /// </summary>
    public sealed class CharacterCreated
    {
        public CharacterSummary Character { get; }
        public ushort SlotsTotal { get; }
        public ushort SlotsUsed { get; }

        public CharacterCreated(CharacterSummary character, ushort slotsTotal, ushort slotsUsed)
        {
            Character = character;
            SlotsTotal = slotsTotal;
            SlotsUsed = slotsUsed;
        }

        /// <summary>
        /// The summary is written first through its own Encode on the shared writer, so the slot
        /// counts sit after however many bytes it produces; Decode relies on reading the summary
        /// before them.
        /// </summary>
        internal void Encode(ref WireWriter writer)
        {
            Character.Encode(ref writer);
            writer.WriteUInt16(SlotsTotal);
            writer.WriteUInt16(SlotsUsed);
        }

        internal static CharacterCreated Decode(ref WireReader reader)
        {
            var character = CharacterSummary.Decode(ref reader);
            var slotsTotal = reader.ReadUInt16("SlotsTotal");
            var slotsUsed = reader.ReadUInt16("SlotsUsed");
            return new CharacterCreated(character, slotsTotal, slotsUsed);
        }
    }

    /// <summary>
    /// Two slot counts, then two arrays each prefixed on the wire by a 16-bit count and limited to
    /// 12 entries.
    /// </summary>
    public sealed class CharacterListResult
    {
        public ushort SlotsTotal { get; }
        public ushort SlotsUsed { get; }
        public CharacterSummary[] Characters { get; }
        public CharacterRecoverySummary[] Recoverable { get; }

        /// <summary>
        /// Stores the arrays by reference without checking them; the 12-entry limit and non-null
        /// requirement are only applied when Encode runs.
        /// </summary>
        public CharacterListResult(ushort slotsTotal, ushort slotsUsed, CharacterSummary[] characters, CharacterRecoverySummary[] recoverable)
        {
            SlotsTotal = slotsTotal;
            SlotsUsed = slotsUsed;
            Characters = characters;
            Recoverable = recoverable;
        }

        /// <summary>
        /// Writes the slot counts, then for each array checks the bound, writes the count and
        /// encodes every entry in array order. An empty array writes a zero count and no entries; a
        /// null array throws NullReferenceException at Length.
        /// </summary>
        internal void Encode(ref WireWriter writer)
        {
            writer.WriteUInt16(SlotsTotal);
            writer.WriteUInt16(SlotsUsed);
            // Rejects 13 or more entries before any count is written for this array, though the
            // slot counts and, for the second array, the whole first list are already in the
            // writer when it throws.
            if (Characters.Length > 12)
            {
                throw new WireProtocolException("Characters exceeds character_list_entries bound.");
            }

            // After the bound check the length is at most 12, so the checked cast to ushort cannot
            // overflow.
            writer.WriteUInt16(checked((ushort)Characters.Length));
            foreach (var item in Characters)
            {
                item.Encode(ref writer);
            }

            // Same 12-entry bound and message style as the first array, applied independently.
            if (Recoverable.Length > 12)
            {
                throw new WireProtocolException("Recoverable exceeds character_list_entries bound.");
            }

            writer.WriteUInt16(checked((ushort)Recoverable.Length));
            foreach (var item in Recoverable)
            {
                item.Encode(ref writer);
            }
        }

        /// <summary>
        /// Reads the slot counts, then each array as a count followed by that many entries,
        /// checking the count against 12 before allocating.
        /// </summary>
        internal static CharacterListResult Decode(ref WireReader reader)
        {
            var slotsTotal = reader.ReadUInt16("SlotsTotal");
            var slotsUsed = reader.ReadUInt16("SlotsUsed");
            // A 16-bit count can claim up to 65535 entries; the check below rejects anything over
            // 12 before it is used as an array size.
            var charactersCount = reader.ReadUInt16("Characters.count");
            if (charactersCount > 12)
            {
                throw new WireProtocolException("Characters exceeds character_list_entries bound.");
            }

            // Allocated only after the bound check, so a count of 65535 throws instead of
            // allocating; a count of 0 yields an empty array, never null.
            var characters = new CharacterSummary[charactersCount];
            for (var index = 0; index < charactersCount; index++)
            {
                characters[index] = CharacterSummary.Decode(ref reader);
            }

            // Read only after all character entries, since their encoded length is determined by
            // CharacterSummary.Decode.
            var recoverableCount = reader.ReadUInt16("Recoverable.count");
            if (recoverableCount > 12)
            {
                throw new WireProtocolException("Recoverable exceeds character_list_entries bound.");
            }

            var recoverable = new CharacterRecoverySummary[recoverableCount];
            for (var index = 0; index < recoverableCount; index++)
            {
                recoverable[index] = CharacterRecoverySummary.Decode(ref reader);
            }

            return new CharacterListResult(slotsTotal, slotsUsed, characters, recoverable);
        }
    }

    /// <summary>
    /// Session and operation Guids then a 64-bit character id; CharacterRestoreRequest has the same
    /// layout.
    /// </summary>
    public sealed class CharacterDeleteRequest
    {
        public Guid ZoneSessionId { get; }
        public Guid OperationId { get; }
        public ulong CharacterId { get; }

        public CharacterDeleteRequest(Guid zoneSessionId, Guid operationId, ulong characterId)
        {
            ZoneSessionId = zoneSessionId;
            OperationId = operationId;
            CharacterId = characterId;
        }

        /// <summary>
        /// Guids in the order session then operation; both are the same type, so swapping them
        /// would compile but misassign them on decode.
        /// </summary>
        internal void Encode(ref WireWriter writer)
        {
            writer.WriteGuid(ZoneSessionId);
            writer.WriteGuid(OperationId);
            writer.WriteUInt64(CharacterId);
        }

        internal static CharacterDeleteRequest Decode(ref WireReader reader)
        {
            var zoneSessionId = reader.ReadGuid("ZoneSessionId");
            var operationId = reader.ReadGuid("OperationId");
            var characterId = reader.ReadUInt64("CharacterId");
            return new CharacterDeleteRequest(zoneSessionId, operationId, characterId);
        }
    }

    /// <summary>
    /// Character id followed by a 64-bit unsigned RecoverUntilUnix.
    /// </summary>
    public sealed class CharacterDeleted
    {
        public ulong CharacterId { get; }
        public ulong RecoverUntilUnix { get; }

        public CharacterDeleted(ulong characterId, ulong recoverUntilUnix)
        {
            CharacterId = characterId;
            RecoverUntilUnix = recoverUntilUnix;
        }

        internal void Encode(ref WireWriter writer)
        {
            writer.WriteUInt64(CharacterId);
            writer.WriteUInt64(RecoverUntilUnix);
        }

        internal static CharacterDeleted Decode(ref WireReader reader)
        {
            var characterId = reader.ReadUInt64("CharacterId");
            var recoverUntilUnix = reader.ReadUInt64("RecoverUntilUnix");
            return new CharacterDeleted(characterId, recoverUntilUnix);
        }
    }

    /// <summary>
    /// Same field types and order as CharacterDeleteRequest, so its bytes alone do not say which
    /// request it is.
    /// </summary>
    public sealed class CharacterRestoreRequest
    {
        public Guid ZoneSessionId { get; }
        public Guid OperationId { get; }
        public ulong CharacterId { get; }

        public CharacterRestoreRequest(Guid zoneSessionId, Guid operationId, ulong characterId)
        {
            ZoneSessionId = zoneSessionId;
            OperationId = operationId;
            CharacterId = characterId;
        }

        internal void Encode(ref WireWriter writer)
        {
            writer.WriteGuid(ZoneSessionId);
            writer.WriteGuid(OperationId);
            writer.WriteUInt64(CharacterId);
        }

        internal static CharacterRestoreRequest Decode(ref WireReader reader)
        {
            var zoneSessionId = reader.ReadGuid("ZoneSessionId");
            var operationId = reader.ReadGuid("OperationId");
            var characterId = reader.ReadUInt64("CharacterId");
            return new CharacterRestoreRequest(zoneSessionId, operationId, characterId);
        }
    }

    /// <summary>
    /// Same layout as CharacterCreated: an inline CharacterSummary followed by two 16-bit slot
    /// counts.
    /// </summary>
    public sealed class CharacterRestored
    {
        public CharacterSummary Character { get; }
        public ushort SlotsTotal { get; }
        public ushort SlotsUsed { get; }

        public CharacterRestored(CharacterSummary character, ushort slotsTotal, ushort slotsUsed)
        {
            Character = character;
            SlotsTotal = slotsTotal;
            SlotsUsed = slotsUsed;
        }

        /// <summary>
        /// Summary first through its own Encode, then the slot counts, matching the order Decode
        /// reads.
        /// </summary>
        internal void Encode(ref WireWriter writer)
        {
            Character.Encode(ref writer);
            writer.WriteUInt16(SlotsTotal);
            writer.WriteUInt16(SlotsUsed);
        }

        internal static CharacterRestored Decode(ref WireReader reader)
        {
            var character = CharacterSummary.Decode(ref reader);
            var slotsTotal = reader.ReadUInt16("SlotsTotal");
            var slotsUsed = reader.ReadUInt16("SlotsUsed");
            return new CharacterRestored(character, slotsTotal, slotsUsed);
        }
    }

    /// <summary>
    /// Session and operation Guids, a 64-bit character id, then a new name string bounded at 48,
    /// the same bound used for Name in CharacterCreateRequest.
    /// </summary>
    public sealed class CharacterRenameRequest
    {
        public Guid ZoneSessionId { get; }
        public Guid OperationId { get; }
        public ulong CharacterId { get; }
        public string NewName { get; }

        public CharacterRenameRequest(Guid zoneSessionId, Guid operationId, ulong characterId, string newName)
        {
            ZoneSessionId = zoneSessionId;
            OperationId = operationId;
            CharacterId = characterId;
            NewName = newName;
        }

        /// <summary>
        /// The name is the last field, after the fixed-width values, and is written with bound 48
        /// that Decode must repeat.
        /// </summary>
        internal void Encode(ref WireWriter writer)
        {
            writer.WriteGuid(ZoneSessionId);
            writer.WriteGuid(OperationId);
            writer.WriteUInt64(CharacterId);
            writer.WriteString(NewName, 48, "NewName");
        }

        /// <summary>
        /// Reads the Guids, character id and then the name with bound 48, mirroring Encode.
        /// </summary>
        internal static CharacterRenameRequest Decode(ref WireReader reader)
        {
            var zoneSessionId = reader.ReadGuid("ZoneSessionId");
            var operationId = reader.ReadGuid("OperationId");
            var characterId = reader.ReadUInt64("CharacterId");
            var newName = reader.ReadString(48, "NewName");
            return new CharacterRenameRequest(zoneSessionId, operationId, characterId, newName);
        }
    }
}
