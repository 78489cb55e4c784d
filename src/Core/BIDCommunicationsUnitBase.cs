namespace RENSAREN.Net.BIDHASP.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// Base for both hub and unit ends of a link; frames every send with a 12-byte header and runs a
/// header-then-payload receive loop on the pipe.
/// </summary>
public class BIDCommunicationsUnitBase : IBIDCommunicationUnit, ICanPostMessages
{
    /// <summary>
    /// Reserved IDs: HUB_ID 0 is what every unit starts with in the constructor, UNDEFINED_ID -1 is
    /// the property default before that runs.
    /// </summary>
    public const int CONTROL_MSG_ID = -2;
    public const int UNDEFINED_ID = -1; // UNDEFINED_ID id can deal with reassignment if detected after the comm units have been created.
    public const int HUB_ID = 0;

    // A minimal 12-byte header: ID (4 bytes), MessageType (2 bytes), BasicDataType (1 byte), DetailedDataType (1 byte), PayloadSize (4 bytes).
    private const int HeaderSize = 12;

    /// <summary>
    /// Milliseconds RequestName blocks the calling thread before sending.
    /// </summary>
    private const int SETTLE_TIME = 500;

    // Initial payload buffer capacity; the buffer grows as payload bytes actually arrive.
    private const int InitialPayloadBufferSize = 64 * 1024;

    /// <summary>
    /// Serialises the State and LastException pair so a state change event always reports the pair
    /// written together.
    /// </summary>
    private readonly object stateChangeLock = new();

    // This constant text is used to verify that this object can be casted to an AtomicTransactionBase specialized version of a class.
    // Technically, this looks up the name based constraint `AtomicTransactionBase<`.
    private const string BASE_ATOMIC_TXN_TYPE = "AtomicTransactionBase";

    // Register unique transactions via MessageType.
    private Dictionary<ushort, IAtomicTransaction> atIdLookup = new();
    /// <summary>
    /// Both maps are replaced per key, so registering a second transaction with the same
    /// MessageType or Name silently displaces the first.
    /// </summary>
    private Dictionary<string, IAtomicTransaction> atNameLookup = new();

    public event BIDHASPMessageHandler? MessagePosted;
    public event ReceiveBinaryDataHandler? ReceiveBinaryData;
    public event ReceiveStringDataHandler? ReceiveStringData;

    /// <summary>
    /// Public setter bypasses stateChangeLock and raises no event; internal changes always go
    /// through the lock.
    /// </summary>
    public CommunicationsUnitState State { get; set; } = CommunicationsUnitState.Undefined;
    public int Id { get; set; } = UNDEFINED_ID;
    public CommunicationUnitType UnitType { get; protected set; } = CommunicationUnitType.Undefined;
    public BidiDataPipe? DataPipe { get; protected set; }
    public Exception? LastException { get; set; }
    public string Name { get; set; }

    public BIDCommunicationsUnitBase(string name)
    {
        // Every unit starts as HUB_ID, so a unit end keeps ID 0 in its outgoing frames until its
        // Id is set.
        Id = HUB_ID;
        Name = name;
        Type actType = GetType();

        // We do not know the state of transport however it does exist.
        OnMessagePosted(new BIDHASPMessageEventArgs(BIDHASPMessageLevel.Verbose,
                                                    $"Communication unit {actType.FullName} '{Name}' created with initial ID {Id}."));

        // We need to set the initial state to disconnected.
        lock (stateChangeLock)
        {
            // Raised from the constructor, so only handlers a derived constructor attached can see
            // this first Disconnected event.
            State = CommunicationsUnitState.Disconnected;
            LastException = null;
            OnStateChange(new StateChangeEventArgs(State, LastException));
        }
    }

    /// <summary>
    /// Every base type up the chain is checked, so a transaction two levels below
    /// AtomicTransactionBase is accepted, and a non-generic base is passed over. HubManager uses
    /// this check too, so every unit accepts the transactions a hub hands on.
    /// </summary>
    internal static bool ExtendsAtomicTransactionBase(IAtomicTransaction transaction)
    {
        Type? baseType = transaction.GetType().BaseType;

        // A generic type name carries an arity suffix, e.g. "AtomicTransactionBase`2"; the part
        // before the backtick is compared by simple name, so any generic type with this name in
        // any namespace passes.
        while (baseType != null && !(baseType.IsGenericType && baseType.GetGenericTypeDefinition().Name.Split('`')[0].Equals(BASE_ATOMIC_TXN_TYPE)))
        {
            baseType = baseType.BaseType;
        }

        return baseType != null;
    }

