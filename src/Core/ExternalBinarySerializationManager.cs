/*
 * Keeps one process-wide binary serializer that all binary object serialization goes through. The
 * static constructor sets a default based on DataContractSerializer, and registering another
 * serializer replaces it for every later call in the process.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.IO;

namespace RENSAREN.Net.BIDHASP.Core
{
    public interface IExternalBinarySerializer
    {
        byte[] SerializeToBinary(Type type, object item);
        object DeserializeFromBinary(Type type, byte[] data);
    }
    public static class ExternalBinarySerializationManager
    {
        private static IExternalBinarySerializer? _externalBinarySerializer;

        static ExternalBinarySerializationManager()
        {
            _externalBinarySerializer = new NETBinarySerializer(); // Default serializer
        }

        /// <summary>
        /// Null is accepted here, and it makes later serialize and deserialize calls throw
        /// InvalidOperationException.
        /// </summary>
        public static void RegisterExternalBinarySerializer(IExternalBinarySerializer externalBinarySerializer)
        {
            _externalBinarySerializer = externalBinarySerializer;
        }
        public static byte[] SerializeToBinary(Type type, object item)
        {
            if (_externalBinarySerializer == null)
                throw new InvalidOperationException("No external binary serializer registered.");
            return _externalBinarySerializer.SerializeToBinary(type, item);
        }
        public static object DeserializeFromBinary(Type type, byte[] data)
        {
            if (_externalBinarySerializer == null)
                throw new InvalidOperationException("No external binary serializer registered.");
            return _externalBinarySerializer.DeserializeFromBinary(type, data);
        }

    }

    /// <summary>
    /// Writes the object as binary XML with DataContractSerializer, so the type must be one that
    /// serializer can handle and both ends must use the same type.
    /// </summary>
    public class NETBinarySerializer : IExternalBinarySerializer
    {
        public byte[] SerializeToBinary(Type type, object item)
        {
            var serializer = new DataContractSerializer(type);
            using (var ms = new MemoryStream())
            {
                using (var writer = XmlDictionaryWriter.CreateBinaryWriter(ms))
                {
                    serializer.WriteObject(writer, item);
                    writer.Flush();
                }
                // The writer is flushed and disposed before ToArray runs, so every byte it
                // buffered is already in the stream.
                return ms.ToArray();
            }
        }
        public object DeserializeFromBinary(Type type, byte[] data)
        {
            var serializer = new DataContractSerializer(type);
            using (var ms = new MemoryStream(data))
            using (var reader = XmlDictionaryReader.CreateBinaryReader(ms, XmlDictionaryReaderQuotas.Max))
            {
                // Max quotas lift the reader's size and depth limits for the incoming data.
                return serializer.ReadObject(reader);
            }
        }

    }
}
