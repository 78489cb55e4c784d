namespace RENSAREN.Net.BIDHASP.Core;

using System;
using System.Buffers.Binary;

/// <summary>
/// One wire frame: a 12-byte header, Id (4 bytes), MessageType (2 bytes), BasicDataType (1 byte),
/// DetailedDataType (1 byte), PayloadSize (4 bytes), followed by the payload itself.
/// </summary>
public class TransactedData
{
    private const int PayloadSizeOffset = 8;

    public int Id { get; set; }
    public ushort MessageType { get; set; }
    public BasicDataType BasicDataType { get; set; }
    public DetailedDataType DetailedDataType { get; set; }
    public uint PacketSize { get; set; }
    public byte[] Data { get; set; } = [];

    /// <summary>
    /// Packs the header and the payload into one frame; the size field is written from PacketSize.
    /// </summary>
    public byte[] ToByteArray()
    {
        using MemoryStream ms = new();
        using BinaryWriter bw = new(ms);

        bw.Write(Id);
        bw.Write(MessageType);
        bw.Write((byte)BasicDataType);
        bw.Write((byte)DetailedDataType);
        bw.Write(PacketSize);
        bw.Write(Data);
        bw.Flush();

        return ms.ToArray();
    }

    /// <summary>
    /// Reads a complete frame; the payload is the PayloadSize bytes that follow the header.
    /// </summary>
    public static TransactedData FromByteArray(byte[] frame)
    {
        using BinaryReader br = new(new MemoryStream(frame));

        TransactedData transactedData = new()
        {
            Id = br.ReadInt32(),
            MessageType = br.ReadUInt16(),
            BasicDataType = (BasicDataType)br.ReadByte(),
            DetailedDataType = (DetailedDataType)br.ReadByte(),
            PacketSize = br.ReadUInt32()
        };
        transactedData.Data = br.ReadBytes((int)transactedData.PacketSize);

        return transactedData;
    }

    /// <summary>
    /// Reads the payload size field of a received header, little-endian as BinaryWriter wrote it.
    /// </summary>
    public static uint GetHeaderPayloadSize(byte[] header)
    {
        return BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(PayloadSizeOffset));
    }
}
