/*
 * Checks the wire frame and typed decoding. One test round-trips a TransactedData through
 * ToByteArray and FromByteArray and pins the exact header bytes. The other checks that
 * DataReceiver accepts only a payload whose detailed type and length fit its type parameter.
 */
using RENSAREN.Net.BIDHASP.Core;
using Xunit;

namespace RENSAREN.Net.BIDHASP.Tests;

public class FrameTests
{
    [Fact]
    public void FrameRoundTripsThroughItsTwelveByteHeader()
    {
        TransactedData sent = new()
        {
            Id = -2,
            MessageType = 0x1234,
            BasicDataType = BasicDataType.Binary,
            DetailedDataType = DetailedDataType.AssignId,
            PacketSize = 3,
            Data = [7, 8, 9]
        };

        byte[] frame = sent.ToByteArray();
        TransactedData received = TransactedData.FromByteArray(frame);

        // A 12-byte header plus the 3-byte payload.
        Assert.Equal(15, frame.Length);
        // Little-endian throughout: Id -2 is FE FF FF FF, and 0x1234 is 34 12. Then come the two
        // enum bytes, and 3 0 0 0 is the payload size.
        Assert.Equal(new byte[] { 0xFE, 0xFF, 0xFF, 0xFF, 0x34, 0x12, 2, 2, 3, 0, 0, 0 }, frame[..12]);
        // Only the header is passed, so the size is read from offset 8 without the payload.
        Assert.Equal(3u, TransactedData.GetHeaderPayloadSize(frame[..12]));
        Assert.Equal((sent.Id, sent.MessageType, sent.BasicDataType, sent.DetailedDataType, sent.PacketSize),
                     (received.Id, received.MessageType, received.BasicDataType, received.DetailedDataType, received.PacketSize));
        Assert.Equal(sent.Data, received.Data);
    }

    [Fact]
    public void ReceiverRefusesAWrongTypeOrLength()
    {
        ReceiveBinaryEventArgs int32 = new(1, 7, DetailedDataType.Int32, BitConverter.GetBytes(5));

        Assert.Equal(5, new DataReceiver<int>(int32).Data);
        // The same Int32 frame read as long is refused.
        Assert.Throws<InvalidOperationException>(() => new DataReceiver<long>(int32));
        // The detailed type says Int32, but two bytes are too short for it.
        Assert.Throws<InvalidOperationException>(() => new DataReceiver<int>(new ReceiveBinaryEventArgs(1, 7, DetailedDataType.Int32, new byte[2])));
    }
}
