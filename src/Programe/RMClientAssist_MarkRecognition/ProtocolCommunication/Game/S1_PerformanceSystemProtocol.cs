/*
 * Carries a one-byte isCCValid flag in a 7-byte message. ProcessID takes bytes 0–3 in the
 * machine's byte order, the process and thread types take bytes 4 and 5, and the flag takes byte
 * 6.
 */
using System;
using System.Collections.Generic;
using System.Text;

public class S1_PerformanceSystemProtocol : ProtocolBase
{
    public byte isCCValid;

    public S1_PerformanceSystemProtocol(int _processID, byte _isCCValid):
    base(_processID, ProcessType.SerialPort, ThreadType.CustomController)
    {
        isCCValid = _isCCValid;
    }

    public byte[] ToByteArray()
    {
        int len = 7;
        byte[] data = new byte[len];
        BitConverter.GetBytes(ProcessID).CopyTo(data, 0);
        data[4] = (byte)ProcessTYPE;
        data[5] = (byte)ThreadTYPE;
        data[6] = this.isCCValid;
        return data;
    }

    public static S1_PerformanceSystemProtocol FromByteArray(byte[] data)
    {
        int len = 7;
        if (data.Length < len)
        {
            return null;
        }
        // Bytes 4 and 5 are not read, because the constructor passes fixed SerialPort and
        // CustomController types instead.
        int ProcessID = BitConverter.ToInt32(data, 0);
        byte isCCValid = data[6];
        return new S1_PerformanceSystemProtocol(ProcessID, isCCValid);

    }

    
}
