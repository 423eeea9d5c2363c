/*
 * Carries four sub-process status bytes after the common message header. ToByteArray writes the
 * 4-byte process id, the process-type and thread-type bytes, and then each status byte at its
 * ProtocoDefinationVideo index. FromByteArray reads the same positions back and returns a new
 * object.
 */
using System;
using com.clientassist.protocol;

namespace RMClientAssist_MarkRecognition;

public class SubProcessStatusProtocol : ProtocolBase
{
    public byte RCStatus;
    public byte YCStatus;
    public byte VideoStatus;
    public byte MarkerStatus;

    public SubProcessStatusProtocol(int processID, ProcessType processType, ThreadType threadType, 
         byte rcStatus, byte ycStatus, byte videoStatus, byte markerStatus)
        : base(processID, processType, threadType)
    {
        RCStatus = rcStatus;
        YCStatus = ycStatus;
        VideoStatus = videoStatus;
        MarkerStatus = markerStatus;
    }

    public byte[] ToByteArray()
    {
        // The size is the header plus the four LENGTH_*STATUS constants. Each status is written as
        // one byte, so those lengths and the INDEX_* positions must agree, or the writes land
        // outside their slots or outside the array.
        var data = new byte[ProtocoDefinationVideo.LENGTH_PROCESSID + ProtocoDefinationVideo.LENGTH_THREADID * 2 +
                            ProtocoDefinationVideo.LENGTH_RCSTATUS +
                            ProtocoDefinationVideo.LENGTH_YCSTATUS +
                            ProtocoDefinationVideo.LENGTH_VIDEOSTATUS +
                            ProtocoDefinationVideo.LENGTH_MARKERSTATUS];
        BitConverter.GetBytes(ProcessID).CopyTo(data, ProtocoDefinationVideo.INDEX_PROCESSID);
        data[ProtocoDefinationVideo.INDEX_PROCESSTYPE] = (byte)ProcessTYPE;
        data[ProtocoDefinationVideo.INDEX_THREADTYPE] = (byte)ThreadTYPE;
        data[ProtocoDefinationVideo.INDEX_RCSTATUS] = RCStatus;
        data[ProtocoDefinationVideo.INDEX_YCSTATUS] = YCStatus;
        data[ProtocoDefinationVideo.INDEX_VIDEOSTATUS] = VideoStatus;
        data[ProtocoDefinationVideo.INDEX_MARKERSTATUS] = MarkerStatus;
        return data;
    }

    public static SubProcessStatusProtocol FromByteArray(byte[] data)
    {
        var HEADER_LENGTH = ProtocoDefinationVideo.LENGTH_PROCESSID + ProtocoDefinationVideo.LENGTH_THREADID * 2 +
                        ProtocoDefinationVideo.LENGTH_RCSTATUS + ProtocoDefinationVideo.LENGTH_YCSTATUS +
                        ProtocoDefinationVideo.LENGTH_VIDEOSTATUS + ProtocoDefinationVideo.LENGTH_MARKERSTATUS;
        // A buffer shorter than the header plus the four status lengths gives null; longer input
        // is accepted and the extra bytes are ignored.
        if (data.Length < HEADER_LENGTH) return null;
       
        var processID = BitConverter.ToInt32(data, ProtocoDefinationVideo.INDEX_PROCESSID);
        var processType = (ProcessType)data[ProtocoDefinationVideo.INDEX_PROCESSTYPE];
        // The type bytes are cast to enums without range checks, so an unknown value still parses.
        var threadType = (ThreadType)data[ProtocoDefinationVideo.INDEX_THREADTYPE];
        var rcStatus = data[ProtocoDefinationVideo.INDEX_RCSTATUS];
        var ycStatus = data[ProtocoDefinationVideo.INDEX_YCSTATUS];
        var videoStatus = data[ProtocoDefinationVideo.INDEX_VIDEOSTATUS];
        var markerStatus = data[ProtocoDefinationVideo.INDEX_MARKERSTATUS];
        return new SubProcessStatusProtocol(processID, processType, threadType, rcStatus, ycStatus, videoStatus, markerStatus);
    }
}
