/*
 * Runs the remote-control serial-port worker: an event loop that forwards queued RC data to the
 * serial port and, on timer ticks, reports heartbeat, connection state and traffic statistics.
 * WorkerProc registers the RCSerialData and TimerTick handlers, then sleeps on messageEvent and
 * drains every queued event on each wake-up until a QuitThread event arrives. Each data event adds
 * its latency to a running average and its length to the pc2rc counter before SendProto writes it.
 * The tick handler sends per-second reports, resets the RC byte counters, and every 100 ms reports
 * whether data was sent recently.
 */
using System;
using System.Diagnostics;
using System.Threading;

public class RCSerialThread : SerialPortThread
{
    private DateTime m_synTime = DateTime.Now;  //初始化时间
    /// <summary>
    /// sum, count and avag hold the running latency statistics for every forwarded RC packet, in
    /// milliseconds. They are never reset here.
    /// </summary>
    public int sum = 0;
    public float avag = 0;
    public int count = 0;
    private byte isSent = 0;

    public RCSerialThread(EventLoop loop) : base(loop)
    {
        m_threadtype = ThreadType.RemoteControl;
        threadName = "rc";
    }

    #region Thread Functions
    protected override void WorkerProc()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "rc Serial Port Start");
        Debuger.Log(DebugLogEnum.GAMESERVICE, "RCSerialPortThread线程ID：" + GetCurrentThreadId());

        m_loop.AddEvent((int)EventID.RCSerialData, OnRCSerialData);
        m_loop.AddEvent((int)EventID.TimerTick, OnTimerTick);

        BaseEvent ev = null;
        Random random = new Random((int)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Boolean isExitThread = false;

        // event loop
        while (!isExitThread)
        {
            try
            {
                m_loop.messageEvent.WaitOne();

                // A single wake-up may cover several posted events, so the queue is drained until
                // GetEvent returns null.
                while (true)
                {
                    ev = m_loop.GetEvent();
                    if (ev == null)
                    {
                        break;
                    }
                    // After QuitThread the thread exits, and any events still queued behind it are
                    // not dispatched.
                    if (ev.id == (int)EventID.QuitThread)
                    {
                        OnQuitThread();
                        isExitThread = true;
                        break;
                    }
                    else
                    {
                        // Every other event goes to m_loop.SendEvent for dispatch, which is how
                        // OnRCSerialData and OnTimerTick are reached.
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
        Debuger.Log(DebugLogEnum.GAMESERVICE, "RCSPortThread Exit");
    }

    private void OnRCSerialData(RCSerialDataEvent ev)
    {
        //计算收到数据到发送到主送串口的时间
        int sendLatency = (int)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ev.Timestamp);
        sum += sendLatency;
        count++;
        avag = sum * 1.0f / count;

        // The byte count is cast to ushort before it is added to pc2rc. SendSerialPortDataSpeed
        // resets pc2rc to zero once per second.
        DataManager.Instance.pc2rc += (ushort)ev.data.Length;
        SendProto(ev.data);
    }
    #endregion

    #region Serial Port processings
    public override void OnDataReceive()
    {

    }

    public override void OnDataReceive(byte[] data)
    {

    }

    public void OnTimerTick(TimerTickEvent ev)
    {
        // 请求心跳
        RMClientAssist.App.SendHeartBeat = 0xFF;

        DateTime curTime = DateTime.Now;
        TimeSpan timeSpan = curTime - m_lastTime;
        TimeSpan sentTimeSpan = curTime - m_sentTime;
        TimeSpan synTimeSpan = curTime - m_synTime;
        // Only when more than 1000 ms have passed since m_lastTime are the device-node check,
        // heartbeat, connection status and speed report sent.
        if (timeSpan.TotalMilliseconds > 1000)//默认1秒
        {
            m_lastTime = curTime;
            Debuger.Log(DebugLogEnum.GAMESERVICE, "rcs tick");
            OnCheckDeviceNodes();
            //向客户端发送该线程的 identidy
            HeartbeatProtocol heartbeat = new HeartbeatProtocol(Process.GetCurrentProcess().Id, ProcessType.RemoteSerialPort, ThreadType.RemoteControl);
            byte[] protoheartbeat = heartbeat.ToByteArray();

            TTLVMessage ttlvMessage = new TTLVMessage
            {
                Type = (int)ProtocolType.Heartbeat,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Length = protoheartbeat.Length,
                Value = protoheartbeat
            };
            byte[] dataheartbeat = ttlvMessage.ToByteArray();
            RMClientAssist.App.SendData(dataheartbeat);

            //发送串口状态
            var data = new byte[1] { (byte)(m_isConnected ? 1 : 0) };
            RMClientAssist.App.SendData(ProcessType.RemoteSerialPort, ThreadType.RemoteControl, ProtocolType.RSISConnected, data);//测试需要用

            SendSerialPortDataSpeed();
        }

        //发数据状态
        if (sentTimeSpan.TotalMilliseconds > 100)
        {
            isSent = 0;
        }
        else
        {
            isSent = 1;
        }
        // The sent flag is reported at most once per 100 ms, using its own m_synTime timer,
        // independent of the 1-second report.
        if (synTimeSpan.TotalMilliseconds > 100) //每100ms发送一次
        {
            m_synTime = curTime;
            var sentdata = new byte[1] { isSent };
            RMClientAssist.App.SendData(ProcessType.RemoteSerialPort, ThreadType.RemoteControl, ProtocolType.RThreadIsSent, sentdata);//测试需要用
        }
    }

    public void SendSerialPortDataSpeed()
    {
        SerialPortDataSpeed serialportdataspeed = new SerialPortDataSpeed(Process.GetCurrentProcess().Id, ProcessType.RemoteSerialPort, ThreadType.RemoteControl,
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
        // Only the RC counters are reset here, so the next report covers one interval.
        // RedundancyThread resets the video and CCS counters.
        DataManager.Instance.pc2rc = 0;
        DataManager.Instance.rc2pc = 0;
    }
    #endregion
}
