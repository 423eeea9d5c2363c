/*
 * Carries recording state in a 12-byte message. ProcessID takes bytes 0–3 and the types take 4–5.
 * recording is byte 6, timecount is an Int32 in bytes 7–10, and globalRecording is byte 11.
 */
using System;
using System.Collections.Generic;
using System.Text;

public class S1_VideoRecordHeartBeatReq : ProtocolBase
{
    //0- 未录制 1- 录制中
    public byte recording;
    //单位：秒
    public int timecount;
    public byte globalRecording;

    public S1_VideoRecordHeartBeatReq(byte _recording, int _timecount, byte _globalRecording) :
        base(0, ProcessType.Daemon, ThreadType.NoUse)
    {
        recording = _recording;
        timecount = _timecount;
        globalRecording = _globalRecording;
    }

    public byte[] ToByteArray()
    {
        int len = 12;
        byte[] data = new byte[len];
        BitConverter.GetBytes(ProcessID).CopyTo(data, 0);

        // Byte 4 is always the Daemon value, written from the enum constant rather than from
        // ProcessTYPE.
        data[4] = (byte)ProcessType.Daemon;
        data[5] = (byte)ThreadTYPE;

        data[6] = this.recording;
        BitConverter.GetBytes(this.timecount).CopyTo(data, 7);
        data[11] = this.globalRecording;
        return data;
    }

    public static S1_VideoRecordHeartBeatReq FromByteArray(byte[] data)
    {
        int len = 12;
        if (data.Length < len)
        {
            return null;
        }

        byte recording = data[6];
        // timecount is read in the machine's byte order, matching BitConverter.GetBytes in
        // ToByteArray; ProcessID is not read back.
        int timecount = BitConverter.ToInt32(data, 7);
        byte globalRecording = data[11];

        return new S1_VideoRecordHeartBeatReq(recording, timecount, globalRecording);
    }
}
