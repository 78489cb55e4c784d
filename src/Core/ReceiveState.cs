/*
 * Holds one receive in progress: the buffer, the count of bytes filled, and the header.
 */
namespace RENSAREN.Net.BIDHASP.Core;

public sealed class ReceiveState
{
    public byte[]? Buffer { get; set; }
    public int BytesReceived { get; set; }
    public byte[]? HeaderBytes { get; set; }
}
