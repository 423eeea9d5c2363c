/*
 * Carries one status byte, reserve, at byte 6 of an 11-byte message after the ProcessID and type
 * bytes; bytes 7–10 are always zero.
 */
using System;
using System.Collections.Generic;
using System.Text;

public class S1_VideoRecordHeartBeatRsp : ProtocolBase
{
    //切换模式aa,反馈录制操作的执行结果:0x01 成功, 0x00 失败
    public byte reserve;

    public S1_VideoRecordHeartBeatRsp(  byte _reserve) :
        base(0, ProcessType.Daemon, ThreadType.NoUse)
    {
        reserve = _reserve;
    }

    public byte[] ToByteArray()
    {
        int len = 11;
        byte[] data = new byte[len];
        BitConverter.GetBytes(ProcessID).CopyTo(data, 0);

        data[4] = (byte)ProcessTYPE;
        data[5] = (byte)ThreadTYPE;

        data[6] = this.reserve;
        return data;
    }

    public static S1_VideoRecordHeartBeatRsp FromByteArray(byte[] data)
    {
        // Parsing requires all 11 bytes, although only byte 6 is read.
        int len = 11;
        if (data.Length < len)
        {
            return null;
        }


        byte reserve = data[6];
        return new S1_VideoRecordHeartBeatRsp(reserve);
    }
}
