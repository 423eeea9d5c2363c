/*
 * Reports decode_status and videorate in an 11-byte message. ProcessID takes bytes 0–3 and the
 * types take 4–5. decode_status is byte 6, and videorate is a UInt32 in bytes 7–10 in the
 * machine's byte order.
 */
using System;
using System.Collections.Generic;
using System.Text;

public class S1_Video2025Satus : ProtocolBase
{
    public byte decode_status;
    /// <summary>
    /// 2025年Video端的的实时码率10KB
    /// </summary>
    public UInt32 videorate;

    public S1_Video2025Satus() : 
    base(0, ProcessType.Daemon, ThreadType.NoUse)
    {
    }

    public byte[] ToByteArray()
    {
        int len = 11;
        byte[] data = new byte[len];
        BitConverter.GetBytes(ProcessID).CopyTo(data, 0);
        data[4] = (byte)ProcessTYPE;
        data[5] = (byte)ThreadTYPE;
        data[6] = this.decode_status;
        BitConverter.GetBytes(this.videorate).CopyTo(data, 7);
        return data;
    }

    public static S1_Video2025Satus FromByteArray(byte[] data)
    {
        int len = 11;
        if (data.Length < len)
        {
            return null;
        }

        // Only the payload is read; the rebuilt object gets ProcessID 0 and the Daemon and NoUse
        // types from its constructor.
        byte decode_status = data[6];
        UInt32 videorate = BitConverter.ToUInt32(data, 7);
        return new S1_Video2025Satus() { videorate = videorate, decode_status = decode_status };
    }
}
