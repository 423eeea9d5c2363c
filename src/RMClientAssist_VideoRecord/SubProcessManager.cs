using System;
using com.clientassist.protocol;

namespace RMClientAssist_MarkRecognition;

public class SubProcessStatusProtocol : ProtocolBase
{
    public byte RCStatus;
    public byte YCStatus;
    public byte VideoStatus;
    public byte MarkerStatus;

    public SubProcessStatusProtocol(int processID, ProcessType type1, ThreadType type2, 
         byte rcStatus, byte ycStatus, byte videoStatus, byte markerStatus)
        : base(processID, type1, type2)
    {
        RCStatus = rcStatus;
        YCStatus = ycStatus;
        VideoStatus = videoStatus;
        MarkerStatus = markerStatus;
    }

    public byte[] ToByteArray()
    {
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
        var HEADER_LENGTH = ProtoManager.LENGTH_PROCESSID_VIDEO + ProtoManager.LENGTH_THREADID_VIDEO * 2 +
                        ProtocoDefinationVideo.LENGTH_RCSTATUS + ProtocoDefinationVideo.LENGTH_YCSTATUS +
                        ProtocoDefinationVideo.LENGTH_VIDEOSTATUS + ProtocoDefinationVideo.LENGTH_MARKERSTATUS;
        if (data.Length < HEADER_LENGTH) return null;
       
        var processID = BitConverter.ToInt32(data, ProtoManager.INDEX_PROCESSID_VIDEO);
        var type1 = (ProcessType)data[ProtoManager.INDEX_PROCESSTYPE_VIDEO];
        var type2 = (ThreadType)data[ProtoManager.INDEX_THREADTYPE_VIDEO];
        var rcStatus = data[ProtoManager.INDEX_RCSTATUS];
        var ycStatus = data[ProtoManager.INDEX_YCSTATUS];
        var videoStatus = data[ProtoManager.INDEX_VIDEOSTATUS];
        var markerStatus = data[ProtoManager.INDEX_MARKERSTATUS];
        return new SubProcessStatusProtocol(processID, type1, type2, rcStatus, ycStatus, videoStatus, markerStatus);
    }
}
