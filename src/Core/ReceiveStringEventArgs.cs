/*
 * Holds one received string frame: the sender Id, the MessageType, the DetailedDataType and the
 * decoded text, all fixed at construction.
 */
namespace RENSAREN.Net.BIDHASP.Core;

public class ReceiveStringEventArgs : EventArgs
{
    public int Id { get; }
    public ushort MessageType { get; }
    public DetailedDataType DetailedDataType { get; }
    public string Data { get; } = string.Empty;

    public ReceiveStringEventArgs(int id, ushort messageType, DetailedDataType detailedDataType, string data)
    {
        Id = id;
        MessageType = messageType;
        DetailedDataType = detailedDataType;
        Data = data;
    }

    public override string ToString()
    {
        // Unlike the binary version, this prints the whole Data text, however long it is.
        return $"ReceiveStringEventArgs: Id={Id}, MessageType={MessageType}, DetailedDataType={DetailedDataType}, Data={Data}";
    }
}
