/*
 * Runs the custom-controller serial thread: it registers two handlers on its loop, runs the loop
 * until quit, then calls OnQuitThread. Reverse-link data from other threads is counted into pc2ccs
 * and written to the port. Bytes read from the port are counted into ccs2pc and posted to
 * RedundancyLoop as downlink events. About once a second, on a timer tick, it checks the device
 * nodes and reports the connection state to the client twice: as ConnectUpdate data and as a
 * PerformanceSystem message.
 */
using System;

// 自定义控制器串口（裁判系统学生串口，115200）：收到机器人的 0x0309 反向链路数据写给控制器，控制器发来的数据经冗余线程发往机器人
public class CCSerialThread : SerialPortThread
{
    public CCSerialThread(EventLoop loop) : base(loop)
    {
        m_threadtype = ThreadType.CustomController;
        threadName = "ccs";
    }

    protected override void WorkerProc()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "ccs Serial Port Start");
        Debuger.Log(DebugLogEnum.GAMESERVICE, "CCSerialThread线程ID：" + GetCurrentThreadId());

        // Handlers are registered on this thread before Run. Events posted earlier wait in the
        // queue and are handled once Run starts.
        m_loop.AddEvent((int)EventID.CCS2025ReverseLinkData, new Action<CCS2025ReverseLinkDataEvent>(OnReverseLinkData));
        m_loop.AddEvent((int)EventID.TimerTick, new Action<TimerTickEvent>(OnTimerTick));

        m_loop.Run();
        OnQuitThread();
        Debuger.Log(DebugLogEnum.GAMESERVICE, "CCSPortThread Exit");
    }

    private void OnReverseLinkData(CCS2025ReverseLinkDataEvent ev)
    {
        // The length is cast to ushort, so the shared counter wraps past 65535.
        DataManager.Instance.pc2ccs += (ushort)ev.data.Length;
        SendProto(ev.data);
    }

    public override void OnDataReceive(byte[] data)
    {
        DataManager.Instance.ccs2pc += (ushort)data.Length;
        ThreadPool.RedundancyLoop.PostEvent(new RedundancyDownLinkEvent { data = data });
    }

    public void OnTimerTick(TimerTickEvent ev)
    {
        DateTime curTime = DateTime.Now;
        // Ticks arrive about every 10 ms, and this check limits the work to roughly once a second.
        if ((curTime - m_lastTime).TotalMilliseconds > 1000)
        {
            m_lastTime = curTime;
            OnCheckDeviceNodes();

            byte isConnected = (byte)(m_isConnected ? 1 : 0);
            RMClientAssist.App.SendData(ProcessType.SerialPort, ThreadType.CustomController, ProtocolType.ConnectUpdate, new byte[1] { isConnected });

            S1_PerformanceSystemProtocol performance = new S1_PerformanceSystemProtocol(Environment.ProcessId, isConnected);
            TTLVMessage message = new TTLVMessage((ushort)ProtocolType.PerformanceSystem, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), performance.ToByteArray());
            RMClientAssist.App.SendData(message.ToByteArray());
        }
    }
}