    public virtual void RegisterAtomicTransaction(IAtomicTransaction transaction)
    {
        if (ExtendsAtomicTransactionBase(transaction))
        {
            atIdLookup[transaction.MessageType] = transaction;        //Lookup by message type.
            atNameLookup[transaction.Name] = transaction;             //Lookup by name.
        }
        else
        {
            throw new ArgumentException("Passed IAtomicTransaction instance is not an extension of AtomicTransactionBase. This is a requirement for registration.");
        }
    }

    /// <summary>
    /// Returns false and starts no receive loop if the pipe is not already connected, but DataPipe
    /// is still replaced.
    /// </summary>
    public virtual bool Establish(BidiDataPipe dataPipe)
    {
        bool rv = false;
        DataPipe = dataPipe;

        // State is set before the first receive is started so handlers never see data arrive on a
        // unit still marked Disconnected.
        if (DataPipe.Connected)
        {
            lock (stateChangeLock)
            {
                State = CommunicationsUnitState.Connected;
                LastException = null;
                OnStateChange(new StateChangeEventArgs(State, LastException));
            }

            BeginReceiveHeader();
            rv = true;
        }

        return rv;
    }

    public virtual void PostMessage(string message, BIDHASPMessageLevel level = BIDHASPMessageLevel.Information, Exception? ex = null)
    {
        OnMessagePosted(new BIDHASPMessageEventArgs(level, message, ex));
    }

    /// <summary>
    /// Throws on null bytes; an empty array is sent as a header-only frame with PayloadSize 0.
    /// </summary>
    public virtual void CoreSend(BasicDataType bdt, DetailedDataType ddt, ushort messageType, Byte[]? bytes)
    {
        if (bytes == null)
        {
            throw new ArgumentNullException(nameof(bytes), "Bytes cannot be null.");
        }

        // Using the TransactedData type to pack the information in the message frame.
        TransactedData theData = new()
        {
            Id = Id,
            MessageType = messageType,
            BasicDataType = bdt,
            DetailedDataType = ddt,
            PacketSize = (uint)bytes.Length,
            Data = bytes
        };
        // NOTE: Pipe has to be validated before message request!
        DataPipe!.Send(theData.ToByteArray());
    }

    // NOTE: This is the specific implementation call that utilizes the serialization support in the ObjectCommunication class.
    public virtual void BasicBinarySend(DetailedDataType ddt, ushort messageType, Byte[]? bytes)
    {
        CoreSend(BasicDataType.Binary, ddt, messageType, bytes);
    }

    // NOTE: Serious consequences - Changing the serialization of the object is a SERIOUS data loss concern. Use binary or JSON for all
    //       communication transactions. IMPORTANT: Development has to be sure to de-serialize the same way that it was serialized.
    public virtual void BasicStringSend(DetailedDataType ddt, ushort messageType, string stringInfo)
    {
        // UTF-8 byte count, not character count, becomes PacketSize: "é" is 1 character but 2
        // bytes.
        Byte[]? bytes = Encoding.UTF8.GetBytes(stringInfo);
        CoreSend(BasicDataType.String, ddt, messageType, bytes);
    }

    // NOTE: Old method that has to be retired to some level. Affects CommunicationHub GetUnitById and the Observer and Distributor.

    public void Send(ushort messageType, byte[] bytes)
    {
        // NOTE: Pipe has to be validated before message request!
        CoreSend(BasicDataType.Binary, DetailedDataType.ByteArray, messageType, bytes);
    }

    /// <summary>
    /// Same frame as BasicStringSend with DetailedDataType.PlainString, built inline instead of
    /// through CoreSend.
    /// </summary>
    public void Send(ushort messageType, string stringInfo)
    {
        Byte[]? bytes = Encoding.UTF8.GetBytes(stringInfo);

        // Using the TransactedData type to pack the information in the message frame.
        TransactedData theData = new()
        {
            Id = Id,
            MessageType = messageType,
            BasicDataType = BasicDataType.String,
            DetailedDataType = DetailedDataType.PlainString,
            PacketSize = (uint)bytes.Length,
            Data = bytes
        };
        // NOTE: Pipe has to be validated before message request!
        DataPipe!.Send(theData.ToByteArray());
    }

