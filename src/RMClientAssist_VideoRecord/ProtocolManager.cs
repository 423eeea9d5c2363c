/*
 * Defines the binary messages exchanged between the client processes. ProtocolBase carries the
 * sender identity. Each subclass has a ToByteArray that writes a 4-byte process id, a process-type
 * byte and a thread-type byte at ProtocolDefinition offsets, followed by its own fields, and a
 * static FromByteArray that reads the same offsets back. Parsers return null on a buffer that is
 * too short instead of throwing. The heartbeat and data messages also reject a buffer whose length
 * differs from the expected one. MarkerInfoProtocol takes its offsets from ProtocoDefinationVideo
 * rather than ProtocolDefinition.
 */
using System;
using RMClientAssist_MarkRecognition;

namespace com.clientassist.protocol
{
    /// <summary>
    /// Holds the identity every message starts with; the properties are get-only, so a message's
    /// sender fields are fixed once it is built.
    /// </summary>
    public abstract class ProtocolBase
    {
        public int ProcessID { get; }
        public ProcessType ProcessTYPE { get; }

        public ThreadType ThreadTYPE { get; }


        protected ProtocolBase(int processID, ProcessType processType, ThreadType threadType)
        {
            ProcessID = processID;
            ProcessTYPE = processType;
            ThreadTYPE = threadType;
        }


    }


    /// <summary>
    /// 心跳协议
    /// </summary>
    public class HeartbeatProtocol : ProtocolBase
    {

        public HeartbeatProtocol(int processID, ProcessType processType, ThreadType threadType)
            : base(processID, processType, threadType)
        {

        }

        /// <summary>
        /// Writes only the header, since a heartbeat carries no payload.
        /// </summary>
        public byte[] ToByteArray()
        {

            // The buffer is one process-id field plus two single-byte type fields, the latter
            // counted with LENGTH_THREADID.
            var data = new byte[ProtocolDefinition.LENGTH_PROCESSID+ ProtocolDefinition.LENGTH_THREADID *2];
            BitConverter.GetBytes(ProcessID).CopyTo(data, ProtocolDefinition.INDEX_PROCESSID);
            data[ProtocolDefinition.INDEX_PROCESSTYPE] = (byte)ProcessTYPE;
            data[ProtocolDefinition.INDEX_THREADTYPE] = (byte)ThreadTYPE;
            return data;
        }

        public static HeartbeatProtocol FromByteArray(byte[] data)
        {
            // Requires an exact size, so a heartbeat with trailing bytes gives null, unlike the
            // other parsers here, which accept longer input.
            if (data.Length != ProtocolDefinition.LENGTH_PROCESSID + ProtocolDefinition.LENGTH_THREADID * 2) return null;
            var processID = BitConverter.ToInt32(data, ProtocolDefinition.INDEX_PROCESSID);
            // The type bytes are cast to the enums without checking that they name defined values.
            var processType = (ProcessType)data[ProtocolDefinition.INDEX_PROCESSTYPE];
            var threadType = (ThreadType)data[ProtocolDefinition.INDEX_THREADTYPE];
            return new HeartbeatProtocol( processID, processType,threadType );
        }
    

    }


    /// <summary>
    /// 数据协议
    /// </summary>
    public class DataProtocol : ProtocolBase
    {
        /// <summary>
        /// Taken from datas.Length at construction and written as the length prefix; it is not
        /// updated afterwards.
        /// </summary>
        public int DatasLength { get; }
        public byte[] Datas { get; }

        /// <summary>
        /// The array is kept by reference, not copied, so later writes by the caller change the
        /// payload; a null array throws at datas.Length.
        /// </summary>
        public DataProtocol(int processID, ProcessType processType, ThreadType threadType, byte[] datas)
            : base(processID, processType, threadType)
        {
            Datas = datas;
            DatasLength = datas.Length;
        }

