using System.Net;
using System.Net.Sockets;
using RENSAREN.Net.BIDHASP.Core;

namespace RENSAREN.Net.BIDHASP.Spoke
{
    /// <summary>
    /// Class Hub
    /// </summary>
    /// <seealso cref="RENSAREN.Net.BIDHASP.Core.BIDCommunicationsUnitBase" />

    public class Hub : BIDCommunicationsUnitBase
    {
        private const string HUBNAME = "#HUB#";

        /// <summary>
        /// Initializes a new instance of the <see cref="Hub"/> class.
        /// </summary>
        ///
        /// <param name="manager">The manager.</param>
        /// <exception cref="System.ArgumentNullException">manager</exception>
        internal Hub(SpokeManager manager) : base(HUBNAME)
        {
            // This unit is the client side of a connection even though its name is the hub's
            // reserved name.
            UnitType = CommunicationUnitType.SpokeClient;

            Manager = manager ?? throw new ArgumentNullException(nameof(manager), "SpokeManager cannot be null when initializing Hub.");
            // HubHostname and Port are copied once here, so later changes on the manager never
            // reach an already built Hub.
            HubHostname = manager.HubHostname;
            Port = manager.Port;
        }

        /// <summary>
        /// Gets the manager.
        /// </summary>
        /// <value>The manager.</value>
        public SpokeManager Manager { get; }

        /// <summary>
        /// Happens when [assigned identifier received].
        /// </summary>
        public event AssignedIdHandler? AssignedIdReceived;

        /// <summary>
        /// Gets the name of the hub hostname where hub is located on the network
        /// for establishing connection.
        /// </summary>
        /// <value>The name of the hub hostname:port.</value>
        public string? HubHostname { get; private set; }
        /// <summary>
        /// Gets the port for the hub to listen on or communicate via network channel.
        /// </summary>
        /// <value>The port.</value>
        public int Port { get; private set; }

        /// <summary>
        /// Connects to the hub specified by HubHostname and Port.
        /// </summary>
        public virtual void Connect()
        {
            // The local machine name becomes the name this client requests from the hub.
            string myHostName = Dns.GetHostName();
            Socket clientSocket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                // Only an IPv4 address is used, matching the InterNetwork socket; a host with only
                // IPv6 addresses throws here before any connection is tried.
                EndPoint remoteEP = new IPEndPoint(
                    Dns.GetHostAddresses(HubHostname)
                       .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                       ?? throw new InvalidOperationException($"Could not resolve an IPv4 address for host '{HubHostname}'."),
                    Port);

                clientSocket.Connect(remoteEP);

                // The channel must exist before RequestName, which sends over it.
                APIConfigurationManager.EstablishCommunicationsChannelFromSocket(this, clientSocket, this);
            }
            catch
            {
                // A failed connect closes the socket instead of leaving it to the finalizer.
                clientSocket.Close();
                throw;
            }

            // NOTE: The Hub establishes the actual hub-assigned ID for spokes (clients).
            // There is not an established ID for this spoke (client), yet.
            // declare this, so that the established id method will have something to work with.
            Id = CONTROL_MSG_ID;

            // Haven't yet asserted a name, so do that now.
            // but to do so we need an ID
            // send the client's name of this hub transmission.
            // NOTE: We expect that the hub will respond with an ID assignment.
            RequestName(myHostName);
        }

        /// <summary>
        /// Messages go to the manager's subscribers first and then to this unit's own subscribers.
        /// </summary>
        protected override void OnMessagePosted(BIDHASPMessageEventArgs e)
        {
            Manager?.OnMessagePosted(e);
            base.OnMessagePosted(e);
        }

        protected virtual void OnAssignedId(AssignedIdEventArgs e)
        {
            try
            {
                AssignedIdReceived?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                // A failing AssignedIdReceived handler is reported as an Error message instead of
                // reaching the receive path that raised it.
                OnMessagePosted(new BIDHASPMessageEventArgs(BIDHASPMessageLevel.Error, $"Exception occurred while invoking AssignedIdReceived event handler: {ex}", ex));
            }
        }

        // Spokes do not need to assign ids to other spokes; the Hub manages that.

        protected override void OnReceiveBinaryData(ReceiveBinaryEventArgs e)
        {
            // if we are setting Id ==-2, state of connection is that we are waiting
            // for ID assignment
            if (Id == CONTROL_MSG_ID && e.DetailedDataType == DetailedDataType.AssignId)
            {
                // expect the new Id value
                Id = BitConverter.ToInt32(e.Data, 0);
                // Returning here keeps the AssignId frame away from normal receive subscribers.
                // The Id == -2 check means a second AssignId after the first assignment is passed
                // on as ordinary data. The Id comes from the first four bytes of the payload, so a
                // payload shorter than four bytes throws.
                OnAssignedId(new AssignedIdEventArgs(Id));
                return;
            }

            // All data other than the first AssignId frame goes through the normal receive path.
            base.OnReceiveBinaryData(e);
        }
    }
}
