using System.Net.Sockets;

namespace RENSAREN.Net.BIDHASP.Core
{
    /// <summary>
    /// Process-wide settings for the parameterless HubManager and SpokeManager constructors, and the
    /// one place a connected socket is turned into a running communications channel.
    /// </summary>
    public static class APIConfigurationManager
    {
        /// <summary>
        /// Host name or address a SpokeManager connects to when none is given.
        /// </summary>
        public static string HubHost { get; set; } = "localhost";

        /// <summary>
        /// Port a HubManager listens on, and a SpokeManager connects to, when none is given.
        /// </summary>
        public static int Port { get; set; } = 11000;

        /// <summary>
        /// Wraps the connected socket in a pipe and starts the unit's receive loop on it; a failure
        /// to establish is reported through the owner.
        /// </summary>
        public static void EstablishCommunicationsChannelFromSocket(ICanPostMessages owner, Socket socket, BIDCommunicationsUnitBase bidCommunicationUnit)
        {
            BidiDataPipe dataPipe = BidiDataPipeFactory<Socket>.Create(socket);

            if (!bidCommunicationUnit.Establish(dataPipe))
            {
                owner.PostMessage($"Could not establish the communications channel for unit '{bidCommunicationUnit.Name}': the socket is not connected.", BIDHASPMessageLevel.Error);
            }
        }
    }
}
