/*
 * Holds one received binary frame: the sender Id, the MessageType, the DetailedDataType and the
 * raw payload bytes, all fixed at construction.
 */
namespace RENSAREN.Net.BIDHASP.Core;

public class ReceiveBinaryEventArgs : EventArgs
{
    public int Id { get; }
    public ushort MessageType { get; }
    public DetailedDataType DetailedDataType { get; }
    public byte[] Data { get; } = new byte[0];

    public ReceiveBinaryEventArgs(int id, ushort messageType, DetailedDataType detailedDataType, byte[] data)
    {
        Id = id;
        MessageType = messageType;
        DetailedDataType = detailedDataType;
        Data = data;
    }

    public override string ToString()
    {
        // Shows the payload length rather than its bytes, and a null Data prints as 0.
        return $"ReceiveBinaryEventArgs: Id={Id}, MessageType={MessageType}, DetailedDataType={DetailedDataType}, DataLength={Data?.Length ?? 0}";
    }
}
