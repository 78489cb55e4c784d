using System.Net;
using System.Net.Sockets;
using System.Text;
using RENSAREN.Net.BIDHASP.Core;

namespace RENSAREN.Net.BIDHASP.Hub
{
    /// <summary>
    /// Class HubManager. This is the core class that manages the communications unit for BIDHASP Hub.
    /// Implements the <see cref="RENSAREN.Net.BIDHASP.Core.IBIDCommunicationUnit" />
    /// </summary>
    /// <seealso cref="RENSAREN.Net.BIDHASP.Core.IBIDCommunicationUnit" />
    public class HubManager : IBIDCommunicationUnit, ICanPostMessages
    {
        /// <summary>
        /// The same reserved name the spoke-side Hub gives itself, so both ends name the hub the
        /// same way.
        /// </summary>
        private const string NAME = "#HUB#";
        /// <summary>
        /// The hub is always 0 and spoke ids start at 1 (nextSpokeId), so a spoke can never take
        /// the hub's id.
        /// </summary>
        private const int ID = BIDCommunicationsUnitBase.HUB_ID;
        /// <summary>
        /// Marks a spoke that is connected but has not yet sent RequestName; it is the
        /// CONTROL_MSG_ID the client sets in Hub.Connect.
        /// </summary>
        private const int ID_NOT_ASSIGNED = BIDCommunicationsUnitBase.CONTROL_MSG_ID;

        /// <summary>
        /// Falls back to the configured port when none is given.
        /// </summary>
        public HubManager() : this(APIConfigurationManager.Port)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HubManager"/> class.
        /// </summary>
        /// <param name="port">The port.</param>
        public HubManager(int port)
        {
            UnitType = CommunicationUnitType.HubServer;

            Port = port;

            SpokeUnits = [];
        }

        /// <summary>
        /// Happens when [message posted].
        /// </summary>
        public event BIDHASPMessageHandler? MessagePosted;

        /// <summary>
        /// Happens when [receive binary data].
        /// </summary>
        public event ReceiveBinaryDataHandler? ReceiveBinaryData;
        /// <summary>
        /// Happens when [receive string data].
        /// </summary>
        public event ReceiveStringDataHandler? ReceiveStringData;
        /// <summary>
        /// Happens when [spoke workflow event].
        /// </summary>
        public event SpokeWorkflowEventHandler? SpokeWorkflowEvent;

        /// <summary>
        /// Guards only nextSpokeId; SpokeUnits is locked on the list itself.
        /// </summary>
        private readonly object lockObj = new object();
        private int nextSpokeId = 1;
        private Socket? listeningSocket = null;

        /// <summary>
        /// Locked on the list itself; OnConnectionAccepted loops over a copy, so registering while
        /// a connection is being accepted does not change the list under it.
        /// </summary>
        private List<IAtomicTransaction> hubTransactions = new List<IAtomicTransaction>();

        /// <summary>
        /// Registers an atomic transaction. Registered transactions are propagated to new spokes
        /// </summary>
        /// <param name="transaction">Any transaction implementing RENSAREN.Net.BIDHASP.Core.IAtomicTransaction
        /// and is an extension of RENSAREN.Net.BIDHASP.Core.AtomicTransactionBase</param>
        /// <exception cref="ArgumentException">Thrown if the passed IAtomicTransaction instance does not satisfy
        /// the requirement of being an extension of AtomicTransactionBase.
        /// </exception>
        public virtual void RegisterAtomicTransaction(IAtomicTransaction transaction)
        {
            // The same check as a unit's, so every spoke accepts the transactions handed to it.
            if (BIDCommunicationsUnitBase.ExtendsAtomicTransactionBase(transaction))
            {
                lock (hubTransactions)
                {
                    hubTransactions.Add(transaction);
                }
                return;
            }

            // otherwise fail
            throw new ArgumentException("Passed IAtomicTransaction instance is not an extension of AtomicTransactionBase. This is a requirement for registration.");
        }

