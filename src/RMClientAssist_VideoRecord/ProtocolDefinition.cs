/*
 * Defines the process and thread type numbers and the byte offsets of fields in inter-process
 * payloads. Every payload starts with a 6-byte header of process id, process type and thread type.
 * Body offsets are chained from earlier ones, so changing one length shifts every field after it.
 * The derived class adds offsets for marker, status and speed messages.
 */
namespace RMClientAssist_MarkRecognition;

// 进程类型，数值为 Common.ProcessPaths 的下标
public enum ProcessType
{
    Daemon = 0,
    SerialPort = 1,
    MarkRecognition = 2,
    RemoteSerialPort = 3,
    VideoRecord = 4,
    AssistSdk = 10,
}

// 线程类型，v1 协议模块号只有 3 位，均小于 8
public enum ThreadType
{
    Main = 0,
    RemoteControl = 1,
    CustomController = 2,
    Redundancy = 3,
    NoUse = 4,
    VideoPort = 5,
    Video2025Port = 6,
    Video2025USBPort = 7,
}

// 进程间协议字段的长度和下标：进程号 int32 在 0，进程类型在 4，线程类型在 5，消息体从 6 开始
public class ProtocolDefinition
{
    public const int LENGTH_PROCESSID = 4;
    public const int LENGTH_THREADID = 1;
    public const int LENGTH_DATA = 4;
    public const int LENGTH_STATUS = 4;
    public const int LENGTH_SERVERIP = 32;

    public const int INDEX_PROCESSID = 0;
    public const int INDEX_PROCESSTYPE = 4;
    public const int INDEX_THREADTYPE = 5;
    public const int INDEX_BODY = 6;

    public const int INDEX_DATALENGTH = INDEX_BODY;
    /// <summary>
    /// The data length is an int32 at byte 6, and the data bytes start at byte 10.
    /// </summary>
    public const int INDEX_DATA = INDEX_DATALENGTH + LENGTH_DATA;

    public const int INDEX_PORTSTATUS = INDEX_BODY;

    /// <summary>
    /// Team id sits at 6, client id at 10, the one-byte login status at 14, and the server IP at
    /// 15, taking up to 32 bytes.
    /// </summary>
    public const int INDEX_TEAMID = INDEX_BODY;
    public const int INDEX_CLIENTID = INDEX_TEAMID + 4;
    public const int INDEX_LOGINSTATUS = INDEX_CLIENTID + 4;
    public const int INDEX_SERVERIP = INDEX_LOGINSTATUS + 1;

    public const int INDEX_data1 = INDEX_BODY;
    public const int INDEX_data2 = INDEX_data1 + 4;
    public const int INDEX_data3 = INDEX_data2 + 4;
}

public class ProtocoDefinationVideo : ProtocolDefinition
{
    // MarkerInfoProtocol
    public const int INDEX_X = INDEX_BODY;
    public const int INDEX_Y = INDEX_X + 4;
    public const int INDEX_W = INDEX_Y + 4;
    public const int INDEX_H = INDEX_W + 4;
    public const int INDEX_PITCH = INDEX_H + 4;
    public const int INDEX_YAW = INDEX_PITCH + 4;
    public const int INDEX_ROLL = INDEX_YAW + 4;
    /// <summary>
    /// X to ROLL take bytes 6 to 33, and T44_C2M starts at 34 and holds sixteen 4-byte values. That
    /// puts COLOR at 98, MARK_ID at 99 (2 bytes) and MARK_DISTANCE at 101.
    /// </summary>
    public const int INDEX_T44_C2M = INDEX_ROLL + 4;
    public const int INDEX_COLOR = INDEX_T44_C2M + 4 * 16;
    public const int INDEX_MARK_ID = INDEX_COLOR + 1;
    public const int INDEX_MARK_DISTANCE = INDEX_MARK_ID + 2;

    // SubProcessStatusProtocol
    public const int LENGTH_RCSTATUS = 1;
    public const int LENGTH_YCSTATUS = 1;
    public const int LENGTH_VIDEOSTATUS = 1;
    public const int LENGTH_MARKERSTATUS = 1;
    /// <summary>
    /// The four one-byte statuses sit at bytes 6, 7, 8 and 9.
    /// </summary>
    public const int INDEX_RCSTATUS = INDEX_BODY;
    public const int INDEX_YCSTATUS = INDEX_RCSTATUS + LENGTH_RCSTATUS;
    public const int INDEX_VIDEOSTATUS = INDEX_YCSTATUS + LENGTH_YCSTATUS;
    public const int INDEX_MARKERSTATUS = INDEX_VIDEOSTATUS + LENGTH_VIDEOSTATUS;

    // SerialPortDataSpeed
    public const int INDEX_MONITOR_TC2PC = INDEX_BODY;
    public const int INDEX_MONITOR_PC2TC = INDEX_MONITOR_TC2PC + 2;
    public const int INDEX_MONITOR_CCS2PC = INDEX_MONITOR_PC2TC + 2;
    public const int INDEX_MONITOR_PC2CCS = INDEX_MONITOR_CCS2PC + 2;
    public const int INDEX_MONITOR_RC2PC = INDEX_MONITOR_PC2CCS + 2;
    public const int INDEX_MONITOR_PC2RC = INDEX_MONITOR_RC2PC + 2;
    public const int INDEX_MONITOR_CCS2PC_ERROR = INDEX_MONITOR_PC2RC + 2;
}
