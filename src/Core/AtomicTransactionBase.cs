/*
 * Answers one kind of request. Respond decodes the received frame into a P, passes it to the
 * derived Function, and sends the R that Function returns back through the same unit. String
 * frames are read as UTF-8 and answered with JSON. Binary frames are answered in binary.
 */
namespace RENSAREN.Net.BIDHASP.Core;

using System;
using System.Text;

/// <summary>
/// BIDCommunicationsUnitBase registers a transaction only if its chain of base types contains this
/// generic class.
/// </summary>
public abstract class AtomicTransactionBase<P, R> : IAtomicTransaction
{
    public string Name { get; }
    public ushort MessageType { get; }
    public BIDCommunicationsUnitBase UnitBase { get; private set; }

    public abstract R Function(P parameters);

    public AtomicTransactionBase(ushort messageType, string name)
    {
        MessageType = messageType;
        Name = name;
    }

    public void Respond(BIDCommunicationsUnitBase unitBase, TransactedData transactedData)
    {
        // The unit that received the request, for Function to use while it runs.
        UnitBase = unitBase;
        DataReceiver<P>? incomingMessage = null;
        DataSender<R>? outgoingMessage = null;

        if (transactedData.BasicDataType == BasicDataType.String)
        {
            string stringInfo = Encoding.UTF8.GetString(transactedData.Data);

            incomingMessage = new DataReceiver<P>(new ReceiveStringEventArgs(transactedData.Id, MessageType, transactedData.DetailedDataType, stringInfo));
            outgoingMessage = new DataSender<R>(unitBase, ObjectCommunicationStyle.JSON);
        }
        else if (transactedData.BasicDataType == BasicDataType.Binary)
        {
            incomingMessage = new DataReceiver<P>(new ReceiveBinaryEventArgs(transactedData.Id, MessageType, transactedData.DetailedDataType, transactedData.Data));
            outgoingMessage = new DataSender<R>(unitBase, ObjectCommunicationStyle.Binary);
        }
        else
        {
            // Any other BasicDataType throws before Function runs, so no reply is sent.
            throw new InvalidOperationException("The BasicDataType value is not in a valid state: " + transactedData.BasicDataType.ToString());
        }

        // Call the derived class function.
        var response = Function(incomingMessage.Data!);
        // The reply is sent under this transaction's own MessageType, whatever the incoming frame
        // carried.
        outgoingMessage.Send(MessageType, response!);
    }
}
