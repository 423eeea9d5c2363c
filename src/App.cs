/*
 * Runs one process role chosen by the first argument and talks to the client over loopback UDP,
 * one TTLV message per datagram, receiving on the listen port and sending to the client port. A
 * background thread parses each datagram into a TTLVMessage and dispatches it by Type, mostly by
 * posting an event to one of ThreadPool's loops; any error drops only that datagram. The main
 * thread posts a TimerTickEvent to every event loop about every 10 ms. At most once a second it
 * also sends a heartbeat, but only if SendHeartBeat was set. Sends from any thread go through
 * SendData, which locks the socket.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RMClientAssist;

// 程序入口：按进程类型启动 ThreadPool 的线程，并通过 UDP（127.0.0.1，每个数据报一个 TTLVMessage）与客户端通信
public static class App
{
    /// <summary>
    /// Set once in Main from args[0], and also added to 20000 to give the default listen port.
    /// </summary>
    public static ProcessType sm_ProcessType;
    // 图传版本 0: 2025 图传  1: 旧图传
    public static byte tc_version = 0;
    // 非 0 时每秒向客户端发送一次心跳，然后清零
    public static byte SendHeartBeat = 0;

    /// <summary>
    /// Each name must also parse as a ProcessType at the Enum.Parse call below, so the names here
    /// and the enum names must stay in step.
    /// </summary>
    private static readonly string[] sm_processTypes = { "SerialPort", "RemoteSerialPort", "MarkRecognition", "VideoRecord" };
    private static UdpClient sm_udp;
    private static IPEndPoint sm_client;

    public static int Main(string[] args)
    {
        // Array.IndexOf is case-sensitive, so "serialport" is rejected and the process exits with
        // code 1.
        if (args.Length == 0 || Array.IndexOf(sm_processTypes, args[0]) < 0)
        {
            Console.Error.WriteLine("usage: RMClientAssist <SerialPort|RemoteSerialPort|MarkRecognition|VideoRecord> [clientPort] [listenPort]");
            return 1;
        }
        sm_ProcessType = Enum.Parse<ProcessType>(args[0]);
        // A command-line argument wins over the environment variable, which wins over the default.
        // With nothing set, VideoRecord (4) sends to 20000 and listens on 20004.
        int clientPort = PortSetting(args, 1, "RMCA_CLIENT_PORT", 20000);
        int listenPort = PortSetting(args, 2, "RMCA_LISTEN_PORT", 20000 + (int)sm_ProcessType);
        sm_client = new IPEndPoint(IPAddress.Loopback, clientPort);
        // Binding throws if the listen port is taken, which ends Main before any thread starts.
        sm_udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, listenPort));
        Debuger.Log(DebugLogEnum.GAMESERVICE, $"{sm_ProcessType} start, client port {clientPort}, listen port {listenPort}");

        new Thread(ReceiveLoop) { IsBackground = true, Name = "client" }.Start();

        ThreadPool pool = ThreadPool.Instance;
        DateTime lastHeartBeat = DateTime.Now;
        while (true)
        {
            Thread.Sleep(10);
            // Each loop gets its own event object. Handlers that need one-second work compare
            // against their own last time, as CCSerialThread does.
            foreach (EventLoop loop in pool.GetAllEventLoop().Values)
            {
                loop.PostEvent(new TimerTickEvent());
            }
            if ((DateTime.Now - lastHeartBeat).TotalMilliseconds >= 1000)
            {
                lastHeartBeat = DateTime.Now;
                if (SendHeartBeat != 0)
                {
                    // The flag is cleared before sending, so the next heartbeat goes out only
                    // after something sets it again.
                    SendHeartBeat = 0;
                    var heartbeat = new HeartbeatProtocol(Environment.ProcessId, sm_ProcessType, ThreadType.Main);
                    SendData(new TTLVMessage((ushort)ProtocolType.Heartbeat, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), heartbeat.ToByteArray()).ToByteArray());
                }
            }
        }
    }

    private static int PortSetting(string[] args, int index, string setting, int defaultPort)
    {
        string value = args.Length > index ? args[index] : Environment.GetEnvironmentVariable(setting);
        // A non-numeric value makes int.Parse throw, which ends Main.
        return string.IsNullOrEmpty(value) ? defaultPort : int.Parse(value);
    }

    // 发送一个已经打包好的 TTLV 消息
    public static void SendData(byte[] data)
    {
        try
        {
            // The lock keeps sends from different threads from interleaving on the shared
            // UdpClient; ReceiveLoop receives on the same socket without this lock.
            lock (sm_udp)
            {
                sm_udp.Send(data, data.Length, sm_client);
            }
        }
        catch (Exception ex)
        {
            // A failed send is only logged; the message is lost and not retried.
            Debuger.Warning(DebugLogEnum.GAMESERVICE, "发送给客户端失败: " + ex.Message);
        }
    }

    public static void SendData(ProcessType processType, ThreadType threadType, ProtocolType protocolType, byte[] data)
    {
        // Wraps the payload in a DataProtocol carrying this process id, then in a TTLV message
        // stamped with the current Unix time in milliseconds.
        var proto = new DataProtocol(Environment.ProcessId, processType, threadType, data);
        SendData(new TTLVMessage((ushort)protocolType, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), proto.ToByteArray()).ToByteArray());
    }

    public static void SendData(ProcessType processType, ThreadType threadType, byte[] data)
    {
        SendData(processType, threadType, ProtocolType.Data, data);
    }

    private static void ReceiveLoop()
    {
        // Receive fills in the sender, but the sender is not checked, and replies always go to
        // sm_client.
        IPEndPoint from = null;
        while (true)
        {
            try
            {
                // Parse and dispatch errors are caught per datagram, so one bad message never
                // stops the loop.
                OnClientMessage(sm_udp.Receive(ref from));
            }
            catch (Exception ex)
            {
                Debuger.Warning(DebugLogEnum.GAMESERVICE, "丢弃客户端消息: " + ex.Message);
            }
        }
    }

    private static T Valid<T>(T proto) where T : class
    {
        // A null parse result becomes an InvalidDataException, which ReceiveLoop logs before
        // dropping the datagram.
        return proto ?? throw new InvalidDataException(typeof(T).Name + " too short");
    }

    private static void OnClientMessage(byte[] datagram)
    {
        TTLVMessage message = TTLVMessage.FromByteArray(datagram);
        // Treats the first 14 bytes as header. A 20-byte datagram must therefore declare Length 6;
        // one declaring 5 is rejected.
        if (message.Length != datagram.Length - 14)
        {
            throw new InvalidDataException("not a TTLV message");
        }
        switch ((ProtocolType)message.Type)
        {
            case ProtocolType.TCVersion:
                tc_version = Valid(TCVersionProtocol.FromByteArray(message.Value)).tc_version;
                Debuger.Log(DebugLogEnum.GAMESERVICE, "tc_version: " + tc_version);
                break;
            case ProtocolType.Data:
                DataProtocol proto = Valid(DataProtocol.FromByteArray(message.Value));
                switch (proto.ThreadTYPE)
                {
                    case ThreadType.RemoteControl:
                        // Only remote-control data carries the message timestamp on to its loop.
                        ThreadPool.PortLoop.PostEvent(new RCSerialDataEvent { data = proto.Datas, Timestamp = message.Timestamp });
                        break;
                    case ThreadType.VideoPort:
                        ThreadPool.VideoPortLoop.PostEvent(new VideoSerialDataEvent { data = proto.Datas });
                        break;
                    case ThreadType.Video2025Port:
                        ThreadPool.Video2025PortLoop.PostEvent(new Video2025SerialDataEvent { data = proto.Datas });
                        break;
                    default:
                        throw new InvalidDataException("no loop for thread " + proto.ThreadTYPE);
                }
                break;
            case ProtocolType.RobotMqttClientIP:
                string ip = Encoding.UTF8.GetString(Valid(DataProtocol.FromByteArray(message.Value)).Datas);
                ThreadPool.Video2025PortLoop.PostEvent(new RobotMqttClientIPEvent { ip = ip });
                break;
            case ProtocolType.VideoStreamControl:
                // A first byte of 1 means stop and any other value means run. An empty Datas
                // throws, and the datagram is dropped.
                bool stop = Valid(DataProtocol.FromByteArray(message.Value)).Datas[0] == 1;
                ThreadPool.Video2025PortLoop.PostEvent(new VideoStreamControlEvent { shouldStop = stop });
                break;
            case ProtocolType.VideoDecodeType:
                EventLoop videoLoop = ThreadPool.Video2025PortLoop;
                // The decode type goes to SoftDecode.DAT in the working directory before the event
                // is posted. The event carries no value, so the loop gets the type only through
                // this file.
                File.WriteAllText("SoftDecode.DAT", Valid(S1_VideoDecodeTypeProtocol.FromByteArray(message.Value)).decodeType.ToString());
                videoLoop.PostEvent(new TCDecodeTypeEvent());
                break;
            case ProtocolType.ClientStatus:
                // Parsed only to reject short messages; its fields are not used.
                Valid(ClientStatusProtocol.FromByteArray(message.Value));
                ThreadPool.RobotUDPLoop.PostEvent(new ResetUDPClientEvent());
                break;
            case ProtocolType.ClientClose:
                Valid(ClientCloseProtocol.FromByteArray(message.Value));
                // Sub-threads are told to exit before the process ends, so the break below is
                // never reached.
                ThreadPool.Instance.ExitAllSubThread();
                Environment.Exit(0);
                break;
            case ProtocolType.StartRecord:
                string filename = Valid(S1_StartRecordReq.FromByteArray(message.Value)).filename;
                ThreadPool.VideoRecordLoop.PostEvent(new StartRecordEvent { filename = filename });
                break;
            case ProtocolType.StopRecord:
                Valid(S1_StopRecordReq.FromByteArray(message.Value));
                ThreadPool.VideoRecordLoop.PostEvent(new StopRecordEvent());
                break;
            default:
                // Unknown types end up logged and dropped by ReceiveLoop.
                throw new InvalidDataException("unknown type " + message.Type);
        }
    }
}