        public byte[] ToByteArray()
        {

            // The buffer is the header, then a LENGTH_DATA-sized length prefix, then the payload
            // bytes; for example, a 10-byte payload yields the header size plus LENGTH_DATA plus
            // 10.
            var data = new byte[ProtocolDefinition.LENGTH_PROCESSID + ProtocolDefinition.LENGTH_THREADID * 2 + ProtocolDefinition.LENGTH_DATA+Datas.Length];
            BitConverter.GetBytes(ProcessID).CopyTo(data, ProtocolDefinition.INDEX_PROCESSID);
            data[ProtocolDefinition.INDEX_PROCESSTYPE] = (byte)ProcessTYPE;
            data[ProtocolDefinition.INDEX_THREADTYPE] = (byte)ThreadTYPE;
            BitConverter.GetBytes(DatasLength).CopyTo(data, ProtocolDefinition.INDEX_DATALENGTH);
            Array.Copy(Datas, 0, data, ProtocolDefinition.INDEX_DATA, Datas.Length);
            return data;

        }

        public static DataProtocol FromByteArray(byte[] data)
        {
            var HEADER_LENGTH = ProtocolDefinition.LENGTH_PROCESSID + ProtocolDefinition.LENGTH_THREADID * 2 + ProtocolDefinition.LENGTH_DATA;
            if (data.Length < HEADER_LENGTH) return null;

            var processID = BitConverter.ToInt32(data, ProtocolDefinition.INDEX_PROCESSID);
            var processType = (ProcessType)data[ProtocolDefinition.INDEX_PROCESSTYPE];
            var threadType = (ThreadType)data[ProtocolDefinition.INDEX_THREADTYPE];
            // The declared length drives both checks below. Zero or negative gives null, and the
            // buffer must be exactly the header plus that length, so a truncated or padded frame
            // is rejected rather than partly read.
            var length = BitConverter.ToInt32(data, ProtocolDefinition.INDEX_DATALENGTH);
            if (length <= 0) return null;
            if (data.Length != HEADER_LENGTH + length) return null;
            var messageData = new byte[length];
            // The payload is read from HEADER_LENGTH, while ToByteArray writes it at INDEX_DATA,
            // so the two values have to be equal for a round trip.
            Array.Copy(data, HEADER_LENGTH, messageData, 0, length);
            return new DataProtocol(processID, processType, threadType, messageData );
        }



    }


    /// <summary>
    /// 检测端口连接协议
    /// </summary>
    public class PortStatusProtocol : ProtocolBase
    {
        /// <summary>
        /// Mutable 32-bit status, written whole at INDEX_PORTSTATUS.
        /// </summary>
        public int Status;

        public PortStatusProtocol(int processID, ProcessType processType, ThreadType threadType, int status)
            : base(processID, processType, threadType)
        {
            Status = status;
        }

        public byte[] ToByteArray()
        {

            var data = new byte[ProtocolDefinition.LENGTH_PROCESSID + ProtocolDefinition.LENGTH_THREADID * 2 + ProtocolDefinition.LENGTH_STATUS];
            BitConverter.GetBytes(ProcessID).CopyTo(data, ProtocolDefinition.INDEX_PROCESSID);
            data[ProtocolDefinition.INDEX_PROCESSTYPE] = (byte)ProcessTYPE;
            data[ProtocolDefinition.INDEX_THREADTYPE] = (byte)ThreadTYPE;
            // Status is written as a 4-byte int in machine byte order.
            BitConverter.GetBytes(Status).CopyTo(data, ProtocolDefinition.INDEX_PORTSTATUS);
            return data;
        }

        public static PortStatusProtocol FromByteArray(byte[] data)
        {
            var HEADER_LENGTH = ProtocolDefinition.LENGTH_PROCESSID + ProtocolDefinition.LENGTH_THREADID * 2 + ProtocolDefinition.LENGTH_STATUS;
            // A buffer shorter than the header plus LENGTH_STATUS gives null; extra bytes are
            // ignored.
            if (data.Length < HEADER_LENGTH) return null;
            var processID = BitConverter.ToInt32(data, ProtocolDefinition.INDEX_PROCESSID);
            var processType = (ProcessType)data[ProtocolDefinition.INDEX_PROCESSTYPE];
            var threadType = (ThreadType)data[ProtocolDefinition.INDEX_THREADTYPE];
            // Although stored in a variable called length, this value is the 4-byte status and is
            // passed as the status argument.
            var length = BitConverter.ToInt32(data, ProtocolDefinition.INDEX_PORTSTATUS);
            return new PortStatusProtocol(processID, processType, threadType, length);
        }


    }

