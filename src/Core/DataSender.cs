using Newtonsoft.Json;

namespace RENSAREN.Net.BIDHASP.Core
{
    /// <summary>
    /// Picks the wire encoding for T once, at construction, so every Send for this sender uses the
    /// same basic and detailed type tags.
    /// </summary>
    public class DataSender<T>
    {
        public DataSender(IBIDCommunicationUnit output, ObjectCommunicationStyle objectStyle = ObjectCommunicationStyle.JSON) 
        {
            Unit= output;
            ObjectStyle= objectStyle;
            // Must run after ObjectStyle is set, because the fallback for non-primitive types
            // reads it.
            DetermineSendParameters();
        }
        public virtual void Send(ushort messageType,T item)
        {
            // Each value is cast back through object to its concrete type. A T whose runtime value
            // does not match the type chosen at construction throws InvalidCastException here.
            switch(DetailedDataType)
            {
                case DetailedDataType.ByteArray: Unit.Send(messageType, (byte[])(object)item); break;
                case DetailedDataType.Int8: byte[] tbytei8 = new byte[] { (byte)((sbyte)(object)item) }; Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, tbytei8); break;
                case DetailedDataType.UInt8: byte[] tbytec8 = new byte[] { (byte)(object)item }; Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, tbytec8); break;
                // BitConverter uses the machine's byte order, so both ends must share endianness.
                // A short becomes 2 bytes, for example 258 becomes 02 01 on little-endian.
                case DetailedDataType.Int16: byte[] tbytei16 = BitConverter.GetBytes((short)(object)item); Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, tbytei16); break;
                case DetailedDataType.UInt16: byte[] tbyteu16 = BitConverter.GetBytes((ushort)(object)item); Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, tbyteu16); break;
                case DetailedDataType.Int32: byte[] tbytei32 = BitConverter.GetBytes((int)(object)item); Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, tbytei32); break;
                case DetailedDataType.UInt32: byte[] tbyteu32 = BitConverter.GetBytes((uint)(object)item); Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, tbyteu32); break;
                case DetailedDataType.Int64: byte[] tbytei64 = BitConverter.GetBytes((long)(object)item); Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, tbytei64); break;
                case DetailedDataType.UInt64: byte[] tbyteu64 = BitConverter.GetBytes((ulong)(object)item); Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, tbyteu64); break;
                case DetailedDataType.Float: byte[] tbytef = BitConverter.GetBytes((float)(object)item); Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, tbytef); break;
                case DetailedDataType.Double: byte[] tbyted = BitConverter.GetBytes((double)(object)item); Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, tbyted); break;
                // A bool becomes a single byte, 1 or 0.
                case DetailedDataType.Boolean: byte[] tbyteb = BitConverter.GetBytes((bool)(object)item); Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, tbyteb); break;
                // A char is sent as its 2-byte UTF-16 code unit.
                case DetailedDataType.Character: byte[] tbytechar = BitConverter.GetBytes((char)(object)item); Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, tbytechar); break;
                case DetailedDataType.PlainString: string s = (string)(object)item; Unit.Send(messageType, s); break;
                case DetailedDataType.Decimal:
                    // GetBits returns four 32-bit ints: low, mid and high mantissa words, then the
                    // sign and scale flags. They are packed in that order into 16 bytes.
                    int[] bits = decimal.GetBits((decimal)(object)item);
                    byte[] tbytedec = new byte[16];
                    for (int i = 0; i < 4; i++)
                        Array.Copy(BitConverter.GetBytes(bits[i]), 0, tbytedec, i * 4, 4);
                    Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, tbytedec);
                    break;
                // Only Ticks is sent, so DateTime.Kind is not carried. A UTC and a local time with
                // equal ticks arrive identical.
                case DetailedDataType.DateTime: DateTime dt = (DateTime)(object)item; byte[] tbytedt =BitConverter.GetBytes(dt.Ticks); Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, tbytedt); break;
                // The JSON goes through BasicStringSend with the JSONSerialization tag, so the
                // receiver can tell it from a plain string.
                case DetailedDataType.JSONSerialization: var jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(item);
                    Unit.BasicStringSend(DetailedDataType, messageType, jsonString); break;
                case DetailedDataType.BinarySerialization: var tbin = ExternalBinarySerializationManager.SerializeToBinary(typeof(T), item); Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, tbin); break;
            }
        }
        /// <summary>
        /// MessageType is never assigned here; Send takes the message type per call instead.
        /// </summary>
        public ushort MessageType { get; }
        public BasicDataType BasicDataType { get; private set; }
        public DetailedDataType DetailedDataType { get; private set; }
        public IBIDCommunicationUnit Unit { get; }
        public ObjectCommunicationStyle ObjectStyle { get; }

        /// <summary>
        /// Exact type checks only: nullable primitives, enums and derived types fall through to
        /// object serialization.
        /// </summary>
        private void DetermineSendParameters()
        {
            if (typeof(T) == typeof(byte)) { BasicDataType = BasicDataType.Binary; DetailedDataType = DetailedDataType.UInt8; return; }
            if (typeof(T) == typeof(sbyte)) { BasicDataType = BasicDataType.Binary; DetailedDataType = DetailedDataType.Int8; return; }
            if (typeof(T) == typeof(short)) { BasicDataType = BasicDataType.Binary; DetailedDataType = DetailedDataType.Int16; return; }
            if (typeof(T) == typeof(ushort)) { BasicDataType = BasicDataType.Binary; DetailedDataType = DetailedDataType.UInt16; return; }
            if (typeof(T) == typeof(int)) { BasicDataType = BasicDataType.Binary; DetailedDataType = DetailedDataType.Int32; return; }
            if (typeof(T) == typeof(uint)) { BasicDataType = BasicDataType.Binary; DetailedDataType = DetailedDataType.UInt32; return; }
            if (typeof(T) == typeof(long)) { BasicDataType = BasicDataType.Binary; DetailedDataType = DetailedDataType.Int64; return; }
            if (typeof(T) == typeof(ulong)) { BasicDataType = BasicDataType.Binary; DetailedDataType = DetailedDataType.UInt64; return; }
            if (typeof(T) == typeof(float)) { BasicDataType = BasicDataType.Binary; DetailedDataType = DetailedDataType.Float; return; }
            if (typeof(T) == typeof(double)) { BasicDataType = BasicDataType.Binary; DetailedDataType = DetailedDataType.Double; return; }
            if (typeof(T) == typeof(bool)) { BasicDataType = BasicDataType.Binary; DetailedDataType = DetailedDataType.Boolean; return; }
            if (typeof(T) == typeof(char)) { BasicDataType = BasicDataType.Binary; DetailedDataType = DetailedDataType.Character; return; }
            if (typeof(T) == typeof(byte[])) { BasicDataType = BasicDataType.Binary; DetailedDataType = DetailedDataType.ByteArray; return; }
            if (typeof(T) == typeof(string)) { BasicDataType = BasicDataType.String; DetailedDataType = DetailedDataType.PlainString; return; }
            if (typeof(T) == typeof(decimal)) { BasicDataType = BasicDataType.Binary; DetailedDataType = DetailedDataType.Decimal; return; }
            if (typeof(T) == typeof(DateTime)) { BasicDataType = BasicDataType.Binary; DetailedDataType = DetailedDataType.DateTime; return; }
            // Any type not matched above is treated as an object and serialized according to
            // ObjectStyle.
            if (ObjectStyle == ObjectCommunicationStyle.JSON)
            {
                BasicDataType = BasicDataType.String; DetailedDataType = DetailedDataType.JSONSerialization;
            }
            else  if (ObjectStyle == ObjectCommunicationStyle.Binary)
            {
                BasicDataType = BasicDataType.Binary;
                DetailedDataType = DetailedDataType.BinarySerialization;
            }
            else {
                throw new NotSupportedException("The ObjectCommunicationStyle '" + ObjectStyle.ToString() + "' is not supported for type " + typeof(T).FullName);
            }
            
        }

    }
}
