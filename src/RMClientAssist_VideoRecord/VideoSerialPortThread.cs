/*
 * Runs the video serial port on its own thread and frames the traffic for it. WorkerProc registers
 * handlers on the thread's EventLoop and dispatches queued events until a QuitThread event
 * arrives. SendVideoProto wraps outgoing data in a header guarded by a CRC8 and followed by a
 * CRC16. Incoming bytes are appended to a fixed cache, and SearchPackage scans it for frames that
 * start with 0x55, pass both checks and fit their declared length. Frames with command id 0x62 are
 * forwarded to the redundancy loop, and m_cache and m_len are the shared state of this receive
 * path.
 */
using System.Runtime.InteropServices;

namespace RMClientAssist_MarkRecognition;

public class VideoSerialPortThread : SerialPortThread
{
    /// <summary>
    /// Receive buffer in which the first m_len bytes hold unparsed data; AppendToCache drops the
    /// oldest bytes when more than 10240 would be held.
    /// </summary>
    private readonly byte[] m_cache = new byte[10240];

    private int m_len;
    /// <summary>
    /// Taken only by the byte[] overload of OnDataReceive, around appending to and scanning the
    /// cache.
    /// </summary>
    private readonly object m_lockCache = new();

    public VideoSerialPortThread(EventLoop loop) : base(loop)
    {
        m_threadtype = ThreadType.VideoPort;
        threadName = "video";
    }

