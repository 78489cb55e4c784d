/*
 * Declares the tags, states and levels used across the protocol. BasicDataType and
 * DetailedDataType are byte-backed, so each fits in one byte. Their members take implicit
 * consecutive values from 0.
 */
using System.ComponentModel.DataAnnotations;

namespace RENSAREN.Net.BIDHASP.Core
{
    public enum BasicDataType : byte
    {
        Undefined = 0,
        String,
        Binary
    };
    public enum CommunicationChannelType
    {
        Socket, Stream, TLSStream
    }
    public enum CommunicationsUnitState
    {
        /// <summary>
        /// Starting at -1 makes Disconnected equal 0, the enum's default value.
        /// </summary>
        Undefined = -1,
        Disconnected,
        Connected,
        Active,
        Inactive,
        ExceptionDetected

    }
    public enum CommunicationUnitType
    {
        Undefined = -1,
        HubServer,
        SpokeClient
    }
    /// <summary>
    /// Inserting or reordering members shifts the numeric value of every member after that point.
    /// </summary>
    public enum DetailedDataType : byte
    {
        Undefined = 0,
        RequestName,
        AssignId,
        ByteArray,
        PlainString,
        JSONSerialization,
        Int8,
        UInt8,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Int64,
        UInt64,
        Float,
        Double,
        Boolean,
        Character,
        Decimal,
        DateTime,
        BinarySerialization
    };

    public enum ObjectCommunicationStyle
    {
         JSON, Binary
    }
    public enum BIDHASPMessageLevel
    {
        Verbose,
        Information,
        Warning,
        Error,
        Fatal
    }
    public enum StoreLocation
    {
        CurrentUserPersonal,
        LocalMachinePersonal
    }


}