        /// <summary>
        /// Gets the port that this unit is listening on.
        /// </summary>
        /// <value>The port.</value>
        public int Port { get;}

        /// <summary>
        /// Callers that read or change this list should lock on it, as the hub's own code does.
        /// </summary>
        public List<Spoke> SpokeUnits { get; private set; }

        /// <summary>
        /// Starts this instance.<br />
        /// Do whatever you need to do to ensure whatever it is this unit is supposed to do
        /// gets sequenced properly and also it might be time to do it.
        /// Generally you'll want to implement something here to flag Start as having been handled;
        /// some method that should start calling. In the case of a client that might mean some
        /// 'sender thread'. In the case of a server input unit that might mean calling ourListener.begin() etc.
        /// </summary>
        public virtual void Start()
        {
            // Binding to IPAddress.Any on the configured Port throws if that port is already in
            // use.
            IPEndPoint? ipEndPoint = null;
            string myHostName = Dns.GetHostName();

            PostMessage($"Starting BIDHASP Hub on Hostname: {myHostName} Port: {Port}...");
            // Create a TCP/IP socket

            listeningSocket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // listen on all local IPv4 addresses
            ipEndPoint = new IPEndPoint(IPAddress.Any, Port);

            // bind the socket to the IP EndPoint
            listeningSocket.Bind(ipEndPoint);

            // Specify how many requests can queue up at one time before connections are refused.
            listeningSocket.Listen(10);

            // Accept connections while this service is running.
            listeningSocket.BeginAccept(new AsyncCallback(OnConnectionAccepted), listeningSocket);

            // Only the first accept is started here; each callback re-arms the next one, so the
            // loop stops as soon as a callback returns early.
            PostMessage($"BIDHASP Hub successfully started on Hostname: {myHostName} Port: {Port}.");
        }

        /// <summary>
        /// Waits the for exit on console. Use this method when you are running the hub
        /// in a console application and want to keep the application running until the user
        /// presses the Enter key.
        /// Simply call Start() which kicks off the listeningSocket
        /// then call this method to keep the application running until the user presses Enter.
        /// This allows you to keep the Hub running in a console application without needing to
        /// manually manage the thread that is accepting connections. You can also call this method
        /// after Stop() to wait for the listening socket to close completely before exiting the application.
        /// </summary>
        public virtual void WaitForExitOnConsole()
        {
            // Blocks until a line is read; it does not stop the hub itself.
            PostMessage("BIDHASP Hub is running. Press Enter to stop.");
            Console.Write("BIDHASP Hub is running. Press Enter to stop: ");
            Console.ReadLine();
        }