    protected override void WorkerProc()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "video Serial Port Start");
        Debuger.Log(DebugLogEnum.GAMESERVICE, "VideoSerialPortThread线程ID：" + SerialPortThread.GetCurrentThreadId());
        //增加事件接收
        m_loop.AddEvent((byte)EventID.VideoSerialData, OnVideoSerialData);
        m_loop.AddEvent((byte)EventID.VideoSendSerialProto, OnVideoSendSerialProto);
        m_loop.AddEvent((int)EventID.TimerTick, OnTimerTick);
        //进入死循环：处理消息
        BaseEvent e = null;
        var running = true;
        while (running)
        {
            try
            {
                // Blocks until the loop is signalled, then drains every queued event before
                // waiting again.
                m_loop.messageEvent.WaitOne();
                //线程事件循环
                while (true)
                {
                    e = m_loop.GetEvent();
                    if (e == null)
                        break;
                    if (e.id == (int)EventID.QuitThread)
                    {
                        OnQuitThread();
                        running = false;
                        break;
                    }

                    m_loop.SendEvent(e);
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

    private void OnVideoSendSerialProto(VideoSendSerialProtoEvent ev)
    {
        // Only the custom-data id is forwarded; other ids are dropped.
        if (ev.proto_id == DataManager.CMD_ID_SEND_CUSTOM_DATA)
        {
            SendVideoProto(9, (ushort)DataManager.CMD_ID_SEND_CUSTOM_DATA, 0,
                    ev.proto, (ushort)ev.proto.Length, (int)ProcessType.SerialPort, (int)ThreadType.Main);
        }

    }

    public void SendVideoProto(byte cmd_set, ushort cmdid, ushort seq, byte[] data, ushort sendlen, int recv_type, int recv_id)
    {
        var headerLen = Marshal.SizeOf(typeof(T_V1_HEADER));
        // The frame length is the header, the payload and 2 CRC16 bytes; for example, a 20-byte
        // payload gives headerLen + 22.
        var packlen = headerLen + 2;
        if ((data != null) && (sendlen > 0))
            packlen += sendlen;
        var packdata = new byte[packlen];
        Array.Clear(packdata, 0, packlen);
        var header = new T_V1_HEADER();
        header.sof.flag = 0x55;
        // The length field counts the whole frame, CRC included, which is what SearchPackage
        // compares against m_len.
        header.sof.v1.Length = (ushort)packlen;
        header.sof.v1.Version = (byte)BRIREREL_PRO_VERSION.Version1;
        header.receiver.Moudle_Type = (byte)recv_type;
        header.receiver.Moudle_Id = (byte)recv_id;
        header.sender.Moudle_Type = (byte)ProcessType.AssistSdk;
        header.sender.Moudle_Id = (byte)ThreadType.VideoPort;
        header.cmd_type.Cmd_Type = (byte)BRIREREL_PRO_CMD_TYPE.PRO_NO_ACK;
        header.cmd_type.Cmd_Ack = (byte)BRIREREL_PRO_ACK_TYPE.PRO_ACK_UNREQUIRED;
        header.cmd_type.Encrypt_Type = (byte)BRIREREL_PRO_ENCRYPT_TYPE.PRO_NO_ENCRPT;
        header.cmd_set_id.Cmd_Set = 9;
        header.cmd_set_id.Cmd_Id = cmdid;
        header.seqnum = seq;
        // The CRC8 covers only the serialized sof part, and it must be stored in header.crc8
        // before the header itself is serialized below.
        var len_data = ProtoManager.StructToBytes(header.sof);
        header.crc8 = CRCCheck_VideoSerialPort.GetCRC8(len_data, len_data.Length);
        var headerbuf = ProtoManager.StructToBytes(header);
        Array.Copy(headerbuf, packdata, headerLen);
        if ((data != null) && (sendlen > 0))
        {
            Array.Copy(data, 0, packdata, headerLen, sendlen);
        }
        // The CRC16 covers the header and payload and fills the final two bytes reserved in
        // packlen.
        var crc16buf = CRCCheck_VideoSerialPort.GetCRC16(packdata, headerLen + sendlen);
        var crc16b = ProtoManager.StructToBytes(crc16buf);
        Array.Copy(crc16b, 0, packdata, headerLen + sendlen, crc16b.Length);
        SendProto(packdata);
    }

    private void OnVideoSerialData(VideoSerialDataEvent ev)
    {
        SendProto(ev.data);
    }

    public override void OnDataReceive()
    {
        try
        {
            if (m_curPort == null)
                return;
            if (!m_curPort.IsOpen)
                return;
            var cache = new byte[10000];
            var count = m_curPort.Read(cache, 0, 10000);
            if (count == 0)
                return;
            Array.Resize(ref cache, count);
            // The raw bytes are passed on to the app before framing, so that copy is unaffected by
            // frame errors.
            RMClientAssist.App.SendData(ProcessType.SerialPort, m_threadtype, cache);
            // 将接收到的数据添加到缓冲区
            AppendToCache(cache, count);
            SearchPackage();
        }
        catch (Exception ex)
        {
            Debuger.Warning(DebugLogEnum.GAMESERVICE,
                string.Format("{0}串口读取失败:{1}", threadName, ex));
            // Timeouts leave the port and the cache as they are; any other error empties the cache
            // and closes the port.
            if (ex.GetType() == typeof(TimeoutException)) return;
            if (ex.Message.EndsWith("has timed-out.")) return;
            m_len = 0;
            ClosePort();
        }
    }

    public override void OnDataReceive(byte[] data)
    {
        // While tc_version is 0, incoming data is neither forwarded nor parsed.
        if (RMClientAssist.App.tc_version == 0)
            return;
        try
        {
            lock (m_lockCache)
            {
                if (m_curPort == null)
                    return;
                if (!m_curPort.IsOpen)
                    return;
                RMClientAssist.App.SendData(ProcessType.SerialPort, m_threadtype, data);

                // 将接收到的数据添加到缓冲区
                AppendToCache(data, data.Length);
                SearchPackage();
            }
        }
        catch (Exception ex)
        {
            Debuger.Warning(DebugLogEnum.GAMESERVICE,
                string.Format("{0}串口读取失败:{1}", threadName, ex));
            if (ex.GetType() == typeof(TimeoutException)) return;
            if (ex.Message.EndsWith("has timed-out.")) return;
            m_len = 0;
            ClosePort();
        }
    }

    /// <summary>
    /// When count exceeds the cache, only the last m_cache.Length bytes of src are kept; when the
    /// total would exceed capacity, the oldest bytes are shifted out. For example, m_len 10000 and
    /// count 500 give an overflow of 260, leaving 9740 old bytes plus 500 new, 10240 in all.
    /// </summary>
    private void AppendToCache(byte[] src, int count)
    {
        var offset = 0;
        if (count > m_cache.Length)
        {
            offset = count - m_cache.Length;
            count = m_cache.Length;
        }
        var overflow = m_len + count - m_cache.Length;
        if (overflow > 0)
        {
            Array.Copy(m_cache, overflow, m_cache, 0, m_len - overflow);
            m_len -= overflow;
        }
        Array.Copy(src, offset, m_cache, m_len, count);
        m_len += count;
    }

    private void SearchPackage()
    {
        // Every pass through the loop either removes bytes from the front of the cache or breaks
        // to wait for more data, so the loop always ends.
        var headerLen = Marshal.SizeOf(typeof(T_V1_HEADER));
        while (true)
        {
            if (m_len < 0)
                throw new Exception("SearchPackage m_index < 0");
            if (m_len == 0)
                break;
            //如果剩下的数据长度小于协议额头长度，则等待下一批数据到来
            if (m_len < headerLen + 2)
                break;

            //判断包开始标志
            if (m_cache[0] != 0x55)
            {
                RelocateHeader();
                continue;
            }

            //包头校验
            var header = new T_V1_HEADER();
            var ret = SearchHeader(ref header);
            if (ret == false)
            {
                RelocateHeader();
                continue;
            }

            //包长度不合法，往前挪一位
            if (header.sof.v1.Length < headerLen + 2 || header.sof.v1.Length < 11 + 2 ||
                header.sof.v1.Length > m_cache.Length)
            {
                // Reached when the declared length is below the larger of headerLen + 2 and 13, or
                // above the cache capacity; byte 0 is then treated as a false start.
                RelocateHeader();
                continue;
            }

            //如果剩下的数据长度小于协议头携带的包长度，则等待下一批数据到来
            if (m_len < header.sof.v1.Length)
                break;

            //数据校验
            int size = header.sof.v1.Length;
            // The CRC16 runs over all but the last two bytes and is compared low byte at Length -
            // 2 and high byte at Length - 1.
            var crc = CRCCheck_VideoSerialPort.GetCRC16(m_cache, header.sof.v1.Length - 2);
            if ((((crc >> 0) & 0xFF) == m_cache[header.sof.v1.Length - 2]) &&
                (((crc >> 8) & 0xFF) == m_cache[header.sof.v1.Length - 1]))
            {
                //通过所有校验，开始解析数据
                var length = size - 11 - 2;
                // The payload starts at offset 11 and excludes the 2 CRC bytes; for example,
                // Length 20 gives a 7-byte payload.
                var protoData = new byte[length];
                Array.Copy(m_cache, 11, protoData, 0, size - 11 - 2);

                // Only command id 0x62 is dispatched, posted as a RedundancyUpLinkEvent to
                // ThreadPool.RedundancyLoop; other ids are dropped.
                switch (header.cmd_set_id.Cmd_Id)
                {
                    case 0x62:
                        {
                            var evarg = new RedundancyUpLinkEvent();
                            evarg.data = protoData;
                            ThreadPool.RedundancyLoop.PostEvent(evarg);

                        }
                        break;
                    default:
                        break;
                }
            }
            //从Cache中移除已经解析过的数据
            Array.Copy(m_cache, size, m_cache, 0, m_len - size);
            // Together with the copy above, this removes the whole frame whether or not the CRC16
            // matched, so a frame that fails the check is skipped rather than rescanned byte by
            // byte.
            m_len -= size;
        }
    }

    public void OnTimerTick(TimerTickEvent ev)
    {
        var tick = DateTime.Now;
        // Runs at most once per 1000 ms after m_lastTime: it checks the device nodes and reports
        // the connection state as a single byte, 1 or 0.
        if ((tick - m_lastTime).TotalMilliseconds > 1000)
        {
            m_lastTime = tick;
            OnCheckDeviceNodes();
            var datas = new byte[1] { (byte)(m_isConnected ? 1 : 0) };
            RMClientAssist.App.SendData(
                    ProcessType.SerialPort,
                    ThreadType.VideoPort,
                    ProtocolType.PortStatus,
                    datas
                );
        }
    }

    private void RelocateHeader()
    {
        // Scans from index 1 for the next 0x55 and drops everything before it; if none is found, i
        // reaches m_len and the whole cache is dropped. For example, a cache starting 12 55 loses
        // one byte.
        var i = 1;
        for (; i < m_len; ++i)
        {
            if (m_cache[i] == 0x55)
                break;
        }

        Array.Copy(m_cache, i, m_cache, 0, m_len - i);
        m_len -= i;
    }

    private bool SearchHeader(ref T_V1_HEADER header)
    {
        // Byte 3 must equal the CRC8 of bytes 0 to 2 before the header is deserialized from the
        // cache.
        var headerLen = Marshal.SizeOf(typeof(T_V1_HEADER));
        //头部开始校验字节不对，往前挪一位
        if (m_cache[0] != 0x55)
        {
            return false;
        }

        //头部校验不通过，往前挪一位
        if (CRCCheck_VideoSerialPort.GetCRC8(m_cache, 3) != m_cache[3])
        {
            return false;
        }

        //头部校验通过，提取数据
        header = (T_V1_HEADER)ProtoManager.BytesToStruct(m_cache, 0, typeof(T_V1_HEADER));
        return true;
    }

}
