/*
 * Decodes a received payload into a value of type T, chosen by the frame's BasicDataType and
 * DetailedDataType. Each constructor records the frame's types, then calls the matching Process
 * method, which either sets Data or throws. String frames are taken as plain text or as JSON.
 * Binary frames must match T exactly and have that type's fixed byte length: an Int32 frame needs
 * T of int and exactly 4 bytes. Numbers are read with BitConverter, so they follow the machine's
 * byte order.
 */
namespace RENSAREN.Net.BIDHASP.Core;

using Newtonsoft.Json;
using System;

/// <summary>
/// T is fixed for each instance. For the fixed-size binary types, a mismatch between T and the
/// announced DetailedDataType makes the constructor throw instead of leaving Data null.
/// </summary>
public class DataReceiver<T>
{
    public DataReceiver(ReceiveStringEventArgs strArgs)
    {
        BasicDataType = BasicDataType.String;
        DetailedDataType = strArgs.DetailedDataType;
        MessageType = strArgs.MessageType;
        // BasicDataType must be assigned before this call, because ProcessStringData checks it.
        ProcessStringData(strArgs);
    }

    public DataReceiver(ReceiveBinaryEventArgs binaryArgs)
    {
        BasicDataType = BasicDataType.Binary;
        DetailedDataType = binaryArgs.DetailedDataType;
        MessageType = binaryArgs.MessageType;
        ProcessBinaryData(binaryArgs);
    }

    public BasicDataType BasicDataType { get; set; }
    public DetailedDataType DetailedDataType { get; set; }
    public ushort MessageType { get; set; }
    /// <summary>
    /// Set only during construction. It can still be null, for example when the JSON text is the
    /// literal null.
    /// </summary>
    public T? Data { get; private set; }

    private void ProcessStringData(ReceiveStringEventArgs strArgs)
    {
        if (BasicDataType != BasicDataType.String)
            throw new InvalidOperationException("This DataReceiver instance is not configured for string data.");

        switch (strArgs.DetailedDataType)
        {
            case DetailedDataType.PlainString:
                // The cast through object throws InvalidCastException unless T is string or a type
                // that string can be assigned to, such as object.
                Data = (T)(object)strArgs.Data;
                break;
            case DetailedDataType.JSONSerialization:
                // Newtonsoft.Json parses the text into T, and malformed JSON makes JsonConvert
                // throw.
                Data = JsonConvert.DeserializeObject<T>(strArgs.Data);
                break;
            default:
                throw new NotSupportedException("The DetailedDataType '" + strArgs.DetailedDataType.ToString() + "' is not supported for string data.");
        }
    }

