/*
 * Runs a worker thread that owns a serial link to a video transmission device. It sends framed
 * commands built by SendVideoProto and rebuilds incoming bytes into frames, passing recognized
 * payloads on to other event loops. Bytes from either OnDataReceive overload are forwarded raw to
 * the app and appended to m_cache; SearchPackage then drops junk, checks the header CRC8 and frame
 * CRC16, and consumes one frame at a time from the front of the cache. WorkerProc registers its
 * handlers, reads SoftDecode.DAT, hooks static callbacks into RC150 and initializes decoding
 * before its event loop starts; the native I-frame callbacks only post RequestIFrameEvent instead
 * of sending directly. A timer reports link and decode status about once a second, and the UDP
 * target handed to RC150 is recomputed from the latest robot IP and the stream-pause flag.
 */
using System;
using System.IO;
using System.Text;
using System.IO.Ports;
using System.Collections.Concurrent;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Linq;
using System.Net.Sockets;
using System.Management;
using LibUsbDotNet;

public class Video2025SerialPortThread : SerialPortThread
{
    /// <summary>
    /// Reassembly buffer. Bytes 0 to m_len-1 hold unconsumed input, and SearchPackage keeps the
    /// candidate frame at index 0 by shifting the rest down whenever junk or a frame is dropped.
    /// </summary>
    private byte[] m_cache = new byte[10240];
    /// <summary>
    /// Count of valid bytes in m_cache. A read error that closes the port resets it to 0, which
    /// discards any partial frame.
    /// </summary>
    private int m_len = 0;

    /// <summary>
    /// Taken only by OnDataReceive(byte[]) around forwarding and AppendToCache. The parameterless
    /// overload appends without it.
    /// </summary>
    private object m_lockCache = new object();
    /// <summary>
    /// Set from SoftDecode.DAT. It is true only when the file holds the integer 1; otherwise
    /// hardware decoder init is tried first.
    /// </summary>
    private bool softDecode = false;

    /// <summary>
    /// Incremented by each RequestIFrame and used only in its log line, so the log shows how many
    /// requests have gone out.
    /// </summary>
    private uint request_i_frame_count = 0;

    // 交给 dll 的回调要一直被引用，防止被回收
    private static readonly RC150.LogOutputDelegate sm_logFunc = logFunc;
    private static readonly RC150.RequestIFrameDelegate sm_requestIFrame = RequestIFrameByDLL;
    private static readonly RC150.RequestCancelIFrameDelegate sm_requestCancelIFrame = RequestCancelIFrameByDLL;

    public Video2025SerialPortThread(EventLoop loop)
        : base(loop)
    {
        m_threadtype = ThreadType.Video2025Port;
        this.threadName = "video2015";
    }

    /// <summary>
    /// Registered with RC150 as its log sink. It maps native levels onto Debuger calls, drops SUCC
    /// and unknown levels, and returns 0 in every case.
    /// </summary>
    public static int logFunc(LogLevel loglevel, string log)
    {
        switch (loglevel)
        {
            case LogLevel.LOG:
                Debuger.Log(DebugLogEnum.GAMESERVICE, log);
                break;
            case LogLevel.WARNING:
                Debuger.Warning(DebugLogEnum.GAMESERVICE, log);
                break;
            case LogLevel.ERRORLOG:
                Debuger.Error(DebugLogEnum.GAMESERVICE, log);
                break;
            case LogLevel.SUCC:
                break;
            default:
                break;
        }
        return 0;
    }

