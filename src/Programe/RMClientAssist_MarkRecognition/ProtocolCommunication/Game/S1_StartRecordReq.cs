/*
 * Carries a file name in a fixed 520-byte message. ProcessID takes bytes 0–3 and the types take
 * bytes 4–5. The UTF-8 byte length sits as a UInt16 at byte 6, and the name bytes start at byte 8,
 * zero-padded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public class S1_StartRecordReq : ProtocolBase
{
    public String filename;

    UInt16 strlen;

    //该指令用于开启 video 服务中的自动录制
    public S1_StartRecordReq(String _filename) :
        base(0, ProcessType.Daemon, ThreadType.NoUse)
    {
        filename = _filename;
    }

    public byte[] ToByteArray()
    {
        int len = 520;
        byte[] data = new byte[len];
        BitConverter.GetBytes(ProcessID).CopyTo(data, 0);
        data[4] = (byte)ProcessTYPE;
        data[5] = (byte)ThreadTYPE;

        byte[] srcData = Encoding.UTF8.GetBytes(filename);
        // The UTF-8 name must fit in the 512 bytes after offset 8, or Array.Copy throws.
        BitConverter.GetBytes((UInt16)srcData.Length).CopyTo(data, 6);
        Array.Copy(srcData, 0,data, 8, srcData.Length);


        return data;
    }


    public static S1_StartRecordReq FromByteArray(byte[] data)
    {
        int len =520;
        if (data.Length < len)
        {
            return null;
        }

        // The stored length is capped at 512 so the copy cannot run past the buffer. ProcessID and
        // the type bytes are not read back.
        UInt16 strlen = (UInt16)Math.Min(BitConverter.ToUInt16(data, 6), len - 8);

        byte[] desData = new byte[strlen];

        Array.Copy(data, 8, desData, 0, strlen);

        String filename = System.Text.Encoding.UTF8.GetString(desData).TrimEnd('\0');

        return new S1_StartRecordReq(filename);
    }
}
