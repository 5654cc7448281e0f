/*
 * Frames and parses the fixed 50-byte big-endian datagram header, and supplies the cursor-style
 * writer and reader that message classes use for their payload bodies.
 * DatagramCodec.EncodeWithTransport lays out magic, versions, transport metadata, request id and
 * payload length, and DecodeHeader checks that same layout, cheapest structural checks first,
 * before slicing out the payload. Message Encode methods append fields to a WireWriter in a fixed
 * order, and their Decode counterparts consume a WireReader in that same order. ProtocolValidation
 * guards enum bytes during decoding, and every failure is reported as WireProtocolException.
 */
using System.Buffers.Binary;

namespace Alteren.Protocol;

/// <summary>
/// Single exception type for every framing, bounds and enum failure raised by the codec, writer,
/// reader and validators, so callers can catch protocol errors apart from other failures.
/// </summary>
public sealed class WireProtocolException : Exception
{
    public WireProtocolException(string message) : base(message)
    {
    }
}

/// <summary>
/// Immutable bundle of the per-datagram transport fields stored at byte 7 and bytes 10 through 39
/// of the header; DecodeHeader rebuilds it field by field and EncodeWithTransport writes each
/// property back at its fixed offset.
/// </summary>
public readonly struct TransportMeta
{
    public byte Flags { get; }
    public DeliveryClass DeliveryClass { get; }
    public TransportChannel Channel { get; }
    public ulong SessionEpoch { get; }
    public uint PacketSeq { get; }
    public uint ChannelSeq { get; }
    public uint AckSeq { get; }
    public ulong AckBits { get; }

    public TransportMeta(
        byte flags,
        DeliveryClass deliveryClass,
        TransportChannel channel,
        ulong sessionEpoch,
        uint packetSeq,
        uint channelSeq,
        uint ackSeq,
        ulong ackBits)
    {
        Flags = flags;
        DeliveryClass = deliveryClass;
        Channel = channel;
        SessionEpoch = sessionEpoch;
        PacketSeq = packetSeq;
        ChannelSeq = channelSeq;
        AckSeq = ackSeq;
        AckBits = ackBits;
    }

    /// <summary>
    /// Flags, epoch, sequence and ack values are all zero, with the Unreliable class on the
    /// TransportControl channel; Encode uses it for messages sent without transport state. A new
    /// instance is built on each access.
    /// </summary>
    public static TransportMeta Bootstrap => new TransportMeta(
        0,
        DeliveryClass.Unreliable,
        TransportChannel.TransportControl,
        0,
        0,
        0,
        0,
        0);
}

/// <summary>
/// Decoded header as returned by DecodeHeader; PayloadLength there always equals the length of the
/// payload span handed back with it.
/// </summary>
public readonly struct DatagramHeader
{
    public MessageKind Kind { get; }
    public TransportMeta Transport { get; }
    public ulong RequestId { get; }
    public ushort PayloadLength { get; }

    public DatagramHeader(
        MessageKind kind,
        TransportMeta transport,
        ulong requestId,
        ushort payloadLength)
    {
        Kind = kind;
        Transport = transport;
        RequestId = requestId;
        PayloadLength = payloadLength;
    }
}

public static class DatagramCodec
{
    /// <summary>
    /// Frames a payload with TransportMeta.Bootstrap, so on the wire every transport field is zero
    /// except the delivery class and channel bytes.
    /// </summary>
    public static byte[] Encode(MessageKind kind, ulong requestId, ReadOnlySpan<byte> payload)
    {
        return EncodeWithTransport(kind, TransportMeta.Bootstrap, requestId, payload);
    }

