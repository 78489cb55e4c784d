/*
 * Declares callback signatures for received string data and for received binary data.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace RENSAREN.Net.BIDHASP.Core
{
    public delegate void ReceiveStringDataHandler(object sender, ReceiveStringEventArgs e);
    public delegate void ReceiveBinaryDataHandler(object sender, ReceiveBinaryEventArgs e);
}
