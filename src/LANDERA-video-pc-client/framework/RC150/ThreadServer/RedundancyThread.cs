/*
 * Bridges packets through the native RMProtoOptimizer using one descriptor for both directions.
 * Uplink bytes from RedundancyUpLink events are fed to the decoder, and the decoded packets are
 * routed by command id to the CCS port loop, to the client as an aim-point TTLV message, or to the
 * robot UDP loop. Downlink bytes from RedundancyDownLink events are fed to the encoder. Priority
 * output is drained right away and whenever the queue is idle, and normal output is drained every
 * 25 ms. Every encoded packet is posted to the video serial-port loop chosen by tc_version. The
 * worker polls instead of blocking: each pass ticks timers, handles one event or drains both
 * directions, and counts bandwidth per second.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

public class RedundancyThread : WorkerThread
{
    private INotifier notifier;

    /// <summary>
    /// The descriptor comes from rm_proto_optim_encode_init and is passed to both the encode and
    /// the decode calls.
    /// </summary>
    public static IntPtr desc;
    private static IntPtr buf;
    private static IntPtr buf_encode;
    private static byte[] buf_output;
    private static byte[] buf_encode_output;
    // 交给 dll 的回调要一直被引用，防止被回收
    private static readonly RmProtoOptimizer.Output_INFO sm_logOut = rmproto_log_out;

    private System.IO.FileStream stream;
    private System.IO.BinaryWriter writer1;

    private long cur_time_stap;
    private long last_time_stap;
    /// <summary>
    /// vtm_up_speed and vtm_down_speed hold the bytes counted in the last full second. up_bandwidth
    /// and down_bandwidth accumulate the current second.
    /// </summary>
    private uint vtm_up_speed;   //云台-->云控-->客户端带宽带宽---1s计算一次带宽数值
    private uint vtm_down_speed;  //客户端-->云控-->云台带宽带宽
    private uint up_bandwidth;   //云台-->云控-->客户端
    private uint down_bandwidth; //客户端-->云控-->云台带宽

    private Random random;
    private DateTime m_lastTime;
    private DateTime m_onesecondtimer = DateTime.Now;

    public RedundancyThread(EventLoop loop) : base(loop) { }

    #region Thread Functions

    protected override void WorkerProc()
    {
        Debuger.Log(DebugLogEnum.RONGYU, "RedundancyThread Thread Start");
        Debuger.Log(DebugLogEnum.GAMESERVICE, "VideoSerialPortThread线程ID：" + Common.GetCurrentThreadId());

        notifier = new Notifier(ThreadPool.RedundancyLoop);

        // frame thread event
        EventLoop loop = ThreadPool.RedundancyLoop;
        loop.AddEvent((int)EventID.RedundancyUpLink, OnRedundancyUpLink);
        loop.AddEvent((int)EventID.RedundancyDownLink, OnRedundancyDownLink);

        //冗余部分初始化
        desc = RmProtoOptimizer.rm_proto_optim_encode_init();
        // The static sm_logOut delegate is registered, so the native library keeps a live callback
        // for its log output.
        RmProtoOptimizer.Regist_Log_Outpu_INFO(sm_logOut);
        // The native output calls write into these 500-byte unmanaged buffers. Each result is
        // copied into the matching 500-byte managed array before it is used.
        buf = Marshal.AllocHGlobal(500 * Marshal.SizeOf(typeof(byte)));
        buf_encode = Marshal.AllocHGlobal(500 * Marshal.SizeOf(typeof(byte)));

        Debuger.Log(DebugLogEnum.RONGYU, "DownLink Ptr Address:" + buf_encode.ToString("X"));

        buf_output = new byte[500];
        buf_encode_output = new byte[500];
        random = new Random();
        BaseEvent ev;
        while (true)
        {
            try
            {
                OnTimeTick();

                // GetEvent returns null when nothing is queued. Only then are both native output
                // queues drained.
                ev = loop.GetEvent();
                if (ev == null)
                {
                    while (true)
                    {
                        //上行链路 将密集数据包转换成分散数据
                        int recvlen = RmProtoOptimizer.rm_proto_optim_decode_out(desc, buf);
                        // When no decoded packet is ready, the thread sleeps 1 ms so the idle loop
                        // does not spin, and then moves on to the downlink drain.
                        if (recvlen == 0)
                        {
                            Thread.Sleep(1);
                            break;
                        }
                        up_bandwidth += (uint)recvlen;
                        Marshal.Copy(buf, buf_output, 0, recvlen);

                        // The command id is read little-endian from bytes 5 and 6. For example,
                        // bytes 0x09 and 0x03 give 0x0309, which goes to the CCS port loop and
                        // counts one packet, not bytes, in tc2pc.
                        if (GetCMDID(buf_output) == 0x0309)
                        {
                            CCS2025ReverseLinkDataEvent frameEvent = new CCS2025ReverseLinkDataEvent();
                            frameEvent.data = GetSubData(buf_output, recvlen);
                            ThreadPool.CCSPortLoop.PostEvent(frameEvent);
                            DataManager.Instance.tc2pc += 1;
                        }
                        else if (GetCMDID(buf_output) == 0x310)
                        {
                            // 落点解析（云台兼容处理）
                            byte[] protomultibint = new byte[recvlen];
                            System.Array.Copy(buf_output, protomultibint, recvlen);

                            TTLVMessage ttlvMessage = new TTLVMessage
                            {
                                Type = (int)ProtocolType.RccAimpoint,
                                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                                Length = protomultibint.Length,
                                Value = protomultibint
                            };
                            byte[] proto = ttlvMessage.ToByteArray();
                            RMClientAssist.App.SendData(proto);

                            Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("recv 0x0310 length:{0}！", recvlen));
                        }
                        else
                        {
                            SendRobotUDPProtoEvent postevent = new SendRobotUDPProtoEvent();
                            postevent.data = new byte[recvlen];
                            Array.Copy(buf_output, postevent.data, recvlen);
                            ThreadPool.RobotUDPLoop.PostEvent(postevent);
                        }
                    }

                    while (true)
                    {
                        //下行链路 密集数据编码
                        int sendlen = RmProtoOptimizer.rm_proto_optim_encode_out_priority(desc, buf_encode, (ulong)DateTime.Now.Ticks / 10);
                        if (sendlen == 0)
                        {
                            break;
                        }
                        // All 500 bytes are copied, and GetSubData then trims to sendlen. A packet
                        // longer than the managed buffer is counted in down_bandwidth but not
                        // posted.
                        Marshal.Copy(buf_encode, buf_encode_output, 0, buf_encode_output.Length);
                        down_bandwidth += (uint)sendlen;
                        if (sendlen <= buf_encode_output.Length)
                        {
                            VideoSendSerialProtoEvent downEvent = new VideoSendSerialProtoEvent(DataManager.CMD_ID_SEND_CUSTOM_DATA);
                            downEvent.proto = GetSubData(buf_encode_output, sendlen);
                            PostToSerailPort(downEvent);
                        }
                    }
                }
                else
                {
                    if (ev.id == (int)EventID.QuitThread)
                    {
                        // Leaving the loop here is the only way to reach OnDestroy, which frees
                        // the unmanaged buffers.
                        break;
                    }
                    loop.SendEvent(ev);
                }

                // Speed debug

                cur_time_stap = DateTime.Now.Ticks;
                // 10,000,000 ticks is one second. The accumulated byte counts are snapshotted and
                // restarted.
                if (cur_time_stap - last_time_stap > 10000000)//1秒计算一次带宽
                {
                    last_time_stap = cur_time_stap;
                    vtm_up_speed = up_bandwidth;
                    vtm_down_speed = down_bandwidth;
                    up_bandwidth = 0;
                    down_bandwidth = 0;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and the loop continues with the next pass.
                Debuger.Error(DebugLogEnum.GAMESERVICE, ex.Message);
                Debuger.Error(DebugLogEnum.GAMESERVICE, ex.Source);
                Debuger.Error(DebugLogEnum.GAMESERVICE, ex.StackTrace);
                // 捕获其他可能的错误
            }
        }
        OnDestroy();
        Debuger.Log(DebugLogEnum.RONGYU, "RedundancyUpLinkThread Thread Exit");
    }

    #endregion

    private UInt16 GetCMDID(byte[] data)
    {
        if (data == null || data.Length < 6)
        {
            return 0;
        }
        return (UInt16)(data[5] | (data[6] << 8));
    }

    // 上行数据冗余处理
    private void OnRedundancyUpLink(RedundancyUpLinkEvent ev)
    {
        if (ev.data == null || ev.data.Length == 0)
        {
            return;
        }

        RmProtoOptimizer.rm_proto_optim_decode_in(desc, ev.data, (ushort)ev.data.Length);
        // Only one decoded packet is taken per event, and it goes straight to the robot UDP loop.
        // Any further packets are drained, with command-id routing, on the next idle pass.
        int recvlen = RmProtoOptimizer.rm_proto_optim_decode_out(desc, buf);
        if (recvlen != 0)
        {
            up_bandwidth += (uint)recvlen;
            Marshal.Copy(buf, buf_output, 0, recvlen);
            SendRobotUDPProtoEvent postevent = new SendRobotUDPProtoEvent();
            postevent.data = new byte[recvlen];
            Array.Copy(buf_output, postevent.data, recvlen);
            ThreadPool.RobotUDPLoop.PostEvent(postevent);
        }
    }

    private void OnDestroy()
    {
        if (notifier != null)
        {
            notifier.Clear();
        }
        // This runs only after the worker loop has exited, so no native call can still be writing
        // into these buffers.
        Marshal.FreeHGlobal(buf);
        Marshal.FreeHGlobal(buf_encode);
    }

    // 下行数据冗余处理
    private void OnRedundancyDownLink(RedundancyDownLinkEvent ev)
    {
        if (ev.data == null)
        {
            return;
        }

        // Both native calls get the current time in microseconds. The encoder uses it to decide
        // retransmission and how packets are combined.
        RmProtoOptimizer.rm_proto_optim_encode_in(desc, ev.data, (ushort)ev.data.Length, (ulong)DateTime.Now.Ticks / 10);
        // One priority packet is sent at once. Any others wait for the idle drain or for
        // RedunEncode.
        int sendlen = RmProtoOptimizer.rm_proto_optim_encode_out_priority(desc, buf_encode, (ulong)DateTime.Now.Ticks / 10);
        if (sendlen != 0)
        {
            Marshal.Copy(buf_encode, buf_encode_output, 0, buf_encode_output.Length);
            down_bandwidth += (uint)sendlen;
            if (sendlen <= buf_encode_output.Length)
            {
                VideoSendSerialProtoEvent downEvent = new VideoSendSerialProtoEvent(DataManager.CMD_ID_SEND_CUSTOM_DATA);
                downEvent.proto = GetSubData(buf_encode_output, sendlen);

                PostToSerailPort(downEvent);
            }
        }
    }

    private void OnTimeTick()
    {
        // 请求心跳
        RMClientAssist.App.SendHeartBeat |= 0xFC;

        DateTime curTime = DateTime.Now;
        TimeSpan timeSpan = curTime - m_lastTime;
        // Normal-priority packets are flushed only when more than 25 ms have passed since the last
        // flush.
        if (timeSpan.TotalMilliseconds > 25)
        {
            m_lastTime = curTime;
            RedunEncode();
        }
        if ((curTime - m_onesecondtimer).TotalMilliseconds > 1000) //1s统计一次
        {
            m_onesecondtimer = curTime;
            SerialPortDataSpeed serialportdataspeed = new SerialPortDataSpeed(Process.GetCurrentProcess().Id, ProcessType.SerialPort, ThreadType.Redundancy,
            DataManager.Instance.tc2pc, DataManager.Instance.pc2tc, DataManager.Instance.ccs2pc, DataManager.Instance.pc2ccs, DataManager.Instance.rc2pc, DataManager.Instance.pc2rc, DataManager.Instance.ccs2pc_error);
            byte[] protoserialportdataspeed = serialportdataspeed.ToByteArray();

            TTLVMessage ttlvMessage = new TTLVMessage
            {
                Type = (int)ProtocolType.SerialPortDataSpeed,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Length = protoserialportdataspeed.Length,
                Value = protoserialportdataspeed
            };
            byte[] datasseriral = ttlvMessage.ToByteArray();
            RMClientAssist.App.SendData(datasseriral);
            // Only the video and CCS counters are reset here. RCSerialThread resets the RC ones
            // after its own report.
            DataManager.Instance.pc2tc = 0;
            DataManager.Instance.tc2pc = 0;
            DataManager.Instance.ccs2pc = 0;
            DataManager.Instance.pc2ccs = 0;
        }
    }

    private void RedunEncode()
    {
        int sendlen = 0;
        while (true)
        {
            // 下行链路 密集数据编码
            sendlen = RmProtoOptimizer.rm_proto_optim_encode_out_normal(desc, buf_encode, (ulong)DateTime.Now.Ticks / 10);
            if (sendlen == 0)
            {
                break;
            }
            Marshal.Copy(buf_encode, buf_encode_output, 0, buf_encode_output.Length);
            down_bandwidth += (uint)sendlen;
            if (sendlen <= buf_encode_output.Length)
            {
                VideoSendSerialProtoEvent downEvent = new VideoSendSerialProtoEvent(DataManager.CMD_ID_SEND_CUSTOM_DATA);
                downEvent.proto = GetSubData(buf_encode_output, sendlen);

                PostToSerailPort(downEvent);
            }
        }
    }

    public Byte[] GetSubData(Byte[] input, int len)
    {
        Byte[] outMsg = new Byte[len];
        // The first len bytes are copied into a new array. A len longer than input makes
        // Array.Copy throw.
        System.Array.Copy(input, outMsg, len);
        return outMsg;
    }

    public static void rmproto_log_out(IntPtr log)
    {
        // The native log argument is read as a null-terminated ANSI string.
        Debuger.Log(DebugLogEnum.RONGYU, Marshal.PtrToStringAnsi(log));
    }

    public void PostToSerailPort(BaseEvent ev)
    {
        // A tc_version of 0 routes downlink packets to the Video2025 port loop. Any other value
        // routes them to the VideoPort loop.
        if (RMClientAssist.App.tc_version == 0)
        {
            ThreadPool.Video2025PortLoop.PostEvent(ev);
        }
        else
        {
            ThreadPool.VideoPortLoop.PostEvent(ev);
        }
    }
}