    // 重写线程主逻辑
    protected override void WorkerProc()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "video 2025 Serial Port Start");

        Debuger.Log(DebugLogEnum.GAMESERVICE, "Video2025 SerialPortThread线程ID：" + GetCurrentThreadId().ToString());
        // Binds each EventID to its handler. The dispatch loop below passes every dequeued event
        // except QuitThread to m_loop.SendEvent.
        m_loop.AddEvent((int)EventID.Video2025SerialData, new Action<Video2025SerialDataEvent>(OnVideo2025SerialData));
        m_loop.AddEvent((int)EventID.VideoSendSerialProto, new Action<VideoSendSerialProtoEvent>(OnVideoSendSerialProto));
        m_loop.AddEvent((int)EventID.RequestIFrame, new Action<RequestIFrameEvent>(OnRequestIFrameEvent));
        m_loop.AddEvent((int)EventID.TimerTick, new Action<TimerTickEvent>(OnTimerTick));
        m_loop.AddEvent((int)EventID.TCDecodeType, new Action<TCDecodeTypeEvent>(OnTCDecodeType));
        m_loop.AddEvent((int)EventID.RobotMqttClientIP, new Action<RobotMqttClientIPEvent>(OnRobotMqttClientIP));
        m_loop.AddEvent((int)EventID.VideoStreamControl, new Action<VideoStreamControlEvent>(OnVideoStreamControl));

        // Must run before decoder init, because softDecode selects which init path runs.
        ReadSoftDecodeConfig();
        // Registration happens before RC150Init, so any native log output or I-frame request
        // raised during initialization has a managed target.
        RC150.RegisterLogOutput(sm_logFunc);
        RC150.RegisterRequestIFrame(sm_requestIFrame);
        RC150.RegisterRequestCancelIFrame(sm_requestCancelIFrame);
        
        // 初始化解码模块
        int retInit = RC150.RC150Init();
        // A return of 1 means success. On failure the thread only logs, then still goes on to
        // decoder init and the event loop.
        if (retInit != 1)
        {
            Debuger.Error(DebugLogEnum.GAMESERVICE, "初始化图传解码dll失败");
        }
        else
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "初始化图传解码dll成功");
        }
        // 根据配置初始化解码模块
        if(softDecode)
        {
            int softRetInit = RC150.RC150SoftDecodeInit();
            if (softRetInit != 1)
            {
                Debuger.Error(DebugLogEnum.GAMESERVICE, "初始化图传软解失败");
            }
            else
            {
                Debuger.Log(DebugLogEnum.GAMESERVICE, "初始化图传软解成功");
            }
        }
        else
        {
            int decodeRetInit = RC150.RC150DecodeInit();
            if (decodeRetInit != 1)
            {
                Debuger.Error(DebugLogEnum.GAMESERVICE, "自动初始化图传解码器失败，开始初始化软解");
                int softRetInit = RC150.RC150SoftDecodeInit();
                if (softRetInit != 1)
                {
                    Debuger.Error(DebugLogEnum.GAMESERVICE, "初始化图传软解失败");
                }
                else
                {
                    Debuger.Log(DebugLogEnum.GAMESERVICE, "初始化图传软解成功");
                }
            }
            else
            {
                Debuger.Log(DebugLogEnum.GAMESERVICE, "自动初始化图传解码器成功");
            }
        }

        BaseEvent ev = null;
        bool running = true;

        // Blocks on messageEvent, then drains the queue until GetEvent returns null, so one signal
        // can cover many queued events. QuitThread runs OnQuitThread and ends both loops, and any
        // events still queued stay unprocessed.
        while (running)
        {
            try
            {
                m_loop.messageEvent.WaitOne();
                while (true)
                {
                    ev = m_loop.GetEvent();
                    if (ev == null)
                    {
                        break;
                    }
                    else
                    {
                        if (ev.id == (int)EventID.QuitThread)
                        {
                            OnQuitThread();
                            running = false;
                            break;
                        }
                        m_loop.SendEvent(ev);
                    }
                }
            }
            catch (Exception ex)
            {
                Debuger.Error(DebugLogEnum.GAMESERVICE, m_loop.name + " 事件处理异常:" + ex);
                // 队列里余下的事件不等下一次信号，接着处理
                m_loop.messageEvent.Set();
            }
        }
        Debuger.Log(DebugLogEnum.GAMESERVICE, "VideoPortThread Exit");
    }

    /// <summary>
    /// A missing file leaves softDecode at false. If parsing fails, TryParse leaves pattern at 0,
    /// so the assignment still runs and sets false. Example: " 1\n" trims to "1" and turns soft
    /// decode on; "2" or "yes" turns it off.
    /// </summary>
    private void ReadSoftDecodeConfig()
    {
        // A relative path, so it resolves against the process's current working directory.
        string filePath = "SoftDecode.DAT";

        try
        {
            // 检查文件是否存在
            if (!File.Exists(filePath))
            {
                Debuger.Log(DebugLogEnum.GAMESERVICE, "错误: 文件 " + filePath + " 不存在");
                return;
            }

            // 读取文件内容并去除可能的换行符/空格
            string content = File.ReadAllText(filePath).Trim();

            // 转换为整数
            int pattern;
            if (!int.TryParse(content, out pattern))
            {
                Debuger.Log(DebugLogEnum.GAMESERVICE, "错误: 文件内容不是有效的整数 - '" + content + "'");
            }

            softDecode = (pattern == 1) ? true : false;

        }
        catch (Exception ex)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "读取文件时出错: " + ex.Message);
        }
    }

    /// <summary>
    /// op 0 sends an I-frame request and op 1 a cancel; other values are ignored. The static DLL
    /// callbacks below post exactly these two values.
    /// </summary>
    private void OnRequestIFrameEvent(RequestIFrameEvent ev)
    {
        if (ev.op == 0)
        {
            RequestIFrame();
        }
        else if(ev.op == 1)
        {
            RequestCancelIFrame();
        }
    }

    /// <summary>
    /// Only custom-data protos are sent; any other proto_id is dropped. The whole proto array
    /// becomes the payload, with command set 9 and receiver type 23, id 3.
    /// </summary>
    private void OnVideoSendSerialProto(VideoSendSerialProtoEvent ev)
    {
        if(ev.proto_id == DataManager.CMD_ID_SEND_CUSTOM_DATA)
        {
            this.SendVideoProto(9, (ushort)DataManager.CMD_ID_SEND_CUSTOM_DATA, 0, ev.proto, (ushort)ev.proto.Length, 23, 3);
        }
    }

    /// <summary>
    /// This override of the base port-initialization hook only sends an I-frame request.
    /// </summary>
    public override void InitPort()
    {
        RequestIFrame();
    }

    /// <summary>
    /// RequestIFrame and RequestCancelIFrame send the same command id with a special_ctrl struct.
    /// They differ only in liveview_reset (1 to request, 0 to cancel) and the check_sum byte set
    /// with it.
    /// </summary>
    public void RequestIFrame()
    {
        request_i_frame_count = request_i_frame_count + 1;
        Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("请求I帧**********************timecount:{0}", request_i_frame_count));
        special_ctrl control = new special_ctrl();
        control.mpde_sw = 0x01;
        control.liveview_reset = 0x01;
        control.check_sum = 0x24;
        byte[] bytes = ProtoManager.StructToBytes(control);
        SendVideoProto(1, (ushort)DataManager.CMD_ID_REQUEST_IFRAME, 0, bytes, (ushort)bytes.Length, 14, 0);
    }

    /// <summary>
    /// Static because it is handed to native code. It does no port I/O; it posts op 0 to
    /// Video2025PortLoop, and the send happens later in OnRequestIFrameEvent when that event is
    /// dispatched.
    /// </summary>
    static public void RequestIFrameByDLL()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("DLL请求I帧**********************"));
        RequestIFrameEvent ev = new RequestIFrameEvent();
        ev.op = 0;
        ThreadPool.Video2025PortLoop.PostEvent(ev);
    }

    public void RequestCancelIFrame()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "取消i帧**********************");
        special_ctrl control = new special_ctrl();
        control.mpde_sw = 0x01;
        control.liveview_reset = 0x00;
        control.check_sum = 0x04;
        byte[] bytes = ProtoManager.StructToBytes(control);
        SendVideoProto(1, (ushort)DataManager.CMD_ID_REQUEST_IFRAME, 0, bytes, (ushort)bytes.Length, 14, 0);
    }

    /// <summary>
    /// Same as RequestIFrameByDLL but posts op 1, which OnRequestIFrameEvent turns into
    /// RequestCancelIFrame.
    /// </summary>
    static public void RequestCancelIFrameByDLL()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("DLL取消i帧**********************"));
        RequestIFrameEvent ev = new RequestIFrameEvent();
        ev.op = 1;
        ThreadPool.Video2025PortLoop.PostEvent(ev);
    }

    /// <summary>
    /// Called from OnTimerTick once per reporting interval. A 2-byte payload makes a frame of
    /// header length plus 4 bytes.
    /// </summary>
    public void QueryParingStatus()
    {
        byte[] bytes = new byte[2] { 0, 2 };
        SendVideoProto(9, (ushort)DataManager.CMD_ID_QUERY_PairingStatus, 0, bytes, (ushort)bytes.Length, 14, 0);
    }

    /// <summary>
    /// Builds one frame: header, optional payload, then CRC16. The Length field holds the whole
    /// frame size, which SearchPackage reads back as frameSize. Example: a 2-byte payload gives
    /// nHeadLen + 2 + 2.
    /// </summary>
    public void SendVideoProto(byte cmd_set, ushort cmdid, ushort seq, byte[] data, ushort sendlen, int recv_type, int recv_id)
    {
        //数据包总长度等于包头长度、数据段长度加上帧尾crc长度（2字节）
        int nHeadLen = Marshal.SizeOf(typeof(T_V1_HEADER));
        int nProtoLen = nHeadLen + 2;// crc校验长度2
        // A null data or zero sendlen produces a header-only frame.
        if (data != null && sendlen > 0)
        {
            nProtoLen += sendlen;
        }

        byte[] bytes = new byte[nProtoLen];
        Array.Clear(bytes, 0, nProtoLen);

        T_V1_HEADER head = new T_V1_HEADER();
        head.sof = new T_V1_SOF_VERSION();
        head.sof.flag = 0x55;
        head.sof.v1 = new BRIREREL_PRO_VER_LEN_T();
        head.sof.v1.Length = (ushort)nProtoLen;
        head.sof.v1.Version = (byte)BRIREREL_PRO_VERSION.Version1;
        head.receiver = new BRIREREL_PRO_MOUDLE_T();
        head.receiver.Moudle_Type = (byte)recv_type;
        head.receiver.Moudle_Id = (byte)recv_id;
        head.sender = new BRIREREL_PRO_MOUDLE_T();
        head.sender.Moudle_Type = (byte)ProcessType.AssistSdk;
        head.sender.Moudle_Id = (byte)ThreadType.VideoPort;
        head.cmd_type = new BRIREREL_PRO_CMD_TYPE_T();
        head.cmd_type.Cmd_Type = (byte)BRIREREL_PRO_CMD_TYPE.PRO_NO_ACK;
        head.cmd_type.Cmd_Ack = (byte)BRIREREL_PRO_ACK_TYPE.PRO_ACK_UNREQUIRED;
        head.cmd_type.Encrypt_Type = (byte)BRIREREL_PRO_ENCRYPT_TYPE.PRO_NO_ENCRPT;
        head.cmd_set_id = new BRIREREL_PRO_CMD_T();
        head.cmd_set_id.Cmd_Set = cmd_set;
        head.cmd_set_id.Cmd_Id = cmdid;
        head.seqnum = seq;
        // CRC8 covers only the serialized sof part and is computed before crc8 is assigned. On
        // receive, SearchHeader compares the CRC8 of the first 3 bytes with byte 3.
        byte[] head_temp_for_crc8 = ProtoManager.StructToBytes(head.sof);

        //计算header crc8
        head.crc8 = CRCCheck_VideoSerialPort.GetCRC8(head_temp_for_crc8, head_temp_for_crc8.Length);
        Array.Copy(ProtoManager.StructToBytes(head), bytes, nHeadLen);
        if (data != null && sendlen > 0)
        {
            Array.Copy(data, 0, bytes, nHeadLen, sendlen);
        }
        //整个包计算crc16
        byte[] byte_temp_for_crc16 = ProtoManager.StructToBytes(CRCCheck_VideoSerialPort.GetCRC16(bytes, nHeadLen + sendlen));
        Array.Copy(byte_temp_for_crc16, 0, bytes, nHeadLen + sendlen, byte_temp_for_crc16.Length);
        SendProto(bytes);
    }


    // 向SerialPort发送数据
    void OnVideo2025SerialData(Video2025SerialDataEvent ev)
    {
        // Bytes from the event go to the port as they are, without SendVideoProto framing.
        SendProto(ev.data);
    }

    public override void OnDataReceive()
    {

        // When tc_version is 1 this overload reads nothing, so no bytes reach the cache through
        // it.
        if(RMClientAssist.App.tc_version == 1)
        {
            return;
        }
        try
        {
            // 快速失败，防止锁争用
            if (m_curPort == null)
            {
                return;
            }

            // 快速失败检查（无锁）
            if (!m_curPort.IsOpen)
            {
                return;
            }

            // 直接读取数据（不持有锁，避免阻塞线程池）
            byte[] buffer = new byte[10000];
            // Read may return fewer than 10000 bytes. The buffer is trimmed to readLen so only
            // real data is forwarded and cached.
            int readLen = m_curPort.Read(buffer, 0, 10000);
            if (readLen == 0)
            {
                return;
            }
            Array.Resize(ref buffer, readLen);

            // 转发原始数据
            RMClientAssist.App.SendData(ProcessType.SerialPort, m_threadtype, buffer);

            // ✅ 立即将数据复制到共享缓冲区，并主动搜索完整消息包
            AppendToCache(buffer, readLen);
        }
        catch (Exception e)
        {
            Debuger.Warning(DebugLogEnum.GAMESERVICE, string.Format("{0}串口读取失败:{1}", this.threadName, e));

            // Timeouts keep the port and the cache. Any other failure drops buffered bytes and
            // closes the port, so the next frame search starts from empty.
            if (e.GetType() == typeof(System.TimeoutException))
            {
                return;
            }

            if (e.Message.EndsWith("has timed-out."))
            {
                return;
            }
            m_len = 0;
            ClosePort();
        }
    }

    /// <summary>
    /// Push-style entry that takes bytes already read. The null and open checks, the forwarding and
    /// the append all run under m_lockCache.
    /// </summary>
    public override void OnDataReceive(byte[] data)
    {
        try
        {
            lock (m_lockCache)
            {
                if (m_curPort == null)
                {
                    return;
                }

                if (!m_curPort.IsOpen)
                {
                    return;
                }

                // 转发原始数据
                RMClientAssist.App.SendData(ProcessType.SerialPort, m_threadtype, data);

                // ✅ 复制到缓冲区并主动搜索完整消息包
                AppendToCache(data, data.Length);
            }
        }
        catch (Exception e)
        {
            Debuger.Warning(DebugLogEnum.GAMESERVICE, string.Format("{0}串口读取失败:{1}", this.threadName, e));

            if (e.GetType() == typeof(System.TimeoutException))
            {
                return;
            }

            if (e.Message.EndsWith("has timed-out."))
            {
                return;
            }
            m_len = 0;
            ClosePort();
        }
    }

    /// <summary>
    /// Copies in pieces no larger than the free space in m_cache and runs SearchPackage after each
    /// piece to make room. Example: with m_len 10000 and 1000 incoming bytes, 240 are copied,
    /// frames are consumed, then the remaining 760 follow.
    /// </summary>
    private void AppendToCache(byte[] src, int count)
    {
        int offset = 0;
        while (offset < count)
        {
            int n = Math.Min(count - offset, m_cache.Length - m_len);
            Array.Copy(src, offset, m_cache, m_len, n);
            m_len += n;
            offset += n;
            SearchPackage();
        }
    }

    /// <summary>
    /// Each pass drops leading junk, drops one whole frame (valid or not), or returns to wait for
    /// more input. A frame must pass, in order: the 0x55 sync byte, the header CRC8, the length
    /// range check and the trailing CRC16.
    /// </summary>
    private void SearchPackage()
    {
        int header_len = Marshal.SizeOf(typeof(T_V1_HEADER));

        while (true)
        {
            // 先判断一下当前的逻辑
            if (m_len < 0)
            {
                throw new Exception("SearchPackage m_index < 0");
            }

            if (m_len == 0)
            {
                return;
            }

            // 数据不足一个包头加帧尾校验的长度，无法发起解析
            if (m_len < header_len + 2)
            {
                return;
            }

            // The front byte is not the sync byte, so skip ahead to the next 0x55.
            if (m_cache[0] != 0x55)
            {
                RelocateHeader();
                continue;
            }
            T_V1_HEADER proto_header = new T_V1_HEADER();

            if (!SearchHeader(ref proto_header))
            {
                RelocateHeader();
                continue;
            }

            // 帧长必须能容纳包头和帧尾校验，且不超过缓冲区容量
            int frameSize = proto_header.sof.v1.Length;
            // A length below header plus CRC cannot be a frame, and one above the cache could
            // never be completed, so either is treated as a false sync. Because frameSize never
            // exceeds the cache size, a full cache always holds a whole candidate frame, so
            // AppendToCache can keep making room.
            if (frameSize < header_len + 2 || frameSize > m_cache.Length)
            {
                RelocateHeader();
                continue;
            }

            // 如果剩余数据不足, 考虑到粘包的情况
            if (m_len < frameSize)
            {
                // Partial frame: keep the bytes and wait for more input.
                return;
            }
            // 帧校验
            //数据包总长度等于包头长度、数据段长度、帧尾校验码长度
            ushort wTemp = CRCCheck_VideoSerialPort.GetCRC16(m_cache, frameSize - 2);
            // CRC16 over everything before the last two bytes, compared low byte first, then high
            // byte.
            if ((ushort)(wTemp & 0x00ff) == m_cache[frameSize - 2] && (ushort)((wTemp >> 8) & 0x00ff) == m_cache[frameSize - 1])
            {
                // The payload is what lies after the first 11 bytes and before the 2-byte CRC. For
                // example, frameSize 52 gives a 39-byte payload copied from offset 11.
                byte[] data = new byte[frameSize - 13];
                Array.Copy(m_cache, 11, data, 0, frameSize - 13);
                // Only command id 0x62 is handled; other frames that pass the checks are dropped.
                switch (proto_header.cmd_set_id.Cmd_Id)
                {
                    case 0x62:
                        // Checks a fixed inner layout of 39 bytes: a 7-byte inner header, a
                        // 30-byte body and a 2-byte CRC. The length 30 sits at offset 1 and the
                        // command 0x0309 at offset 5, both little-endian, and the inner CRC16
                        // covers the first 37 bytes.
                        if (data.Length == 39 && data[0] == 0xA5 && GetUInt16(data, 1) == 30 && GetUInt16(data, 5) == 0x0309)
                        {
                            ushort crc = CRCCheck_StudentSerialPort.GetCRC16(data, 37);
                            if ((ushort)(crc & 0x00ff) == data[37] && (ushort)((crc >> 8) & 0x00ff) == data[38])
                            {
                                CCS2025ReverseLinkDataEvent ev = new CCS2025ReverseLinkDataEvent();
                                ev.data = new byte[data.Length];
                                Array.Copy(data, ev.data, data.Length);
                                // A valid 0x0309 payload is copied whole and posted to the CCS
                                // loop, and tc2pc counts it.
                                ThreadPool.CCSPortLoop.PostEvent(ev);
                                string hex = BitConverter.ToString(data);
                                Debuger.Log(DebugLogEnum.GAMESERVICE, $"recv 0x0309:" + hex);
                                DataManager.Instance.tc2pc += 1;
                            }
                        }
                        else if(data.Length == 309 && data[0] == 0xA5  && GetUInt16(data, 1) == 300 && GetUInt16(data, 5) == 0x0310)
                        {
                            ushort crc = CRCCheck_StudentSerialPort.GetCRC16(data, 307);
                            if ((ushort)(crc & 0x00ff) == data[307] && (ushort)((crc >> 8) & 0x00ff) == data[308])
                            {
                                byte[] ban_point_data = new byte[300];
                                // Only the 300-byte body, without inner header and CRC, is wrapped
                                // in a TTLV message stamped with the current UTC time in Unix
                                // milliseconds.
                                Array.Copy(data, 7, ban_point_data, 0, 300);

                                TTLVMessage message = new TTLVMessage
                                {
                                    Type = (ushort)ProtocolType.RccAimpoint, // 工程意外数据
                                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                                    Length = ban_point_data.Length,
                                    Value = ban_point_data
                                };

                                byte[] messageBytes = message.ToByteArray();
                                RMClientAssist.App.SendData(messageBytes);
                                Debuger.Log(DebugLogEnum.GAMESERVICE, $"recv 0x0310 length:{300}！");
                            }
                        }
                        else
                        {
                            // Payloads matching neither shape go to the redundancy loop. A payload
                            // that matches a shape but has a bad inner CRC is dropped without
                            // notice.
                            RedundancyUpLinkEvent ev = new RedundancyUpLinkEvent();
                            ev.data = data;
                            ThreadPool.RedundancyLoop.PostEvent(ev);
                        }
                        break;
                }
            }
            // 无论校验是否通过，都丢弃该帧
            Array.Copy(m_cache, frameSize, m_cache, 0, m_len - frameSize);
            m_len -= frameSize;
            continue;
        }
    }

    public ushort GetUInt16(byte[] data, int index)
    {
        // Little-endian read: the bytes {0x09, 0x03} give 0x0309. The caller must ensure index+1
        // lies inside data.
        return (UInt16)(data[index] + (data[index + 1] << 8));
    }

    public void OnTimerTick(TimerTickEvent ev)
    {
        // The heartbeat bits are OR-ed in on every tick, but the rest of the work runs at most
        // about once a second, gated by m_lastTime.
        RMClientAssist.App.SendHeartBeat = (byte)(RMClientAssist.App.SendHeartBeat | 0xF9);
        DateTime timeNow = DateTime.Now;

        if ((timeNow - m_lastTime).TotalMilliseconds > 1000)
        {
            m_lastTime = timeNow;

            Debuger.Log(DebugLogEnum.GAMESERVICE, "video tick");

            OnCheckDeviceNodes();
            // 检查USB图传端口
            RC150USBThread.Instance.CheckUSBPort();

            // 检查USB日志端口
            RC150USBLogThread.Instance.CheckUSBPort();

            // SerialPort Connect数据转发
            byte[] hasConnect = new byte[1] { (byte)((this.m_isConnected == true) ? 0x1 : 0x0) };
            // Link state is sent as one byte: 1 when connected, 0 when not.
            RMClientAssist.App.SendData(ProcessType.SerialPort, ThreadType.Video2025Port, ProtocolType.ConnectUpdate, hasConnect);

            // USB Connect数据转发

            byte[] usbhasConnect = new byte[1] { (byte)((RC150USBThread.Instance.GetUSBConnenctStatus() == true) ? 0x1 : 0x0) };
            RMClientAssist.App.SendData(ProcessType.SerialPort, ThreadType.Video2025USBPort, ProtocolType.ConnectUpdate, usbhasConnect);

            // 获取USBThread的解码状态
            byte[] tc_usb_decode_info = new byte[5] {(byte)((RC150USBThread.Instance.m_IsDecoding == true) ? 0x1 : 0x0), 0, 0, 0, 0 };
            // 将uint的bit流传入tc_usb_decode_info的尾端
            BitConverter.GetBytes(DataManager.Instance.Video2025Rate).CopyTo(tc_usb_decode_info, 1);
            RMClientAssist.App.SendData(ProcessType.SerialPort, ThreadType.Video2025Port, ProtocolType.TC_Decode_Status, tc_usb_decode_info);
            // Reset after reporting, so each report carries only what accumulated since the
            // previous one.
            DataManager.Instance.Video2025Rate = 0;
            QueryParingStatus();

            // 向 C# 客户端请求机器人 MQTT 客户端 IP（仅在未成功获取时）
            if (!m_hasReceivedIPFromClient)
            {
                RMClientAssist.App.SendData(ProcessType.SerialPort, ThreadType.Video2025Port, ProtocolType.RequestMqttClientIP, new byte[0]);
            }
        }
    }

    /// <summary>
    /// Kill ends the current process at once, so no later handler, OnQuitThread or port cleanup
    /// runs after it.
    /// </summary>
    public void OnTCDecodeType(TCDecodeTypeEvent ev)
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "解码进程即将重启");
        Process curProcess = Process.GetCurrentProcess();
        curProcess.Kill();
    }

    /// <summary>
    /// Once set, OnTimerTick stops requesting the IP. Any reply sets it, even one holding "null".
    /// </summary>
    private bool m_hasReceivedIPFromClient = false;  // 标记是否已收到有效的 IP
    private string m_robotIP = string.Empty;          // 最新收到的机器人 IP (有效值)
    private bool m_streamStopped = false;             // 视频流传输是否已暂停

    public void OnRobotMqttClientIP(RobotMqttClientIPEvent ev)
    {
        // 业务端生成的 IP：'null' 占位符当空处理
        Debuger.Log(DebugLogEnum.GAMESERVICE, "收到机器人 MQTT 客户端 IP: " + ev.ip);
        m_hasReceivedIPFromClient = true;
        // Any value containing "null" becomes empty, which ApplyUdpTarget turns into an empty UDP
        // target.
        string ipVal = ev.ip.Contains("null") ? string.Empty : ev.ip;
        DataManager.Instance.robotMqttClientIP = ipVal;
        // 更新本地 IP
        m_robotIP = ipVal;
        // 根据当前是否暂停传输决定是否下发
        ApplyUdpTarget();
    }

    // 处理视频流传输暂停/恢复命令
    public void OnVideoStreamControl(VideoStreamControlEvent ev)
    {
        // Only the flag changes and the stored robot IP is kept, so resuming restores the previous
        // target.
        m_streamStopped = ev.shouldStop;
        // 根据 m_streamStopped 状态下发 UDP IP
        ApplyUdpTarget();
    }

    // 将"允许传输则下发 IP，暂停传输则下发空"做成一个小工具方法
    // 避免 OnRobotMqttClientIP、OnVideoStreamControl 两处逻辑不一致
    private void ApplyUdpTarget()
    {
        // The target is empty while paused or while no IP is known; otherwise it is the latest
        // robot IP.
        string ip = (m_streamStopped || string.IsNullOrEmpty(m_robotIP))
            ? string.Empty
            : m_robotIP;
        Debuger.Log(DebugLogEnum.GAMESERVICE,
            $"ApplyUdpTarget: stopped={m_streamStopped} ip={m_robotIP} target={ip}");
        RC150.SetUdpTarget(ip);
    }

    private void RelocateHeader()
    {
        // Scanning starts at 1 so the front byte is always dropped, even when it is 0x55. If no
        // later 0x55 exists, index reaches m_len and the whole cache is cleared.
        int index = 1;
        for (; index < m_len; ++index)
        {
            if (m_cache[index] == 0x55)
            {
                break;
            }
        }

        // 寻找到0x55 则将缓冲区中的数据移动到最前面去
        Array.Copy(m_cache, index, m_cache, 0, m_len - index);
        m_len -= index;
    }

    private bool SearchHeader(ref T_V1_HEADER header)
    {
        // The header is read into the struct only after the sync byte and the CRC8 pass. Its
        // length field is not range-checked here; SearchPackage does that.
        int header_len = Marshal.SizeOf(typeof(T_V1_HEADER));
        //先确认帧头是否正确
        if (m_cache[0] != 0x55)
        {
            return false;
        }
        //确认帧长数据区是否完整
        if (CRCCheck_VideoSerialPort.GetCRC8(m_cache, 3) != m_cache[3])
        {
            return false;
        }
        header = (T_V1_HEADER)ProtoManager.BytesToStruct(m_cache, 0, typeof(T_V1_HEADER));
        return true;
    }
}


