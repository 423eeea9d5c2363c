/*
 * Defines two messages that share the common header: a process id written with BitConverter at
 * INDEX_PROCESSID, then a process-type byte and a thread-type byte, all placed by
 * ProtocoDefinationVideo constants. TCVersionProtocol adds one version byte, and
 * SerialPortDataSpeed adds six 16-bit counters and an error byte. Each ToByteArray allocates
 * exactly the header plus its own fields, and the matching FromByteArray rebuilds the object from
 * the same offsets. Any change to a field's index or size therefore has to be made on both sides.
 */
using com.clientassist.protocol;

namespace RMClientAssist_MarkRecognition;

//添加版本协议
public class TCVersionProtocol : ProtocolBase
{
    public byte tc_version;
    public TCVersionProtocol(int processID, ProcessType processType, ThreadType threadType, byte _tc_version) : base(processID, processType, threadType)
    {
        tc_version = _tc_version;
    }

    public byte[] ToByteArray()
    {
        // The buffer is the header plus a single byte for the version. The version goes right
        // after the thread-type byte, so INDEX_THREADTYPE must be the last header byte for it to
        // land in the allocated slot.
        var data = new byte[ProtocoDefinationVideo.LENGTH_PROCESSID + ProtocoDefinationVideo.LENGTH_THREADID * 2 +
                            1];
        BitConverter.GetBytes(ProcessID).CopyTo(data, ProtocoDefinationVideo.INDEX_PROCESSID);
        data[ProtocoDefinationVideo.INDEX_PROCESSTYPE] = (byte)ProcessTYPE;
        data[ProtocoDefinationVideo.INDEX_THREADTYPE] = (byte)ThreadTYPE;
        data[ProtocoDefinationVideo.INDEX_THREADTYPE + 1] = tc_version;
        return data;
    }

    public static TCVersionProtocol FromByteArray(byte[] data)
    {
        var HEADER_LENGTH = ProtocoDefinationVideo.LENGTH_PROCESSID + ProtocoDefinationVideo.LENGTH_THREADID * 2 + 1;
        // Shorter input gives null instead of an exception; longer input is accepted and bytes
        // past the version are ignored. The enum casts below do not check that the bytes are
        // defined values.
        if (data.Length < HEADER_LENGTH) return null;

        var processID = BitConverter.ToInt32(data, ProtocoDefinationVideo.INDEX_PROCESSID);
        var processType = (ProcessType)data[ProtocoDefinationVideo.INDEX_PROCESSTYPE];
        var threadType = (ThreadType)data[ProtocoDefinationVideo.INDEX_THREADTYPE];
        var tc_version = data[ProtocoDefinationVideo.INDEX_THREADTYPE + 1];

        return new TCVersionProtocol(processID, processType, threadType, tc_version);
    }
}

public class SerialPortDataSpeed : ProtocolBase
{

    public UInt16 tc2pc;
    public UInt16 pc2tc;
    public UInt16 ccs2pc;
    public UInt16 pc2ccs;
    public UInt16 rc2pc;
    public UInt16 pc2rc;
    public byte ccs2pc_error;

    public SerialPortDataSpeed(int processID, ProcessType processType, ThreadType threadType, 
        UInt16 _tc2pc,UInt16 _pc2tc, UInt16 _ccs2pc, UInt16 _pc2ccs, UInt16 _rc2pc,
        UInt16 _pc2rc, byte _ccs2pc_error)
        : base(processID, processType, threadType)
    {
        tc2pc = _tc2pc;
        pc2tc = _pc2tc;
        ccs2pc = _ccs2pc;
        pc2ccs = _pc2ccs;
        rc2pc = _rc2pc;
        pc2rc = _pc2rc;
        ccs2pc_error = _ccs2pc_error;
    }

    public byte[] ToByteArray()
    {
        // The buffer is the header plus 13 bytes: six UInt16 counters at 2 bytes each and the
        // one-byte error flag. Every INDEX_MONITOR_* offset must fall inside this size.
        var data = new byte[ProtocoDefinationVideo.LENGTH_PROCESSID + ProtocoDefinationVideo.LENGTH_THREADID * 2 +
           2 + 2 + 2 + 2 + 2 + 2 + 1];
        BitConverter.GetBytes(ProcessID).CopyTo(data, ProtocoDefinationVideo.INDEX_PROCESSID);
        data[ProtocoDefinationVideo.INDEX_PROCESSTYPE] = (byte)ProcessTYPE;
        data[ProtocoDefinationVideo.INDEX_THREADTYPE] = (byte)ThreadTYPE;

        // BitConverter writes each counter in the machine's byte order and FromByteArray reads it
        // back the same way, so both ends must share that order.
        BitConverter.GetBytes(tc2pc).CopyTo(data, ProtocoDefinationVideo.INDEX_MONITOR_TC2PC);
        BitConverter.GetBytes(pc2tc).CopyTo(data, ProtocoDefinationVideo.INDEX_MONITOR_PC2TC);
        BitConverter.GetBytes(ccs2pc).CopyTo(data, ProtocoDefinationVideo.INDEX_MONITOR_CCS2PC);
        BitConverter.GetBytes(pc2ccs).CopyTo(data, ProtocoDefinationVideo.INDEX_MONITOR_PC2CCS);
        BitConverter.GetBytes(rc2pc).CopyTo(data, ProtocoDefinationVideo.INDEX_MONITOR_RC2PC);
        BitConverter.GetBytes(pc2rc).CopyTo(data, ProtocoDefinationVideo.INDEX_MONITOR_PC2RC);

        data[ProtocoDefinationVideo.INDEX_MONITOR_CCS2PC_ERROR] = ccs2pc_error;
        return data;
    }

    public static SerialPortDataSpeed FromByteArray(byte[] data)
    {
        var HEADER_LENGTH = ProtocoDefinationVideo.LENGTH_PROCESSID + ProtocoDefinationVideo.LENGTH_THREADID * 2 +
           2 + 2 + 2 + 2 + 2 + 2 + 1;
        // Uses the same 13-byte tail size as ToByteArray; a shorter buffer gives null.
        if (data.Length < HEADER_LENGTH)
            return null;
 
        var processID = BitConverter.ToInt32(data, ProtocoDefinationVideo.INDEX_PROCESSID);
        var processType = (ProcessType)data[ProtocoDefinationVideo.INDEX_PROCESSTYPE];
        var threadType = (ThreadType)data[ProtocoDefinationVideo.INDEX_THREADTYPE];

        var tc2pc = BitConverter.ToUInt16(data, ProtocoDefinationVideo.INDEX_MONITOR_TC2PC);
        var pc2tc = BitConverter.ToUInt16(data, ProtocoDefinationVideo.INDEX_MONITOR_PC2TC);
        var ccs2pc = BitConverter.ToUInt16(data, ProtocoDefinationVideo.INDEX_MONITOR_CCS2PC);
        var pc2ccs = BitConverter.ToUInt16(data, ProtocoDefinationVideo.INDEX_MONITOR_PC2CCS);
        var rc2pc = BitConverter.ToUInt16(data, ProtocoDefinationVideo.INDEX_MONITOR_RC2PC);
        var pc2rc = BitConverter.ToUInt16(data, ProtocoDefinationVideo.INDEX_MONITOR_PC2RC);

        var error = data[ProtocoDefinationVideo.INDEX_MONITOR_CCS2PC_ERROR];
        return new SerialPortDataSpeed(processID, processType, threadType, tc2pc, pc2tc, ccs2pc, pc2ccs, rc2pc, pc2rc, error);
    }
}