        /// <summary>
        /// Waits for listening socket to close. This method will block until the listening socket is closed,
        /// which typically happens when the Stop() method is called. This can be useful for ensuring that
        /// the Hub has fully stopped listening for connections before exiting or performing other actions.
        /// It is important to note that this method will block the calling thread, so it should be used with caution
        /// in applications where blocking is not desirable. It is recommended to use this method in a controlled environment
        /// where you want to ensure that the Hub has fully stopped before proceeding with other operations.
        /// </summary>
        public virtual void WaitForListeningSocketClose()
        {
            // Polls every 100 ms; when Stop sets listeningSocket to null first, this returns at
            // once.
            while (listeningSocket is not null && listeningSocket.IsBound)
            {
                // wait for the listening socket to close
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Stops this instance.<br />
        /// Do whatever you need to do to ensure a graceful shutdown of any threads or network connections
        /// used by this unit is killed off. In most cases you'll be adding code like what you see here in Stop(),
        /// to flag some boolean member(s) as false and cause the monitoring thread (and/or other threads that depend on them->)
        /// to exit gracefully.
        /// </summary>
        public virtual void Stop()
        {
            // Order matters: closing the listener first stops new spokes from joining the list
            // while it is being cleared.
            PostMessage("Stopping BIDHASP Hub...");

            if (listeningSocket is not null)
            {
                // Closing makes the pending EndAccept throw, and the accept callback then returns
                // without re-arming.
                listeningSocket.Close();

                // this should cause the listeningSocket threads (BeginAccept) loop in OnConnectionAccepted to exit properly.
                listeningSocket = null;
            }

            // also be nice and close all client connections
            lock (SpokeUnits)
            {
                // Copy the list to avoid modification issues during iteration
                List<Spoke> spokeUnitsCopy = [.. SpokeUnits];

                // Close calls RemoveSpoke, which removes from SpokeUnits, so the loop runs over a
                // copy. The lock is reentrant on the same thread, so RemoveSpoke can take it here.
                foreach (Spoke spokeUnit in spokeUnitsCopy)
                {
                    // also will remove their from stream (DataPipe) to ensure we stop receiving messages from them
                    spokeUnit.Close();
                }

                // Normally already empty after the Close calls; this also drops any spoke whose
                // removal failed.
                SpokeUnits.Clear();
            }

            // wait for the listening socket to close
            WaitForListeningSocketClose();

            PostMessage("BIDHASP Hub stopped.");
        }

        public virtual void PostMessage(string message, BIDHASPMessageLevel level = BIDHASPMessageLevel.Information, Exception? ex = null)
        {
            OnMessagePosted(new BIDHASPMessageEventArgs(level, message, ex));
        }

        /// <summary>
        /// Sends data to the other endpoint.
        /// </summary>
        /// <param name="bdt">The bdt.</param>
        /// <param name="ddt">The ddt.</param>
        /// <param name="messageType">Type of the message.</param>
        /// <param name="bytes">The bytes.</param>
        public virtual void CoreSend(BasicDataType bdt, DetailedDataType ddt, ushort messageType, byte[] bytes)
        {
            // Failures are reported, not rethrown, so a send to one spoke failing does not stop
            // the send to the rest.
            // The send to every spoke runs under the list lock, so a slow spoke delays accepts and
            // removals.
            lock (SpokeUnits)
            {
                // Sends to every spoke in the list, including ones still waiting for an id.
                foreach (Spoke spokeUnit in SpokeUnits)
                {
                    try
                    {
                        spokeUnit.CoreSend(bdt, ddt, messageType, bytes);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Exception occurred while writing to spoke unit {spokeUnit.Name}: {ex.Message}");
                        Console.WriteLine($"Stack Trace: {ex.StackTrace}");
                        PostMessage($"Exception occurred while writing binary data to spoke unit {spokeUnit.Name}: {ex.Message}", BIDHASPMessageLevel.Error, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Basic binary send. Send fixed ddt and resulting Basic Data Type.
        /// </summary>
        /// <param name="ddt">The detailed data type.</param>
        /// <param name="messageType">Type of the message.</param>
        /// <param name="bytes">The bytes.</param>
        public virtual void BasicBinarySend(DetailedDataType ddt, ushort messageType, byte[] bytes)
        {
            // Binary and string sends differ only in the BasicDataType and, for strings, UTF-8
            // encoding.
            CoreSend(BasicDataType.Binary, ddt, messageType, bytes);
        }

        /// <summary>
        /// Basic string send. Send fixed ddt and resulting Basic Data Type.
        /// </summary>
        /// <param name="ddt">The DDT.</param>
        /// <param name="messageType">Type of the message.</param>
        /// <param name="stringInfo">The string information.</param>
        public virtual void BasicStringSend(DetailedDataType ddt, ushort messageType, string stringInfo)
        {
            // A null string throws here, before any spoke is written to.
            byte[] bytes = Encoding.UTF8.GetBytes(stringInfo);

            CoreSend(BasicDataType.String, ddt, messageType, bytes);
        }

        /// <summary>
        /// Sends the specified message.
        /// </summary>
        /// <param name="messageType">Type of the message.</param>
        /// <param name="data">The string data.</param>
        public void Send(ushort messageType, byte[] data) => BasicBinarySend(DetailedDataType.ByteArray, messageType, data);

        /// <summary>
        /// Sends the specified message.
        /// </summary>
        /// <param name="messageType">Type of the message.</param>
        /// <param name="data">The string data.</param>
        public void Send(ushort messageType, string data) => BasicStringSend(DetailedDataType.PlainString, messageType, data);

        #region generally private but might on a descendent type like a client need to override these
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get => NAME; set { } }
        /// <summary>
        /// Gets or sets the identifier.  I use Id and Name instead of Port and IP to decouple
        /// from references in the network setup since it's massively better to not be referencing
        /// network setup identifiers outside of the network layer. All other code (beyond framework/dependencies)
        /// Should see these separated to phrase connections in terms of Ids and Names for conenctions after
        /// establishment, else you might forget your port or realize it's a problem to express some other
        /// way of sending a message and use a port or ip anyhow without implenting the API,
        /// and that makes the code cumbersome to read and disruptive if any changes to how you assignments Ids
        /// or open network connections/shuffle around ports and stuff like that.
        /// </summary>
        /// <value>The identifier.</value>
        public int Id { get => ID; set { } }

        /// <summary>
        /// Nothing in the class sets State, LastException or UnitType except the constructor
        /// setting UnitType, so State and LastException keep their default values.
        /// </summary>
        public CommunicationsUnitState State { get; private set; }

        public Exception? LastException { get; private set; }

        public CommunicationUnitType UnitType { get; private set; }
        #endregion

        /// <summary>
        /// Gives the name to the first unassigned spoke in list order, which need not be the spoke
        /// that sent the request; a later request can reuse it when several spokes are waiting.
        /// </summary>
        protected virtual void AssignNameAndId(string requestedName)
        {
            // check for un-assigned spoke names
            foreach (Spoke spoke in SpokeUnits)
            {
                if (spoke.Id == ID_NOT_ASSIGNED)
                {
                    // assign a proper Id
                    int proposedId = GetNextSpokeId();
                    // The id is set before AssignId and the workflow event so both see the new
                    // value.
                    spoke.Id = proposedId;

                    spoke.Name = requestedName;

                    spoke.AssignId(proposedId);

                    WorkflowEvent(spoke, SpokeWorkflowEventType.ASSIGNED_ID);
                    return; // ids and name assigned, done for now
                }
            }
        }

        /// <summary>
        /// Per-spoke version used by the receive path; the guard makes a repeated RequestName from
        /// an already assigned spoke do nothing.
        /// </summary>
        private void AssignNameAndId(Spoke spoke, string requestedName)
        {
            if (spoke.Id != ID_NOT_ASSIGNED)
            {
                return;
            }

            // assign a proper Id to the spoke that requested the name
            int proposedId = GetNextSpokeId();
            spoke.Id = proposedId;

            spoke.Name = requestedName;

            // Tells the spoke its id; the client side reads it from the first four bytes of an
            // AssignId frame.
            spoke.AssignId(proposedId);

            WorkflowEvent(spoke, SpokeWorkflowEventType.ASSIGNED_ID);
        }

        private void OnSpokeReceiveStringData(Spoke spoke, ReceiveStringEventArgs e)
        {
            // A RequestName that arrives after assignment is passed on to subscribers as ordinary
            // string data.
            if (spoke.Id == ID_NOT_ASSIGNED && e.DetailedDataType == DetailedDataType.RequestName)
            {
                try
                {
                    AssignNameAndId(spoke, e.Data);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Exception occurred while handling received string data: {ex.Message}");
                    Console.WriteLine($"Stack Trace: {ex.StackTrace}");

                    OnMessagePosted(new BIDHASPMessageEventArgs(BIDHASPMessageLevel.Error, $"Exception occurred while handling received string data.", ex));
                }
                return;
            }

            // Events are re-created with spoke.Id so subscribers see the id that was current when
            // the message arrived.
            OnReceiveStringData(new ReceiveStringEventArgs(spoke.Id, e.MessageType, e.DetailedDataType, e.Data));
        }

        /// <summary>
        /// Ids only go up and are never reused, e.g. three connections get 1, 2, 3 even if the
        /// first drops; past int.MaxValue the counter wraps to negative values without any check.
        /// </summary>
        protected virtual int GetNextSpokeId()
        {
            lock (lockObj)
            {
                // Post-increment: returns the current value, then advances the counter.
                return nextSpokeId++;
            }
        }

        /// <summary>
        /// Binary data from a spoke still waiting for an id is dropped silently.
        /// </summary>
        protected virtual void OnReceiveBinaryData(ReceiveBinaryEventArgs e)
        {
            try
            {
                // if Id == -2, we are in the middle of assigning an Id to a spoke
                if (e.Id != ID_NOT_ASSIGNED)
                {
                    // if we are not assigning an Id, handle the received data normally
                    ReceiveBinaryData?.Invoke(this, e);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception occurred while handling received binary data: {ex.Message}");
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");

                OnMessagePosted(new BIDHASPMessageEventArgs(BIDHASPMessageLevel.Error, $"Exception occurred while handling received binary data.", ex));
            }
        }

        /// <summary>
        /// This path only sees events raised by spokes still waiting for an id if called directly;
        /// the spoke handlers go through OnSpokeReceiveStringData.
        /// </summary>
        protected virtual void OnReceiveStringData(ReceiveStringEventArgs e)
        {
            try
            {
                // if Id == -2 we are expecting a name assigned. Anything else should be treated normally.             
                if (e.Id == ID_NOT_ASSIGNED)
                {
                    if (e.DetailedDataType == DetailedDataType.RequestName)
                    {
                        string requestedName = e.Data; // client is requesting this name

                        AssignNameAndId(requestedName);
                    }
                }
                else
                {
                    ReceiveStringData?.Invoke(this, e);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception occurred while handling received string data: {ex.Message}");
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");

                OnMessagePosted(new BIDHASPMessageEventArgs(BIDHASPMessageLevel.Error, $"Exception occurred while handling received string data.", ex));
            }

        }

        protected virtual void OnConnectionAccepted(IAsyncResult ar)
        {
            Spoke? spokeUnit = null;
            Socket? clientSocket = null;

            #region handle connecting the new spoke by surrounding with try catch
            // AsyncState is the listening socket passed to BeginAccept.
            Socket socket = ((Socket)ar.AsyncState)!;

            try
            {
                // Throws ObjectDisposedException once Stop has closed the listener, ending the
                // accept loop.
                clientSocket = socket.EndAccept(ar);

                // A SocketException or ObjectDisposedException past this point closes the accepted
                // socket and its spoke in the catch blocks below.
                spokeUnit = new Spoke(this, clientSocket);
                WorkflowEvent(spokeUnit, SpokeWorkflowEventType.NEW);

                // Transactions are registered before the channel starts, so they are in place
                // before the first message. A copy is looped over, as a transaction can be
                // registered meanwhile.
                List<IAtomicTransaction> hubTransactionsCopy;
                lock (hubTransactions)
                {
                    hubTransactionsCopy = [.. hubTransactions];
                }

                foreach (IAtomicTransaction transaction in hubTransactionsCopy)
                {
                    // Register the transaction on the spoke unit
                    spokeUnit.RegisterAtomicTransaction(transaction);
                    WorkflowEvent(spokeUnit, SpokeWorkflowEventType.REGISTER_ATOMIC_TXN);
                }

                lock (SpokeUnits)
                {
                    // The CONNECTED event is raised while the list lock is held, so a handler that
                    // waits on another thread using SpokeUnits can deadlock.
                    SpokeUnits.Add(spokeUnit);
                    WorkflowEvent(spokeUnit, SpokeWorkflowEventType.CONNECTED);
                    spokeUnit.Id = ID_NOT_ASSIGNED; // mark that communication is still taking place, awaiting Id assignment
                                                    // set up handlers such that Id is passed as the sender on the event, rather than the unassigned instance.
                    spokeUnit.ReceiveBinaryData += (sender, e) => OnReceiveBinaryData(new ReceiveBinaryEventArgs(spokeUnit.Id, e.MessageType, e.DetailedDataType, e.Data));
                    // The handler passes the spoke object itself, which lets the name request be
                    // matched to the right spoke.
                    spokeUnit.ReceiveStringData += (sender, e) => OnSpokeReceiveStringData(spokeUnit, e);
                    // The Hub will thereafter forward to HubManager's OnReceive* methods, as part of the spoke-to-hub communication loop.
                    // assign a proper Id etc by setting up to receive the first message.

                    // The channel starts only now that the Id is -2 and the handlers are attached,
                    // so the spoke's first message cannot arrive before them.
                    APIConfigurationManager.EstablishCommunicationsChannelFromSocket(owner: this, socket: clientSocket, bidCommunicationUnit: spokeUnit);
                }

            }
            catch (SocketException ex)
            {
                // A failing client is closed and accepting goes on; only the listener being closed
                // (OperationAborted) ends the accept loop until Start is called again.
                PostMessage($"SocketException occurred while accepting a connection. The socket may have been closed or an unrecoverable error occurred. Clients close for various reasons so this is a warning.", BIDHASPMessageLevel.Warning, ex);
                spokeUnit?.Close();
                clientSocket?.Close();

                if (ex.SocketErrorCode == SocketError.OperationAborted)
                {
                    return;
                }
            }
            catch (ObjectDisposedException ex)
            {
                Console.WriteLine($"ObjectDisposedException occurred while accepting a connection. The listening socket may have been disposed.");
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");
                spokeUnit?.Close();
                clientSocket?.Close();

                return;
            }
            #endregion

            // err let's try returning to listening again I guess?
            try
            {
                // Any other exception from the block above escapes without re-arming.
                socket.BeginAccept(new AsyncCallback(OnConnectionAccepted), socket);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception occurred while re-arming the accept loop: {ex.Message}");
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");
            }

        }

        protected virtual void OnSpokeWorkflowEvent(SpokeWorkflowEventArgs e)
        {
            try
            {
                SpokeWorkflowEvent?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception occurred while handling spoke workflow event: {ex.Message}");
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");

                OnMessagePosted(new BIDHASPMessageEventArgs(BIDHASPMessageLevel.Error, $"Exception occurred while handling spoke workflow event.", ex));
            }
        }

        /// <summary>
        /// Internal so Spoke can forward its messages to the hub's subscribers.
        /// </summary>
        internal virtual void OnMessagePosted(BIDHASPMessageEventArgs e)
        {
            try
            {
                MessagePosted?.Invoke(this, e);
            }
            catch(Exception ex)
            {
                Console.WriteLine($"Exception occurred while handling posted message: {ex.Message}");
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");
            }
        }

        internal void WorkflowEvent(Spoke spoke, SpokeWorkflowEventType eventType)
        {
            // spoke.Name and spoke.Id are read at event time, so a NEW event shows the socket
            // address and the id before assignment.
            OnMessagePosted(new BIDHASPMessageEventArgs(BIDHASPMessageLevel.Verbose, $"Spoke Workflow Event: {eventType} for Spoke {spoke.Name} (ID: {spoke.Id})"));
            OnSpokeWorkflowEvent(new SpokeWorkflowEventArgs(spoke, eventType));
        }

        internal void RemoveSpoke(Spoke spoke)
        {
            lock (SpokeUnits)
            {
                // The DISCONNECTED event fires only when the spoke was in the list, so repeated
                // Close calls do not raise it twice.
                if (SpokeUnits.Remove(spoke))
                {
                    WorkflowEvent(spoke, SpokeWorkflowEventType.DISCONNECTED);
                }
            }
        }
    }
}