/// <summary>
/// P/Invoke bindings to ClientVideoRecord.dll. The InitW functions marshal their strings as UTF-16.
/// There is a plain set and a global set, and only the global init also takes a bitrate in kbps.
/// </summary>
public class RecorderDll
{
    const string DLLNAME = "ClientVideoRecord.dll";

    [DllImport(DLLNAME)]
    public static extern void ffmpeg_writer_SetLogCallback(LogCallback cb);
    [DllImport(DLLNAME)]
    public static extern void ffmpeg_writer_SetStopCallback(StopCallback cb);
    [DllImport(DLLNAME, CharSet = CharSet.Unicode)]
    public static extern bool ffmpeg_writer_InitW(int width, int height, string outputPath, int fps, string codec);
    [DllImport(DLLNAME)]
    public static extern bool ffmpeg_writer_Start();
    [DllImport(DLLNAME)]
    public static extern void ffmpeg_writer_Stop();
    [DllImport(DLLNAME)]
    public static extern bool ffmpeg_writer_IsRunning();
    [DllImport(DLLNAME)]
    public static extern void ffmpeg_writer_global_SetStopCallback(StopCallback cb);
    [DllImport(DLLNAME, CharSet = CharSet.Unicode)]
    public static extern bool ffmpeg_writer_global_InitW(int width, int height, string outputPath, int fps, string codec, int bitrate_kbps);
    [DllImport(DLLNAME)]
    public static extern bool ffmpeg_writer_global_Start();
    [DllImport(DLLNAME)]
    public static extern void ffmpeg_writer_global_Stop();
    [DllImport(DLLNAME)]
    public static extern bool ffmpeg_writer_global_IsRunning();

    /// <summary>
    /// A delegate passed to a Set...Callback function must stay referenced for as long as native
    /// code may call it, as the static fields above do for RC150. Log text arrives as an ANSI C
    /// string.
    /// </summary>
    public delegate void LogCallback([MarshalAs(UnmanagedType.LPStr)] string msg);
    public delegate void StopCallback();

    public static void LogFromCpp(string msg)
    {
        // Matches LogCallback and adds a "[CPP] " prefix so native messages stand out in the
        // GAMESERVICE log.
        Debuger.Log(DebugLogEnum.GAMESERVICE, "[CPP] " + msg);
    }
}

public class RecordEncoderType
{
    /// <summary>
    /// Encoder names meant for the codec argument of the InitW functions.
    /// </summary>
    public static string h264_nvenc = "h264_nvenc";
    public static string hevc_nvenc = "hevc_nvenc";
    public static string libx264 = "libx264";
    public static string libx265 = "libx265";
}