    public static byte[] EncodeWithTransport(
        MessageKind kind,
        TransportMeta transport,
        ulong requestId,
        ReadOnlySpan<byte> payload)
    {
        // The header is 50 bytes, so the 1200-byte budget leaves at most 1150 payload bytes: a
        // 1150-byte payload gives a total of 1200 and passes, while 1151 gives 1201 and throws
        // before any allocation.
        var total = 50 + payload.Length;
        if (total > 1200 ||
            payload.Length > ushort.MaxValue)
        {
            throw new WireProtocolException("Datagram exceeds protocol budget.");
        }

        var datagram = new byte[total];
        // Four fixed magic bytes; DecodeHeader compares against exactly these values, so the two
        // places must change together.
        datagram[0] = 76;
        datagram[1] = 73;
        datagram[2] = 79;
        datagram[3] = 82;
        // Protocol version 19 goes in bytes 4-5 and transport version 1 in byte 6; DecodeHeader
        // rejects any other value, so changing either here requires the same change there.
        BinaryPrimitives.WriteUInt16BigEndian(
            datagram.AsSpan(4, 2),
            19);
        datagram[6] = 1;
        // Flags are copied through as they are; neither encode nor decode interprets them.
        datagram[7] = transport.Flags;
        // Enum values are cut to their wire width: the kind to 16 bits, and the delivery class and
        // channel to one byte each.
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(8, 2), (ushort)kind);
        datagram[10] = (byte)transport.DeliveryClass;
        datagram[11] = (byte)transport.Channel;
        BinaryPrimitives.WriteUInt64BigEndian(datagram.AsSpan(12, 8), transport.SessionEpoch);
        BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(20, 4), transport.PacketSeq);
        BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(24, 4), transport.ChannelSeq);
        BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(28, 4), transport.AckSeq);
        BinaryPrimitives.WriteUInt64BigEndian(datagram.AsSpan(32, 8), transport.AckBits);
        // Request id at 40-47 and payload length at 48-49 close the header; the length cast loses
        // nothing because the budget check already capped the payload at 1150 bytes.
        BinaryPrimitives.WriteUInt64BigEndian(
            datagram.AsSpan(40, 8),
            requestId);
        BinaryPrimitives.WriteUInt16BigEndian(
            datagram.AsSpan(48, 2),
            (ushort)payload.Length);
        // The payload starts at offset 50 and fills the rest of the array, which is why
        // DecodeHeader can treat everything after the header as the payload.
        payload.CopyTo(datagram.AsSpan(50));
        return datagram;
    }

    /// <summary>
    /// Validates a received datagram and returns its header, with payload set to a slice of the
    /// input span rather than a copy, so the payload is usable only while the caller's buffer is.
    /// The first failed check throws.
    /// </summary>
    public static DatagramHeader DecodeHeader(
        ReadOnlySpan<byte> datagram,
        out ReadOnlySpan<byte> payload)
    {
        // The minimum length is checked before any indexing, so none of the fixed-offset reads
        // below can run past the span.
        if (datagram.Length < 50)
        {
            throw new WireProtocolException("Datagram is shorter than LIOR header.");
        }

        if (datagram.Length > 1200)
        {
            throw new WireProtocolException("Datagram exceeds protocol budget.");
        }

        // Magic, protocol version and transport version must match exactly what
        // EncodeWithTransport writes; no range of versions is accepted.
        if (datagram[0] != 76 ||
            datagram[1] != 73 ||
            datagram[2] != 79 ||
            datagram[3] != 82)
        {
            throw new WireProtocolException("Invalid LIOR magic.");
        }

        var protocolVersion = BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(4, 2));
        if (protocolVersion != 19)
        {
            throw new WireProtocolException(
                $"Unsupported protocol version {protocolVersion}.");
        }

        if (datagram[6] != 1)
        {
            throw new WireProtocolException(
                $"Unsupported transport version {datagram[6]}.");
        }

        var kind = BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(8, 2));
        // Enum.IsDefined rejects numbers that have no named member, because casting an
        // out-of-range number to an enum would otherwise succeed silently.
        if (!Enum.IsDefined(typeof(MessageKind), kind))
        {
            throw new WireProtocolException($"Unknown message kind {kind}.");
        }

        var deliveryClass = datagram[10];
        if (!Enum.IsDefined(typeof(DeliveryClass), deliveryClass))
        {
            throw new WireProtocolException($"Unknown delivery class {deliveryClass}.");
        }

        var channel = datagram[11];
        if (!Enum.IsDefined(typeof(TransportChannel), channel))
        {
            throw new WireProtocolException($"Unknown transport channel {channel}.");
        }

        // Byte 7 becomes Flags without validation; the enum bytes are cast only after the
        // IsDefined checks above.
        var transport = new TransportMeta(
            datagram[7],
            (DeliveryClass)deliveryClass,
            (TransportChannel)channel,
            BinaryPrimitives.ReadUInt64BigEndian(datagram.Slice(12, 8)),
            BinaryPrimitives.ReadUInt32BigEndian(datagram.Slice(20, 4)),
            BinaryPrimitives.ReadUInt32BigEndian(datagram.Slice(24, 4)),
            BinaryPrimitives.ReadUInt32BigEndian(datagram.Slice(28, 4)),
            BinaryPrimitives.ReadUInt64BigEndian(datagram.Slice(32, 8)));
        var requestId = BinaryPrimitives.ReadUInt64BigEndian(datagram.Slice(40, 8));
        var payloadLength = BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(48, 2));
        // Everything after byte 50 is the payload, and the declared length must match it exactly:
        // a 60-byte datagram yields a 10-byte slice, so a header that claims 9 or 11 is rejected.
        payload = datagram.Slice(50);
        if (payload.Length != payloadLength)
        {
            throw new WireProtocolException(
                "Payload length does not match LIOR header.");
        }

        return new DatagramHeader(
            (MessageKind)kind,
            transport,
            requestId,
            payloadLength);
    }
}

