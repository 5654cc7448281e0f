/*
 * Checks that the wire codecs throw WireProtocolException instead of returning a value when
 * payloads or datagram headers are malformed or oversized. Payload cases are lambdas passed as
 * theory data, so each decode call runs only inside Assert.Throws. Header cases start from one
 * valid encoded Ping datagram and change a single byte.
 */
using Alteren.Protocol;

namespace Garrovan.Tests.Protocol;

public class PayloadCodecTests
{
    private static byte[] Bytes(params byte[] values) => values;

    /// <summary>
    /// The string in each case only labels it in the test output. The two Ping cases bracket a
    /// well-formed payload: one has a single byte too many, the other one too few.
    /// </summary>
    public static TheoryData<string, Action> MalformedPayloads => new()
    {
        { "trailing byte", () => PayloadCodec.DecodePing(Bytes(0, 0, 0, 0, 0, 0, 0, 7, 0)) },
        { "truncated", () => PayloadCodec.DecodePing(Bytes(0, 0, 0, 0, 0, 0, 7)) },
        { "string over its bound", () => PayloadCodec.DecodeAuthRegisterRequest(new byte[] { 0, 129 }.Concat(new byte[129 + 2]).ToArray()) },
        { "list over its bound", () => PayloadCodec.DecodeCharacterListResult(Bytes(0, 12, 0, 12, 0, 13)) },
        { "reject code 0", () => PayloadCodec.DecodeRejected(Bytes(0)) },
    };

    [Theory]
    [MemberData(nameof(MalformedPayloads))]
    public void Decode_refuses_malformed_payload(string _, Action decode)
    {
        Assert.Throws<WireProtocolException>(decode);
    }

    public static TheoryData<string, int, byte> MalformedHeaders => new()
    {
        { "unknown kind", 9, 0 },
        { "unknown delivery class", 10, 4 },
        { "unknown channel", 11, 4 },
        { "payload length above the bytes present", 49, 9 },
    };

    [Theory]
    [MemberData(nameof(MalformedHeaders))]
    public void Header_refuses_malformed_datagram(string _, int offset, byte value)
    {
        // Each case starts from this valid datagram, so the one byte written below is the only
        // thing wrong with it.
        byte[] datagram = DatagramCodec.Encode(MessageKind.Ping, 1, PayloadCodec.Encode(new Ping(1)));
        datagram[offset] = value;

        Assert.Throws<WireProtocolException>(() => DatagramCodec.DecodeHeader(datagram, out var payload));
    }

    [Fact]
    public void Encode_refuses_payload_past_the_datagram_budget()
    {
        // A 1150-byte payload must encode without throwing, and one byte more must throw, which
        // pins the limit exactly.
        DatagramCodec.Encode(MessageKind.Ping, 1, new byte[1150]);

        Assert.Throws<WireProtocolException>(() => DatagramCodec.Encode(MessageKind.Ping, 1, new byte[1151]));
    }
}
