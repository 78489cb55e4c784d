using System.Net;
using System.Net.Sockets;
using RENSAREN.Net.BIDHASP.Core;

namespace RENSAREN.Net.BIDHASP.Hub
{
    /// <summary>
    /// Class Spoke.
    /// Implements the <see cref="RENSAREN.Net.BIDHASP.Core.BIDCommunicationsUnitBase" />
    /// </summary>
    /// <seealso cref="RENSAREN.Net.BIDHASP.Core.BIDCommunicationsUnitBase" />
    public class Spoke : BIDCommunicationsUnitBase
    {
        /// <summary>
        /// Placeholder name, replaced in the constructor and again when the spoke requests a name.
        /// </summary>
        private const string NAME = "unknown";

        internal Spoke(HubManager manager, Socket spokeSocket) : base(NAME)
        {
            SocketAddress socketAddress;

            if (spokeSocket is null) throw new ArgumentNullException("spokeSocket");

            UnitType = CommunicationUnitType.HubServer;

            Manager = manager ?? throw new ArgumentNullException("manager");

            // This is the spoke's own remote endpoint, so each spoke on the same listener starts
            // with a name of its own.
            socketAddress = spokeSocket.RemoteEndPoint.Serialize(); // Get the remote endpoint address

            // The string form of a SocketAddress is a raw byte dump, not a readable "host:port".
            Name = socketAddress.ToString(); // contains address and port

            Manager.PostMessage($"New spoke instance created for incoming connection from {spokeSocket.RemoteEndPoint}.", BIDHASPMessageLevel.Information);
        }

        /// <summary>
        /// Closes this instance. Best practice is to use this when you are done with the socket.
        /// It also removes the spoke from the hub's list of spokes.
        /// </summary>
        public void Close()
        {
            try
            {
                // Setting DataPipe to null makes a second Close skip the pipe and only call
                // RemoveSpoke again.
                if (DataPipe is not null)
                {
                    DataPipe.Close();
                    DataPipe = null;
                }
            }
            catch (Exception ex)
            {
                PostMessage($"Exception occurred while closing spoke {Name}: {ex.Message}", BIDHASPMessageLevel.Error, ex);
            }
            finally
            {
                // Runs even if closing the pipe throws, so a failing spoke is still taken out of
                // the list.
                Manager.RemoveSpoke(this); // remove the spoke when done sending and receiving
            }
        }

        public HubManager Manager { get; private set; }

        /// <summary>
        /// Spoke messages go to the hub's subscribers first and then to this spoke's own
        /// subscribers.
        /// </summary>
        protected override void OnMessagePosted(BIDHASPMessageEventArgs e)
        {
            Manager?.OnMessagePosted(e);

            base.OnMessagePosted(e);
        }

        protected override void OnStateChange(StateChangeEventArgs e)
        {
            // let manager know about state changes
            // we want to execute the following logic:
            // if state change is to active let then manager know spoke is connected
            // if state change is to Inactive, then manager will know we are disconnected
            // if State change is to ExceptionDetected, then manager will know we are disconnected due to an error
            // we do not want to simply query the state changes, we want to be notified of all state changes
            // we can use the Manager property to access the HubManager instance associated with this spoke instance
            // we can use the Id and Name properties to provide context to the state change notification (which Spoke it applies to)
            // we will thereore need to use an event on HubManager to notify about spoke state changes, which will provide the context of which spoke is changing state
            // then the code outside the HubManager can handle it accordingly, print messages, update UI, etc. This is one way the Hub is asynchronous. It handles updates from spokes asynchronously.

            if (Manager is not null)
            {
                // This CONNECTED event adds to the one OnConnectionAccepted raises, so a
                // subscriber can see CONNECTED twice for one spoke.
                if (e.NewState == CommunicationsUnitState.Active)
                {
                    Manager.WorkflowEvent(this, SpokeWorkflowEventType.CONNECTED);
                }
                else if (e.NewState == CommunicationsUnitState.Inactive || e.NewState == CommunicationsUnitState.ExceptionDetected)
                {
                    // Reports a disconnect but does not remove the spoke from SpokeUnits; only
                    // Close does that.
                    Manager.WorkflowEvent(this, SpokeWorkflowEventType.DISCONNECTED);
                }
            }

            base.OnStateChange(e);
        }
    }

    public class SpokeWorkflowEventArgs : EventArgs
    {
        public SpokeWorkflowEventArgs(Spoke spoke, SpokeWorkflowEventType eventType) 
        {
            Spoke = spoke;
            EventType = eventType;
        }
        public Spoke Spoke { get; }
        public SpokeWorkflowEventType EventType { get; }
    }
}