/// <summary>
/// Growable big-endian byte builder for message bodies. Only the capacity constructor creates the
/// list, and a default-initialized instance leaves _bytes null. Message Encode methods receive it
/// by ref.
/// </summary>
internal struct WireWriter
{
    private List<byte> _bytes;

    public WireWriter(int capacity)
    {
        _bytes = new List<byte>(capacity);
    }

    /// <summary>
    /// Returns a copy of the bytes appended so far; the writer can keep appending afterwards.
    /// </summary>
    public byte[] ToArray() => _bytes.ToArray();

    public void WriteByte(byte value) => _bytes.Add(value);

    /// <summary>
    /// Signed values are reinterpreted bit for bit: -1 becomes 0xFF, and ReadSByte's unchecked cast
    /// turns it back into -1.
    /// </summary>
    public void WriteSByte(sbyte value) => _bytes.Add(unchecked((byte)value));

    /// <summary>
    /// True is always written as 1 and false as 0, the only two values ReadBool accepts.
    /// </summary>
    public void WriteBool(bool value) => _bytes.Add((byte)(value ? 1 : 0));

    /// <summary>
    /// Most significant byte first, so 0x1234 is appended as 0x12 then 0x34, the order
    /// BinaryPrimitives.ReadUInt16BigEndian expects in WireReader.
    /// </summary>
    public void WriteUInt16(ushort value)
    {
        _bytes.Add((byte)(value >> 8));
        _bytes.Add((byte)value);
    }

    /// <summary>
    /// Two's-complement bits are kept: -2 is written as 0xFF, 0xFE.
    /// </summary>
    public void WriteInt16(short value) => WriteUInt16(unchecked((ushort)value));

    public void WriteUInt32(uint value)
    {
        _bytes.Add((byte)(value >> 24));
        _bytes.Add((byte)(value >> 16));
        _bytes.Add((byte)(value >> 8));
        _bytes.Add((byte)value);
    }

    public void WriteInt32(int value) => WriteUInt32(unchecked((uint)value));

    public void WriteUInt64(ulong value)
    {
        // Shifts of 56, 48 and so on down to 0 give eight bytes, most significant first.
        for (var shift = 56; shift >= 0; shift -= 8)
        {
            _bytes.Add((byte)(value >> shift));
        }
    }

    /// <summary>
    /// Guid.ToByteArray stores the first three groups little-endian. Reversing bytes 0-3, 4-5 and
    /// 6-7 puts the 16 wire bytes in the same order as the Guid's text form, and ReadGuid applies
    /// the mirror swap.
    /// </summary>
    public void WriteGuid(Guid value)
    {
        var guidBytes = value.ToByteArray();
        _bytes.Add(guidBytes[3]);
        _bytes.Add(guidBytes[2]);
        _bytes.Add(guidBytes[1]);
        _bytes.Add(guidBytes[0]);
        _bytes.Add(guidBytes[5]);
        _bytes.Add(guidBytes[4]);
        _bytes.Add(guidBytes[7]);
        _bytes.Add(guidBytes[6]);

        for (var i = 8; i < 16; i++)
        {
            _bytes.Add(guidBytes[i]);
        }
    }