    /// <summary>
    /// Sends the new ID to the far end as a 4-byte BitConverter payload in machine byte order; this
    /// unit's own Id is not changed.
    /// </summary>
    public void AssignId(int assignedId)
    {
        Byte[]? bytes = BitConverter.GetBytes(assignedId);

        // Using the TransactedData type to pack the information in the message frame.
        TransactedData theData = new()
        {
            Id = Id,
            MessageType = HUB_ID,
            BasicDataType = BasicDataType.Binary,
            DetailedDataType = DetailedDataType.AssignId,
            PacketSize = (uint)bytes.Length,
            Data = bytes
        };
        // NOTE: Pipe has to be validated before message request!
        DataPipe!.Send(theData.ToByteArray());
    }

    /// <summary>
    /// Blocks the caller for SETTLE_TIME before sending the requested name as a UTF-8 string frame.
    /// </summary>
    public void RequestName(string newRequestedName)
    {
        Byte[]? bytes = Encoding.UTF8.GetBytes(newRequestedName);

        // Gives the DataPipe a moment to settle and configure the receiving ends.
        Thread.Sleep(SETTLE_TIME);

        // Using the TransactedData type to pack the information in the message frame.
        TransactedData theData = new()
        {
            Id = Id,
            MessageType = HUB_ID,
            BasicDataType = BasicDataType.String,
            DetailedDataType = DetailedDataType.RequestName,
            PacketSize = (uint)bytes.Length,
            Data = bytes
        };
        // NOTE: Pipe has to be validated before message request!
        DataPipe!.Send(theData.ToByteArray());
    }

