/*
 * Holds the message type numbers for client TTLV messages, a singleton of traffic counters shared
 * by the serial threads, and the lookup of serial port numbers from environment settings.
 */
using System;
using System.IO;

// 与客户端之间 TTLV 消息的 Type
public enum ProtocolType : ushort
{
    Heartbeat = 0,
    Data = 1,
    PortStatus = 2,
    ClientStatus = 3,
    ClientClose = 4,
    ConnectUpdate = 5,
    TCVersion = 6,
    SerialPortDataSpeed = 7,
    RSISConnected = 8,
    RThreadIsSent = 9,
    RCIsDecoding = 10,
    TC_Decode_Status = 11,
    RequestMqttClientIP = 12,
    RobotMqttClientIP = 13,
    VideoStreamControl = 14,
    VideoDecodeType = 15,
    PerformanceSystem = 16,
    StartRecord = 17,
    StopRecord = 18,
    VideoRecordHeartBeat = 19,
    RccAimpoint = 20, // 0x0310 数据，Video2025SerialPortThread 以 Type 20 发出
}

// 各线程共享的数据：每秒统计的串口收发量等
public class DataManager
{
    public const int CMD_ID_SEND_CUSTOM_DATA = 0x62;
    public const int CMD_ID_REQUEST_IFRAME = 0x5A;
    public const int CMD_ID_QUERY_PairingStatus = 0x5B;

    public static DataManager Instance { get; } = new DataManager();

    /// <summary>
    /// These are byte counts held as ushort, so a count past 65535 wraps around to 0.
    /// </summary>
    public ushort tc2pc;
    public ushort pc2tc;
    public ushort ccs2pc;
    public ushort pc2ccs;
    public ushort rc2pc;
    public ushort pc2rc;
    public byte ccs2pc_error;
    public uint Video2025Rate;
    public string robotMqttClientIP = string.Empty;
}

// 串口号由设置给出：未设置为 0，设置了但 COM<n> 不存在（已拔出）为 -1，否则为 n
public static class DeviceInfo
{
    public static int GetBrirerelSerialPort() => GetPort("RMCA_RC_COM");

    public static int GetCCSSerialPort() => GetPort("RMCA_CCS_COM");

    public static int GetVideoSerialPort() => GetPort("RMCA_VIDEO_COM");

    public static int GetNewVideoSerialPort() => GetPort("RMCA_VIDEO2025_COM");

    private static int GetPort(string setting)
    {
        // An unset, non-numeric or non-positive value gives 0. A value of "3" gives 3 if a file
        // named COM3 exists in the working directory, and -1 otherwise.
        if (!int.TryParse(Environment.GetEnvironmentVariable(setting), out int n) || n <= 0)
            return 0;
        return File.Exists("COM" + n) ? n : -1;
    }
}