    /// <summary>
    /// 客户端连接状态
    /// </summary>
    public class ClientStatusProtocol : ProtocolBase
    {
        public int teamid;
        public int clientid;
        public byte loginstatus;
        public string serverIp;

        public ClientStatusProtocol(int processID, ProcessType processType, ThreadType threadType, int _teamid, int _clientid, byte _loginstatus, string _serverIp)
            : base(processID, processType, threadType)
        {
            teamid = _teamid;
            clientid = _clientid;
            loginstatus = _loginstatus;
            serverIp = _serverIp;
        }

        public byte[] ToByteArray()
        {

            // The buffer is the header, two 4-byte ids, one login byte and a fixed LENGTH_SERVERIP
            // block for the address.
            var data = new byte[ProtocolDefinition.LENGTH_PROCESSID + ProtocolDefinition.LENGTH_THREADID * 2 +
                                sizeof(int) + sizeof(int) + sizeof(byte)+ ProtocolDefinition.LENGTH_SERVERIP];
            BitConverter.GetBytes(ProcessID).CopyTo(data, ProtocolDefinition.INDEX_PROCESSID);
            data[ProtocolDefinition.INDEX_PROCESSTYPE] = (byte)ProcessTYPE;
            data[ProtocolDefinition.INDEX_THREADTYPE] = (byte)ThreadTYPE;

            BitConverter.GetBytes(teamid).CopyTo(data, ProtocolDefinition.INDEX_TEAMID);
            BitConverter.GetBytes(clientid).CopyTo(data, ProtocolDefinition.INDEX_CLIENTID);
            data[ProtocolDefinition.INDEX_LOGINSTATUS] = loginstatus;

            // The address is ASCII-encoded, so any non-ASCII character becomes '?', and padded
            // with '\0' to LENGTH_SERVERIP. PadRight never shortens, so serverIp must be no longer
            // than LENGTH_SERVERIP to fit the block, and a null serverIp throws.
            System.Text.Encoding.ASCII.GetBytes(serverIp.PadRight(ProtocolDefinition.LENGTH_SERVERIP, '\0')).CopyTo(data, ProtocolDefinition.INDEX_SERVERIP);

            return data;
        }

        public static ClientStatusProtocol FromByteArray(byte[] data)
        {
            var HEADER_LENGTH = ProtocolDefinition.LENGTH_PROCESSID + ProtocolDefinition.LENGTH_THREADID * 2 +
                       sizeof(int) + sizeof(int) + sizeof(byte) + ProtocolDefinition.LENGTH_SERVERIP;
            // Checks only the minimum size; the ids, status and address are read from their fixed
            // offsets regardless of trailing bytes.
            if (data.Length < HEADER_LENGTH) return null;
            var processID = BitConverter.ToInt32(data, ProtocolDefinition.INDEX_PROCESSID);
            var processType = (ProcessType)data[ProtocolDefinition.INDEX_PROCESSTYPE];
            var threadType = (ThreadType)data[ProtocolDefinition.INDEX_THREADTYPE];
            var _teamid = BitConverter.ToInt32(data, ProtocolDefinition.INDEX_TEAMID);
            var _clientid = BitConverter.ToInt32(data, ProtocolDefinition.INDEX_CLIENTID);
            var _loginstatus = data[ProtocolDefinition.INDEX_LOGINSTATUS];
            // Reads the whole fixed block and trims '\0' from both ends, which removes the padding
            // ToByteArray added; an 8-character value padded to the block comes back as those 8
            // characters.
            var _serverIp = System.Text.Encoding.ASCII.GetString(data, ProtocolDefinition.INDEX_SERVERIP, ProtocolDefinition.LENGTH_SERVERIP).Trim('\0');
            return new ClientStatusProtocol(processID, processType, threadType, _teamid, _clientid, _loginstatus, _serverIp);
        }


    }

    /// <summary>
    /// 客户端主动关闭
    /// </summary>
    public class ClientCloseProtocol : ProtocolBase
    {