    /// <summary>
    /// Every fixed-size case follows the same order: an exact type test on T, then a length test on
    /// the bytes, then the conversion.
    /// </summary>
    private void ProcessBinaryData(ReceiveBinaryEventArgs binaryArgs)
    {
        if (BasicDataType != BasicDataType.Binary)
            throw new InvalidOperationException("This DataReceiver instance is not configured for binary data.");

        switch (binaryArgs.DetailedDataType)
        {
            case DetailedDataType.ByteArray:
                // This is an exact type comparison, so T of object is refused even though the cast
                // would succeed.
                if (typeof(T) != typeof(byte[]))
                {
                    throw new InvalidOperationException("The DetailedDataType ByteArray is only compatible with a DataReceiver of type byte[].");
                }
                // The array is handed over by reference, so Data and the event args share the same
                // bytes.
                Data = (T)(object)binaryArgs.Data;
                break;
            case DetailedDataType.Int8:
                if (typeof(T) != typeof(sbyte))
                {
                    throw new InvalidOperationException("The DetailedDataType Int8 is only compatible with a DataReceiver of type sbyte.");
                }
                if (binaryArgs.Data.Length != 1)
                {
                    throw new InvalidOperationException("The binary data length for Int8 must be 1 byte.");
                }
                // unchecked reinterprets the byte as signed: 0xFF becomes -1 and 0x80 becomes
                // -128.
                Data = (T)(object)unchecked((sbyte)binaryArgs.Data[0]);
                break;
            case DetailedDataType.UInt8:
                if (typeof(T) != typeof(byte))
                {
                    throw new InvalidOperationException("The DetailedDataType UInt8 is only compatible with a DataReceiver of type byte.");
                }
                if (binaryArgs.Data.Length != 1)
                {
                    throw new InvalidOperationException("The binary data length for Int8 must be 1 byte.");
                }
                Data = (T)(object)binaryArgs.Data[0];
                break;
            case DetailedDataType.Int16:
                if (typeof(T) != typeof(short))
                {
                    throw new InvalidOperationException("The DetailedDataType Int16 is only compatible with a DataReceiver of type short.");
                }
                if (binaryArgs.Data.Length != 2)
                {
                    throw new InvalidOperationException("The binary data length for Int16 must be 2 bytes.");
                }
                // BitConverter uses the machine's byte order, so the bytes 0x01 0x00 give 1 on a
                // little-endian machine and 256 on a big-endian one.
                Data = (T)(object)BitConverter.ToInt16(binaryArgs.Data, 0);
                break;
            case DetailedDataType.UInt16:
                if (typeof(T) != typeof(ushort))
                {
                    throw new InvalidOperationException("The DetailedDataType UInt16 is only compatible with a DataReceiver of type ushort.");
                }
                if (binaryArgs.Data.Length != 2)
                {
                    throw new InvalidOperationException("The binary data length for Int16 must be 2 bytes.");
                }
                Data = (T)(object)BitConverter.ToUInt16(binaryArgs.Data, 0);
                break;
            case DetailedDataType.Int32:
                if (typeof(T) != typeof(int))
                {
                    throw new InvalidOperationException("The DetailedDataType Int32 is only compatible with a DataReceiver of type int.");
                }
                if (binaryArgs.Data.Length != 4)
                {
                    throw new InvalidOperationException("The binary data length for Int32 must be 4 bytes.");
                }
                Data = (T)(object)BitConverter.ToInt32(binaryArgs.Data, 0);
                break;
            case DetailedDataType.UInt32:
                if (typeof(T) != typeof(uint))
                {
                    throw new InvalidOperationException("The DetailedDataType UInt32 is only compatible with a DataReceiver of type uint.");
                }
                if (binaryArgs.Data.Length != 4)
                {
                    throw new InvalidOperationException("The binary data length for UInt32 must be 4 bytes.");
                }
                Data = (T)(object)BitConverter.ToUInt32(binaryArgs.Data, 0);
                break;
            case DetailedDataType.Int64:
                if (typeof(T) != typeof(long))
                {
                    throw new InvalidOperationException("The DetailedDataType Int64 is only compatible with a DataReceiver of type long.");
                }
                if (binaryArgs.Data.Length != 8)
                {
                    throw new InvalidOperationException("The binary data length for Int64 must be 8 bytes.");
                }
                Data = (T)(object)BitConverter.ToInt64(binaryArgs.Data, 0);
                break;
            case DetailedDataType.UInt64:
                if (typeof(T) != typeof(ulong))
                {
                    throw new InvalidOperationException("The DetailedDataType UInt64 is only compatible with a DataReceiver of type ulong.");
                }
                if (binaryArgs.Data.Length != 8)
                {
                    throw new InvalidOperationException("The binary data length for UInt64 must be 8 bytes.");
                }
                Data = (T)(object)BitConverter.ToUInt64(binaryArgs.Data, 0);
                break;
            case DetailedDataType.Float:
                if (typeof(T) != typeof(float))
                {
                    throw new InvalidOperationException("The DetailedDataType Float is only compatible with a DataReceiver of type float.");
                }
                if (binaryArgs.Data.Length != 4)
                {
                    throw new InvalidOperationException("The binary data length for Float must be 4 bytes.");
                }
                // The 4 bytes are read as an IEEE 754 single-precision value in machine byte
                // order.
                Data = (T)(object)BitConverter.ToSingle(binaryArgs.Data, 0);
                break;
            case DetailedDataType.Double:
                if (typeof(T) != typeof(double))
                {
                    throw new InvalidOperationException("The DetailedDataType Double is only compatible with a DataReceiver of type double.");
                }
                if (binaryArgs.Data.Length != 8)
                {
                    throw new InvalidOperationException("The binary data length for Double must be 8 bytes.");
                }
                Data = (T)(object)BitConverter.ToDouble(binaryArgs.Data, 0);
                break;
            case DetailedDataType.Character:
                if (typeof(T) != typeof(char))
                {
                    throw new InvalidOperationException("The DetailedDataType Character is only compatible with a DataReceiver of type char.");
                }
                if (binaryArgs.Data.Length != 2)
                {
                    throw new InvalidOperationException("The binary data length for Character must be 2 bytes.");
                }
                // Two bytes form one UTF-16 code unit. On a little-endian machine, 0x41 0x00 gives
                // 'A'.
                Data = (T)(object)BitConverter.ToChar(binaryArgs.Data, 0);
                break;
            case DetailedDataType.Boolean:
                if (typeof(T) != typeof(bool))
                {
                    throw new InvalidOperationException("The DetailedDataType Boolean is only compatible with a DataReceiver of type bool.");
                }
                if (binaryArgs.Data.Length != 1)
                {
                    throw new InvalidOperationException("The binary data length for Boolean must be 1 byte.");
                }
                // Any nonzero byte counts as true, so 0x02 gives true; only 0x00 gives false.
                Data = (T)(object)(binaryArgs.Data[0] != 0);
                break;
            case DetailedDataType.Decimal:
                if (typeof(T) != typeof(decimal))
                {
                    throw new InvalidOperationException("The DetailedDataType Decimal is only compatible with a DataReceiver of type decimal.");
                }
                if (binaryArgs.Data.Length != 16)
                {
                    throw new InvalidOperationException("The binary data length for Decimal must be 16 bytes.");
                }
                // ConvertToDecimal repeats this length check before it rebuilds the value.
                Data = (T)(object)ConvertToDecimal(binaryArgs.Data);
                break;
            case DetailedDataType.DateTime:
                if (typeof(T) != typeof(DateTime))
                {
                    throw new InvalidOperationException("The DetailedDataType DateTime is only compatible with a DataReceiver of type DateTime.");
                }
                if (binaryArgs.Data.Length != 8)
                {
                    throw new InvalidOperationException("The binary data length for DateTime must be 8 bytes.");
                }
                // The 8 bytes are read as a tick count by ConvertToDateTime.
                Data = (T)(object)ConvertToDateTime(binaryArgs.Data);
                break;
            case DetailedDataType.BinarySerialization:
                // There is no type or length check here. ExternalBinarySerializationManager
                // receives the target type and the raw bytes, and its result is cast to T.
                Data = (T)ExternalBinarySerializationManager.DeserializeFromBinary(typeof(T), binaryArgs.Data);
                break;
            // These arrive only as string frames, so in a binary frame they are refused, as is
            // any other DetailedDataType.
            case DetailedDataType.PlainString:
            case DetailedDataType.JSONSerialization:
            default:
                throw new NotSupportedException("The DetailedDataType '" + binaryArgs.DetailedDataType.ToString() + "' is not supported for binary data.");
        }
    }

    /// <summary>
    /// Splits the 16 bytes into four 32-bit ints: bytes 0-3 become bits[0], bytes 4-7 become
    /// bits[1], and so on. decimal(int[]) takes the first three as the 96-bit integer and the
    /// fourth as sign and scale, and throws ArgumentException if the fourth is malformed.
    /// </summary>
    private decimal ConvertToDecimal(byte[] data)
    {
        if (data.Length != 16)
        {
            throw new InvalidOperationException("The binary data length for Decimal must be 16 bytes.");
        }
        int[] bits = new int[4];
        for (int i = 0; i < 4; i++)
        {
            bits[i] = BitConverter.ToInt32(data, i * 4);
        }
        return new decimal(bits);
    }

    private DateTime ConvertToDateTime(byte[] data)
    {
        if (data.Length != 8)
        {
            throw new InvalidOperationException("The binary data length for DateTime must be 8 bytes.");
        }
        // The long is taken as 100-nanosecond ticks from the start of DateTime's range, and the
        // result has DateTimeKind Unspecified. A value outside DateTime's range throws
        // ArgumentOutOfRangeException.
        return new DateTime(BitConverter.ToInt64(data, 0));
    }
}
