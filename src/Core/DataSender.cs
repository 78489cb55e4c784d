/*
 * Turns a value of type T into bytes or text and hands it to a communication unit together with a
 * type tag. The constructor fixes the tag pair once from T and the chosen object style. Send then
 * switches on that stored tag, so every call on one instance takes the same path. Known
 * primitives, byte arrays, strings, decimal and DateTime get fixed encodings. Any other type is
 * serialized either as JSON text or through ExternalBinarySerializationManager, depending on the
 * style.
 */
using Newtonsoft.Json;

namespace RENSAREN.Net.BIDHASP.Core
{
    public class DataSender<T>
    {
        public DataSender(IBIDCommunicationUnit output, ObjectCommunicationStyle objectStyle = ObjectCommunicationStyle.JSON) 
        {
            Unit= output;
            ObjectStyle= objectStyle;
            // ObjectStyle must be assigned before this runs, because DetermineSendParameters reads
            // it to classify non-primitive types.
            DetermineSendParameters();
        }
        /// <summary>
        /// Each cast unboxes to exactly the type that DetermineSendParameters matched. BitConverter
        /// writes in machine byte order, so an int of 1 becomes 01 00 00 00 on a little-endian
        /// machine.
        /// </summary>
        public virtual void Send(ushort messageType,T item)
        {
            switch(DetailedDataType)
            {
                case DetailedDataType.ByteArray: Unit.Send(messageType, (byte[])(object)item); break;
                // This reinterprets the signed byte, so -1 goes out as 0xFF.
                case DetailedDataType.Int8: Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, new byte[] { (byte)(sbyte)(object)item }); break;
                case DetailedDataType.UInt8: Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, new byte[] { (byte)(object)item }); break;
                case DetailedDataType.Int16: Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, BitConverter.GetBytes((short)(object)item)); break;
                case DetailedDataType.UInt16: Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, BitConverter.GetBytes((ushort)(object)item)); break;
                case DetailedDataType.Int32: Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, BitConverter.GetBytes((int)(object)item)); break;
                case DetailedDataType.UInt32: Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, BitConverter.GetBytes((uint)(object)item)); break;
                case DetailedDataType.Int64: Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, BitConverter.GetBytes((long)(object)item)); break;
                case DetailedDataType.UInt64: Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, BitConverter.GetBytes((ulong)(object)item)); break;
                case DetailedDataType.Float: Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, BitConverter.GetBytes((float)(object)item)); break;
                case DetailedDataType.Double: Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, BitConverter.GetBytes((double)(object)item)); break;
                // A bool becomes a single byte.
                case DetailedDataType.Boolean: Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, BitConverter.GetBytes((bool)(object)item)); break;
                // A char becomes two bytes, one UTF-16 code unit.
                case DetailedDataType.Character: Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, BitConverter.GetBytes((char)(object)item)); break;
                case DetailedDataType.PlainString: Unit.Send(messageType, (string)(object)item); break;
                case DetailedDataType.Decimal:
                    // decimal.GetBits returns four ints: the low, middle and high 32 bits of the
                    // 96-bit integer, then the sign and scale. Each is copied to offset 0, 4, 8 or
                    // 12 of a 16-byte buffer. For 1.5m the four values are 15, 0, 0 and 65536,
                    // which is scale 1 stored in bits 16 to 23.
                    int[] bits = decimal.GetBits((decimal)(object)item);
                    byte[] tbytedec = new byte[16];
                    for (int i = 0; i < 4; i++)
                        Array.Copy(BitConverter.GetBytes(bits[i]), 0, tbytedec, i * 4, 4);
                    Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, tbytedec);
                    break;
                // Only Ticks is sent, so the DateTime Kind is not carried.
                case DetailedDataType.DateTime: Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, BitConverter.GetBytes(((DateTime)(object)item).Ticks)); break;
                // Objects sent in JSON style take the string path as Newtonsoft JSON text rather
                // than going through CoreSend as bytes.
                case DetailedDataType.JSONSerialization: Unit.BasicStringSend(DetailedDataType, messageType, JsonConvert.SerializeObject(item)); break;
                // Uses whichever serializer is currently registered process-wide in
                // ExternalBinarySerializationManager.
                case DetailedDataType.BinarySerialization: Unit.CoreSend(BasicDataType.Binary, DetailedDataType, messageType, ExternalBinarySerializationManager.SerializeToBinary(typeof(T), item)); break;
            }
        }
        public ushort MessageType { get; }
        public BasicDataType BasicDataType { get; private set; }
        public DetailedDataType DetailedDataType { get; private set; }
        public IBIDCommunicationUnit Unit { get; }
        public ObjectCommunicationStyle ObjectStyle { get; }

        /// <summary>
        /// T is matched by exact type, so a type such as int? matches no primitive case and falls
        /// through to object serialization. The string case is tagged String, and every other fixed
        /// case is tagged Binary.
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
            // For every remaining type the style decides the encoding: JSON sends text, and Binary
            // sends serialized bytes.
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
                // This is reached only when ObjectStyle holds a value outside JSON and Binary,
                // such as an integer cast to the enum, and the constructor then throws.
                throw new NotSupportedException("The ObjectCommunicationStyle '" + ObjectStyle.ToString() + "' is not supported for type " + typeof(T).FullName);
            }
            
        }

    }
}