        /// <summary>
        /// Two ints and a byte, carried at INDEX_data1, INDEX_data2 and INDEX_data3 and returned
        /// unchanged by FromByteArray.
        /// </summary>
        public int res1;
        public int res2;
        public byte res3;
        public ClientCloseProtocol(int processID, ProcessType processType, ThreadType threadType, int _res1, int _res2, byte _res3)
            : base(processID, processType, threadType)
        {
            res1 = _res1;
            res2 = _res2;
            res3 = _res3;
        }

        public byte[] ToByteArray()
        {

            var data = new byte[ProtocolDefinition.LENGTH_PROCESSID + ProtocolDefinition.LENGTH_THREADID * 2 +
                                sizeof(int) + sizeof(int)+sizeof(byte)];
            BitConverter.GetBytes(ProcessID).CopyTo(data, ProtocolDefinition.INDEX_PROCESSID);
            data[ProtocolDefinition.INDEX_PROCESSTYPE] = (byte)ProcessTYPE;
            data[ProtocolDefinition.INDEX_THREADTYPE] = (byte)ThreadTYPE;
            // These offsets must lie inside the 9 bytes (4 + 4 + 1) added after the header.
            BitConverter.GetBytes(res1).CopyTo(data, ProtocolDefinition.INDEX_data1);
            BitConverter.GetBytes(res2).CopyTo(data, ProtocolDefinition.INDEX_data2);
            data[ProtocolDefinition.INDEX_data3] = res3;
            return data;
        }

        public static ClientCloseProtocol FromByteArray(byte[] data)
        {
            var HEADER_LENGTH = ProtocolDefinition.LENGTH_PROCESSID + ProtocolDefinition.LENGTH_THREADID * 2 +
                       sizeof(int) + sizeof(int) + sizeof(byte);
            if (data.Length < HEADER_LENGTH) return null;
            var processID = BitConverter.ToInt32(data, ProtocolDefinition.INDEX_PROCESSID);
            var processType = (ProcessType)data[ProtocolDefinition.INDEX_PROCESSTYPE];
            var threadType = (ThreadType)data[ProtocolDefinition.INDEX_THREADTYPE];
            var _res1 = BitConverter.ToInt32(data, ProtocolDefinition.INDEX_data1);
            var _res2 = BitConverter.ToInt32(data, ProtocolDefinition.INDEX_data2);
            var _res3 = data[ProtocolDefinition.INDEX_data3];
            return new ClientCloseProtocol(processID, processType, threadType, _res1, _res2, _res3);
        }
    }

    /// <summary>
    /// 标记点识别实时数据
    /// </summary>
    public class MarkerInfoProtocol : ProtocolBase
    {
        /// <summary>
        /// Stored by reference; ToByteArray reads its fields at serialization time, so changes made
        /// to the object before then are sent.
        /// </summary>
        public MarkDetectResult markerInfo;
        public MarkerInfoProtocol(int processID, ProcessType processType, ThreadType threadType, MarkDetectResult info)
            : base(processID, processType, threadType)
        {
            markerInfo = info;
        }