    /// <summary>
    /// Writes a 16-bit byte count followed by the UTF-8 bytes. maxBytes limits encoded bytes, not
    /// characters: 300 two-byte characters encode to 600 bytes and fail a limit of 512. Null and
    /// oversized values throw before anything is appended.
    /// </summary>
    public void WriteString(string value, int maxBytes, string field)
    {
        if (value is null)
        {
            throw new WireProtocolException($"{field} is null.");
        }

        var encoded = System.Text.Encoding.UTF8.GetBytes(value);
        if (encoded.Length > maxBytes || encoded.Length > ushort.MaxValue)
        {
            throw new WireProtocolException($"{field} exceeds protocol bound.");
        }

        WriteUInt16((ushort)encoded.Length);
        _bytes.AddRange(encoded);
    }
}

/// <summary>
/// Forward-only cursor over a payload span. Because it is a ref struct it cannot outlive the span
/// it reads, and Decode methods take it by ref so every read advances the caller's single offset.
/// </summary>
internal ref struct WireReader
{
    private ReadOnlySpan<byte> _bytes;
    private int _offset;

    public WireReader(ReadOnlySpan<byte> bytes)
    {
        _bytes = bytes;
        _offset = 0;
    }

    /// <summary>
    /// Bytes not yet consumed; zero once a body has been read completely.
    /// </summary>
    public int Remaining => _bytes.Length - _offset;

    /// <summary>
    /// Returns the next n bytes and advances the offset. The test is written as _offset &gt; Length
    /// - n rather than _offset + n &gt; Length so that it cannot overflow. With 10 bytes, offset 8
    /// and n 4, 8 &gt; 6 throws, and the offset stays unchanged.
    /// </summary>
    private ReadOnlySpan<byte> Take(int n, string field)
    {
        if (n < 0 || _offset > _bytes.Length - n)
        {
            throw new WireProtocolException($"Payload ended while decoding {field}.");
        }

        var span = _bytes.Slice(_offset, n);
        _offset += n;
        return span;
    }

    /// <summary>
    /// Each fixed-width read consumes exactly its width in big-endian order, matching the
    /// WireWriter method for the same type; the string names the field in the error if bytes run
    /// out.
    /// </summary>
    public byte ReadByte(string f) => Take(1, f)[0];
    public sbyte ReadSByte(string f) => unchecked((sbyte)ReadByte(f));
    public ushort ReadUInt16(string f) => BinaryPrimitives.ReadUInt16BigEndian(Take(2, f));
    public short ReadInt16(string f) => BinaryPrimitives.ReadInt16BigEndian(Take(2, f));
    public uint ReadUInt32(string f) => BinaryPrimitives.ReadUInt32BigEndian(Take(4, f));
    public int ReadInt32(string f) => BinaryPrimitives.ReadInt32BigEndian(Take(4, f));
    public ulong ReadUInt64(string f) => BinaryPrimitives.ReadUInt64BigEndian(Take(8, f));

    /// <summary>
    /// Only 0 and 1 are accepted, so a body cannot carry a boolean byte such as 2.
    /// </summary>
    public bool ReadBool(string f)
    {
        var b = ReadByte(f);
        if (b > 1)
        {
            throw new WireProtocolException($"Invalid boolean {b} for {f}.");
        }

        return b == 1;
    }

    /// <summary>
    /// Undoes WriteGuid's swaps, turning wire order back into Guid's byte-array layout before
    /// constructing the value.
    /// </summary>
    public Guid ReadGuid(string f)
    {
        var source = Take(16, f);
        var bytes = new byte[16];
        bytes[0] = source[3];
        bytes[1] = source[2];
        bytes[2] = source[1];
        bytes[3] = source[0];
        bytes[4] = source[5];
        bytes[5] = source[4];
        bytes[6] = source[7];
        bytes[7] = source[6];

        for (var i = 8; i < 16; i++)
        {
            bytes[i] = source[i];
        }

        return new Guid(bytes);
    }

    /// <summary>
    /// The length prefix is checked against maxBytes before any bytes are taken, so a declared
    /// length that is too large fails at once. A prefix that passes the check but exceeds the
    /// remaining bytes fails in Take.
    /// </summary>
    public string ReadString(int maxBytes, string f)
    {
        var length = ReadUInt16(f);
        if (length > maxBytes)
        {
            throw new WireProtocolException($"{f} exceeds protocol bound.");
        }

        return System.Text.Encoding.UTF8.GetString(Take(length, f));
    }

    /// <summary>
    /// The message Decode methods here stop after their last field, so the caller must call this
    /// after the top-level Decode to reject bodies that have extra bytes at the end.
    /// </summary>
    public void Finish()
    {
        if (_offset != _bytes.Length)
        {
            throw new WireProtocolException("Payload contains trailing bytes.");
        }
    }
}