    // Basic event support handlers. Currently very simple in an attempt to minimize failure points.
    protected virtual void OnMessagePosted(BIDHASPMessageEventArgs e)
    {
        // Handler exceptions are swallowed here because every other event path reports its
        // failures through this one, which would otherwise recurse.
        try
        {
            MessagePosted?.Invoke(this, e);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Only posts a message; no state change event of its own is exposed, so listeners learn of
    /// state through MessagePosted.
    /// </summary>
    protected virtual void OnStateChange(StateChangeEventArgs e)
    {
        Type actType = GetType();

        if (e.RelatedException != null)
        {
            // IO and socket errors are downgraded to Warning because a peer closing the socket
            // surfaces as one of these.
            if (e.RelatedException is IOException || e.RelatedException is SocketException)
            {
                OnMessagePosted(new BIDHASPMessageEventArgs(BIDHASPMessageLevel.Warning,
                    $"Communication unit {actType.FullName} '{Name}' Changed state to {State} with exception: {e.RelatedException.Message} (Could be normal closing socket event)",
                    e.RelatedException));
            }
            else
            {
                OnMessagePosted(new BIDHASPMessageEventArgs(BIDHASPMessageLevel.Error,
                                                            $"Communication unit {actType.FullName} '{Name}' Changed state to {State} with exception: {e.RelatedException.Message}",
                                                            e.RelatedException));
            }

        }
        else
        {
            OnMessagePosted(new BIDHASPMessageEventArgs(BIDHASPMessageLevel.Verbose,
                                                        $"Communication unit {actType.FullName} '{Name}' Changed state to {State}."));
        }
    }

    protected virtual void OnReceiveBinaryData(ReceiveBinaryEventArgs e)
    {
        try
        {
            ReceiveBinaryData?.Invoke(this, e);
        }
        catch (Exception ex)
        {
            OnMessagePosted(new BIDHASPMessageEventArgs(BIDHASPMessageLevel.Error, $"Exception occurred while invoking ReceiveBinaryData event handlers: {ex}", ex));
        }
    }

    protected virtual void OnReceiveStringData(ReceiveStringEventArgs e)
    {
        try
        {
            ReceiveStringData?.Invoke(this, e);
        }
        catch (Exception ex)
        {
            OnMessagePosted(new BIDHASPMessageEventArgs(BIDHASPMessageLevel.Error, $"Exception occurred while invoking ReceiveStringData event handlers: {ex}", ex));
        }
    }

    protected virtual bool AtomicTransactionProcessing(TransactedData transactedData)
    {
        bool rv = false;

        // A registered MessageType consumes the frame: the Receive events are not raised for it.
        if (atIdLookup.TryGetValue(transactedData.MessageType, out var transaction))
        {
            transaction.Respond(this, transactedData);
            rv = true;
        }

        return rv;
    }

    /// <summary>
    /// A fresh ReceiveState per frame, so no buffer from the previous frame is reused.
    /// </summary>
    private void BeginReceiveHeader()
    {
        ReceiveState state = new()
        {
            Buffer = new byte[HeaderSize],
            BytesReceived = 0,
            HeaderBytes = null
        };
        DataPipe!.BeginReceive(state.Buffer, 0, HeaderSize, OnHeaderReceived, state);
    }

    private void OnHeaderReceived(IAsyncResult ar)
    {
        // The cast comes first so the state always belongs to the callback that was registered
        // with it.
        ReceiveState? state = (ReceiveState)ar.AsyncState!;
        if (DataPipe == null)
        {
            return;
        }
        try
        {
            // NOTE: EndReceive is not guaranteed to be perfect - it can and will (based on the test harness) receive less than the physical full amount of bytes.
            int physicalBytesRead = DataPipe.EndReceive(ar);
            // A zero-byte read means the peer closed; the loop ends here and the unit turns
            // Inactive.
            if (physicalBytesRead == 0)
            {
                lock (stateChangeLock)
                {
                    State = CommunicationsUnitState.Inactive;
                    LastException = null;
                    OnStateChange(new StateChangeEventArgs(State, LastException));
                }
                return; // Connection closed.
            }

            state.BytesReceived += physicalBytesRead;
            // Partial header reads resume at the current offset, e.g. 5 bytes read gives a request
            // for the remaining 7 at offset 5.
            if (state.BytesReceived < HeaderSize)
            {
                // Not enough data received, so begin another receive call.
                DataPipe.BeginReceive(state.Buffer, state.BytesReceived, HeaderSize - state.BytesReceived, OnHeaderReceived, state);
                return;
            }

            // Header is complete (we assume the first HeaderSize bytes form the complete header).
            uint payLoadSize = TransactedData.GetHeaderPayloadSize(state.Buffer);

            // Begin receiving the payload.
            BeginReceivePayload(state.Buffer, payLoadSize);
        }
        catch (SocketException ex)
        {
            // Any failure stops the receive loop, as no new BeginReceive is issued after
            // ExceptionDetected.
            lock (stateChangeLock)
            {
                State = CommunicationsUnitState.ExceptionDetected;
                LastException = ex;
                OnStateChange(new StateChangeEventArgs(State, LastException));
            }
        }
        catch (ObjectDisposedException ode)
        {
            lock (stateChangeLock)
            {
                State = CommunicationsUnitState.ExceptionDetected;
                LastException = ode;
                OnStateChange(new StateChangeEventArgs(State, LastException));
            }
        }
        catch (Exception ex)
        {
            lock (stateChangeLock)
            {
                LastException = ex;
                State = CommunicationsUnitState.ExceptionDetected;
                OnStateChange(new StateChangeEventArgs(State, LastException));
            }
        }
    }

    private void BeginReceivePayload(byte[]? headerBytes, uint payloadSize)
    {
        // Rejects announced sizes over Array.MaxLength before any allocation; this throw lands in
        // the caller's catch and becomes ExceptionDetected.
        if (payloadSize > (uint)Array.MaxLength)
        {
            throw new InvalidDataException($"Payload size {payloadSize} exceeds the maximum supported array length.");
        }

        // The first buffer is capped at 64 KB so a large announced size does not allocate up
        // front, e.g. 200000 gives 65536.
        ReceiveState state = new()
        {
            Buffer = new byte[Math.Min(payloadSize, (uint)InitialPayloadBufferSize)],
            BytesReceived = 0,
            HeaderBytes = headerBytes
        };

        // Empty payloads are dispatched at once because a zero-length BeginReceive would not
        // advance the loop.
        if (payloadSize == 0)
        {
            // No payload to read, process immediately.
            ProcessReceivedPacket(state);
            return;
        }

        DataPipe!.BeginReceive(state.Buffer, 0, state.Buffer.Length, OnPayloadReceived, state);
    }

    private void OnPayloadReceived(IAsyncResult ar)
    {
        ReceiveState? state = (ReceiveState)ar.AsyncState!;
        try
        {
            int physicalBytesRead = 0;
            if (DataPipe == null)
            {
                return;
            }
            physicalBytesRead = DataPipe.EndReceive(ar);
            if (physicalBytesRead == 0)
            {
                lock (stateChangeLock)
                {
                    State = CommunicationsUnitState.Inactive;
                    LastException = null;
                    OnStateChange(new StateChangeEventArgs(State, LastException));
                }
                return; // Connection closed.
            }

            state.BytesReceived += physicalBytesRead;
            // The payload size is reread from the saved header each callback, so HeaderBytes must
            // stay with the state.
            uint payloadSize = TransactedData.GetHeaderPayloadSize(state.HeaderBytes);
            if ((uint)state.BytesReceived < payloadSize)
            {
                // Growth doubles but clamps to the payload size, e.g. for 200000: 65536, 131072,
                // 200000, so the final buffer length equals the payload exactly.
                if (state.BytesReceived >= state.Buffer!.Length)
                {
                    // Grow the buffer as data arrives, never beyond the announced payload size.
                    byte[] grown = new byte[(int)Math.Min((long)state.Buffer.Length * 2, payloadSize)];
                    Array.Copy(state.Buffer, 0, grown, 0, state.BytesReceived);
                    state.Buffer = grown;
                }

                // Not enough data received, so begin another receive call.
                DataPipe.BeginReceive(state.Buffer, state.BytesReceived, state.Buffer.Length - state.BytesReceived, OnPayloadReceived, state);
                return;
            }

            // Payload is complete.
            ProcessReceivedPacket(state);
        }
        catch (SocketException ex)
        {
            lock (stateChangeLock)
            {
                LastException = ex;
                State = CommunicationsUnitState.ExceptionDetected;
                OnStateChange(new StateChangeEventArgs(State, LastException));
            }
        }
        catch (ObjectDisposedException ode)
        {
            lock (stateChangeLock)
            {
                LastException = ode;
                State = CommunicationsUnitState.ExceptionDetected;
                OnStateChange(new StateChangeEventArgs(State, LastException));
            }
        }
        catch (Exception ex)
        {
            lock (stateChangeLock)
            {
                LastException = ex;
                State = CommunicationsUnitState.ExceptionDetected;
                OnStateChange(new StateChangeEventArgs(State, LastException));
            }
        }
    }

    // This is the section that actually processes the complete wire frame and determines how to proceed with the event communication.
    private void ProcessReceivedPacket(ReceiveState state)
    {
        // Relies on the buffer length equalling the payload size, which the growth clamp
        // guarantees once all bytes have arrived.
        byte[]? completeWireFrame = new byte[HeaderSize + state.Buffer!.Length];
        Array.Copy(state.HeaderBytes!, 0, completeWireFrame, 0, HeaderSize);
        Array.Copy(state.Buffer, 0, completeWireFrame, HeaderSize, state.Buffer.Length);

        // Deserialize the TransactedData instance from the received byte array.
        TransactedData? transactedData = TransactedData.FromByteArray(completeWireFrame);

        // This is here just for future expansion, however it is only used in the IntegratedExtensions (the CommunicationsHub filters).
        if (AtomicTransactionProcessing(transactedData))
        {
            // The next header receive is always started after dispatch, so a throwing Respond or
            // an unknown BasicDataType stops the loop.
            BeginReceiveHeader();
            return;
        }

        // Process the message based on its BasicDataType.
        switch (transactedData.BasicDataType)
        {
            case BasicDataType.String:
                var strMsg = Encoding.UTF8.GetString(transactedData.Data);
                OnReceiveStringData(new ReceiveStringEventArgs(transactedData.Id, transactedData.MessageType, transactedData.DetailedDataType, strMsg));
                break;
            case BasicDataType.Binary:
                OnReceiveBinaryData(new ReceiveBinaryEventArgs(transactedData.Id, transactedData.MessageType, transactedData.DetailedDataType, transactedData.Data));
                break;
            default:
                // Throwing here skips BeginReceiveHeader, so one bad frame ends receiving on this
                // unit.
                throw new NotSupportedException("The BasicDataType '" + transactedData.BasicDataType.ToString() + "' is not supported.");
        }

        // Continue listening for more packets by beginning a new header receive.
        BeginReceiveHeader();
    }
}