        public byte[] ToByteArray()
        {

            // The payload is 7 floats (28 bytes), the 16-float matrix (64 bytes), a color byte and
            // two ushorts (4 bytes): 97 bytes, the same as MarkDetectResult's packed fields.
            var data = new byte[ProtocoDefinationVideo.LENGTH_PROCESSID + ProtocoDefinationVideo.LENGTH_THREADID * 2 +
                                sizeof(float) +sizeof(float) + sizeof(float) + sizeof(float) + 
                                sizeof(float) + sizeof(float) + sizeof(float) + sizeof(float) * 16 +
                                sizeof(byte)+sizeof(ushort)+ sizeof(ushort)];
            BitConverter.GetBytes(ProcessID).CopyTo(data, ProtocoDefinationVideo.INDEX_PROCESSID);
            data[ProtocoDefinationVideo.INDEX_PROCESSTYPE] = (byte)ProcessTYPE;
            data[ProtocoDefinationVideo.INDEX_THREADTYPE] = (byte)ThreadTYPE;

            BitConverter.GetBytes(markerInfo.x).CopyTo(data, ProtocoDefinationVideo.INDEX_X);
            BitConverter.GetBytes(markerInfo.y).CopyTo(data, ProtocoDefinationVideo.INDEX_Y);
            BitConverter.GetBytes(markerInfo.w).CopyTo(data, ProtocoDefinationVideo.INDEX_W);
            BitConverter.GetBytes(markerInfo.h).CopyTo(data, ProtocoDefinationVideo.INDEX_H);
            BitConverter.GetBytes(markerInfo.pitch).CopyTo(data, ProtocoDefinationVideo.INDEX_PITCH);
            BitConverter.GetBytes(markerInfo.yaw).CopyTo(data, ProtocoDefinationVideo.INDEX_YAW);
            BitConverter.GetBytes(markerInfo.roll).CopyTo(data, ProtocoDefinationVideo.INDEX_ROLL);
            // T44_c2m must hold at least 16 values or indexing throws; each float takes 4 bytes,
            // so element 3 lands at INDEX_T44_C2M + 12.
            for (int i = 0; i < 16; i++)
                BitConverter.GetBytes(markerInfo.T44_c2m[i]).CopyTo(data, ProtocoDefinationVideo.INDEX_T44_C2M + 4 * i);

            // color is one byte and marker_id and distance are two bytes each, matching the
            // sizeof(byte) and sizeof(ushort) terms in the allocation.
            data[ProtocoDefinationVideo.INDEX_COLOR] = markerInfo.color;
            BitConverter.GetBytes(markerInfo.marker_id).CopyTo(data, ProtocoDefinationVideo.INDEX_MARK_ID);
            BitConverter.GetBytes(markerInfo.distance).CopyTo(data, ProtocoDefinationVideo.INDEX_MARK_DISTANCE);

            return data;
        }

        public static MarkerInfoProtocol FromByteArray(byte[] data)
        {
            var HEADER_LENGTH = ProtocoDefinationVideo.LENGTH_PROCESSID + ProtocoDefinationVideo.LENGTH_THREADID * 2 +
                                sizeof(float) + sizeof(float) + sizeof(float) + sizeof(float) +
                                sizeof(float) + sizeof(float) + sizeof(float) + sizeof(float) * 16 +
                                sizeof(byte) + sizeof(ushort) + sizeof(ushort);
            // Only a minimum length is checked; bytes past the distance field are ignored.
            if (data.Length < HEADER_LENGTH) return null;
            var processID = BitConverter.ToInt32(data, ProtocoDefinationVideo.INDEX_PROCESSID);
            var processType = (ProcessType)data[ProtocoDefinationVideo.INDEX_PROCESSTYPE];
            var threadType = (ThreadType)data[ProtocoDefinationVideo.INDEX_THREADTYPE];

            // The matrix field starts out null on a new MarkDetectResult, so it is allocated
            // before the 16 floats are read into it.
            var markerInfo = new MarkDetectResult();

            markerInfo.x = BitConverter.ToSingle(data, ProtocoDefinationVideo.INDEX_X);
            markerInfo.y = BitConverter.ToSingle(data, ProtocoDefinationVideo.INDEX_Y);
            markerInfo.w = BitConverter.ToSingle(data, ProtocoDefinationVideo.INDEX_W);
            markerInfo.h = BitConverter.ToSingle(data, ProtocoDefinationVideo.INDEX_H);
            markerInfo.pitch = BitConverter.ToSingle(data, ProtocoDefinationVideo.INDEX_PITCH);
            markerInfo.yaw = BitConverter.ToSingle(data, ProtocoDefinationVideo.INDEX_YAW);
            markerInfo.roll = BitConverter.ToSingle(data, ProtocoDefinationVideo.INDEX_ROLL);
            markerInfo.T44_c2m = new float[16];
            for (int i = 0; i < 16; i++)
            {
                markerInfo.T44_c2m[i] = BitConverter.ToSingle(data, ProtocoDefinationVideo.INDEX_T44_C2M + 4 * i);
            }
            markerInfo.color = data[ProtocoDefinationVideo.INDEX_COLOR];
            markerInfo.marker_id = BitConverter.ToUInt16(data, ProtocoDefinationVideo.INDEX_MARK_ID);
            markerInfo.distance = BitConverter.ToUInt16(data, ProtocoDefinationVideo.INDEX_MARK_DISTANCE);
            return new MarkerInfoProtocol(processID, processType, threadType, markerInfo);
        }
    }
}
