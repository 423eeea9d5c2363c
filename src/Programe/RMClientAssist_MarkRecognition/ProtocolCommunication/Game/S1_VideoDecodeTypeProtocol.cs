/*
 * Carries a one-byte decodeType in the same 7-byte layout as S1_PerformanceSystemProtocol, with
 * fixed SerialPort and Video2025Port types passed to the base.
 */
using System;
using System.Collections.Generic;
using System.Text;

public class S1_VideoDecodeTypeProtocol : ProtocolBase
{
    public byte decodeType;

    public S1_VideoDecodeTypeProtocol(int _processID, byte _decodeType):
    base(_processID, ProcessType.SerialPort, ThreadType.Video2025Port)
    {
        decodeType = _decodeType;
    }

    public byte[] ToByteArray()
    {
        int len = 7;
        byte[] data = new byte[len];
        BitConverter.GetBytes(ProcessID).CopyTo(data, 0);
        data[4] = (byte)ProcessTYPE;
        data[5] = (byte)ThreadTYPE;
        data[6] = this.decodeType;
        return data;
    }

    public static S1_VideoDecodeTypeProtocol FromByteArray(byte[] data)
    {
        int len = 7;
        if (data.Length < len)
        {
            return null;
        }
        // ProcessID and byte 6 are read back, while bytes 4–5 are ignored because the constructor
        // supplies the types.
        int ProcessID = BitConverter.ToInt32(data, 0);
        byte decodeType = data[6];
        return new S1_VideoDecodeTypeProtocol(ProcessID, decodeType);

    }

    
}
