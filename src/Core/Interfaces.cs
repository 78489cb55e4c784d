/*
 * Defines the contracts a communication unit offers: a name and id, send entry points ranging from
 * raw tagged bytes to plain bytes or text, and message posting. IAtomicTransaction pairs a message
 * type with a responder that receives the unit and the transacted data.
 */
using System.Text.Json;

namespace RENSAREN.Net.BIDHASP.Core
{
    public interface IBIDCommunicationUnit : ICanPostMessages
    {
        string Name { get; set; }
        int Id { get; set; }
        CommunicationUnitType UnitType { get; }
       
        void CoreSend(BasicDataType bdt, DetailedDataType ddt,UInt16 messageType,byte[] bytes);
        void BasicStringSend(DetailedDataType ddt,UInt16 messageType, string stringInfo);
        void BasicBinarySend(DetailedDataType ddt, UInt16 messageType, byte[] bytes);

        void Send(UInt16 messageType, byte[] bytes);
        void Send(UInt16 messageType, string stringInfo);
    }

    public interface IAtomicTransaction
    {
        string Name { get; }

        UInt16 MessageType { get; }
        void Respond(BIDCommunicationsUnitBase unitBase, TransactedData transactedData);
    }

    public interface ICanPostMessages
    {
        void PostMessage(string message, BIDHASPMessageLevel level = BIDHASPMessageLevel.Information, Exception? ex = null);

    }

}
