/*
 * Serializes a type, timestamp, length and value record with BinaryWriter in little-endian order:
 * 2 + 8 + 4 bytes of header, then the value, so a 5-byte value gives 19 bytes. FromByteArray reads
 * the fields back in the same order.
 */
namespace RMClientAssist_MarkRecognition;

using System.IO;

public class TTLVMessage
{
    public ushort Type { get; set; }
    public long Timestamp { get; set; }
    public int Length { get; set; }
    public byte[] Value { get; set; }

    public TTLVMessage(ushort type, long timestamp, byte[] value)
    {
        Type = type;
        Timestamp = timestamp;
        Value = value;
        // Length is fixed from value here; setting Value later does not update it.
        Length = value.Length;
    }

    public TTLVMessage() { }

    public byte[] ToByteArray()
    {
        using (var ms = new MemoryStream())
        {
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(Type);
                writer.Write(Timestamp);
                writer.Write(Length);
                writer.Write(Value);
                return ms.ToArray();
            }
        }
    }

    public static TTLVMessage FromByteArray(byte[] data)
    {
        var message = new TTLVMessage();
        using (var ms = new MemoryStream(data))
        {
            using (var reader = new BinaryReader(ms))
            {
                message.Type = reader.ReadUInt16();
                message.Timestamp = reader.ReadInt64();
                message.Length = reader.ReadInt32();
                // A truncated header throws EndOfStreamException, but a short value just yields
                // fewer bytes than Length.
                message.Value = reader.ReadBytes(message.Length);
            }
        }
        return message;
    }
}
