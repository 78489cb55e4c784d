/*
 * Declares the callback signature that receives BIDHASPMessageEventArgs from a sender.
 */
namespace RENSAREN.Net.BIDHASP.Core
{
    public delegate void BIDHASPMessageHandler(object sender, BIDHASPMessageEventArgs e);
}