/// <summary>
/// Each method reads one byte and accepts only an explicit list of values before casting, because a
/// C# cast from byte to enum succeeds for any value. The accepted sets are hard-coded, so adding an
/// enum member also requires adding its number here.
/// </summary>
internal static class ProtocolValidation
{
    public static MovementModeRequest ReadMovementModeRequest(ref WireReader reader, string field)
    {
        var value = reader.ReadByte(field);
        if (value != 0 && value != 1 && value != 2)
        {
            throw new WireProtocolException($"Invalid MovementModeRequest {value}.");
        }

        return (MovementModeRequest)value;
    }

    public static AuthoritativeMovementMode ReadAuthoritativeMovementMode(ref WireReader reader, string field)
    {
        var value = reader.ReadByte(field);
        if (value != 0 && value != 1 && value != 2 && value != 3)
        {
            throw new WireProtocolException($"Invalid AuthoritativeMovementMode {value}.");
        }

        return (AuthoritativeMovementMode)value;
    }

    public static VendorTransactionSide ReadVendorTransactionSide(ref WireReader reader, string field)
    {
        var value = reader.ReadByte(field);
        if (value != 0 && value != 1)
        {
            throw new WireProtocolException($"Invalid VendorTransactionSide {value}.");
        }

        return (VendorTransactionSide)value;
    }

    /// <summary>
    /// Accepted codes are 1 through 32; 0 and anything above 32 throw.
    /// </summary>
    public static RejectCode ReadRejectCode(ref WireReader reader, string field)
    {
        var value = reader.ReadByte(field);
        if (value != 1 && value != 2 && value != 3 && value != 4 && value != 5 &&
            value != 6 && value != 7 && value != 8 && value != 9 && value != 10 &&
            value != 11 && value != 12 && value != 13 &&
            value != 14 && value != 15 && value != 16 && value != 17 &&
            value != 18 && value != 19 && value != 20 && value != 21 &&
            value != 22 && value != 23 && value != 24 && value != 25 &&
            value != 26 && value != 27 && value != 28 && value != 29 &&
            value != 30 && value != 31 && value != 32)
        {
            throw new WireProtocolException($"Invalid RejectCode {value}.");
        }

        return (RejectCode)value;
    }

    public static ReplicationResyncReason ReadReplicationResyncReason(
        ref WireReader reader,
        string field)
    {
        var value = reader.ReadByte(field);
        if (value != 0 && value != 1 && value != 2 && value != 3)
        {
            throw new WireProtocolException($"Invalid ReplicationResyncReason {value}.");
        }

        return (ReplicationResyncReason)value;
    }

    public static MovementDiscontinuityReason ReadMovementDiscontinuityReason(
        ref WireReader reader,
        string field)
    {
        var value = reader.ReadByte(field);
        if (value != 0 && value != 1 && value != 2 && value != 3 &&
            value != 4 && value != 5)
        {
            throw new WireProtocolException($"Invalid MovementDiscontinuityReason {value}.");
        }

        return (MovementDiscontinuityReason)value;
    }

    public static InventoryMoveMode ReadInventoryMoveMode(ref WireReader reader, string field)
    {
        var value = reader.ReadByte(field);
        if (value != 0 && value != 1 && value != 2)
        {
            throw new WireProtocolException($"Invalid InventoryMoveMode {value}.");
        }

        return (InventoryMoveMode)value;
    }

    public static InventoryBinding ReadInventoryBinding(ref WireReader reader, string field)
    {
        var value = reader.ReadByte(field);
        if (value != 0 && value != 1)
        {
            throw new WireProtocolException($"Invalid InventoryBinding {value}.");
        }

        return (InventoryBinding)value;
    }

    public static InventoryItemKind ReadInventoryItemKind(ref WireReader reader, string field)
    {
        var value = reader.ReadByte(field);
        if (value != 0 && value != 1 && value != 2 && value != 3 &&
            value != 4 && value != 5 && value != 6)
        {
            throw new WireProtocolException($"Invalid InventoryItemKind {value}.");
        }

        return (InventoryItemKind)value;
    }
}
