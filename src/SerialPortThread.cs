/*
 * Base class for threads that each own one serial device. It finds the COM port number for its
 * device type, opens the port off the event-loop thread, and moves bytes through a dedicated read
 * thread and a dedicated write thread. Each OnCheckDeviceNodes call opens the port when the device
 * is present, and posts a close when the device disappears, the handle dies or the read thread
 * reports an error. Received bytes reach subclasses through OnDataReceive(byte[]), and outgoing
 * packets go through SendProto into a bounded queue that the write thread drains. m_curPort is
 * shared by all these threads and is read or swapped only under m_lockCurPort; the volatile flags
 * let the threads signal one another.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;

public class SerialPortThread : WorkerThread
{
    protected SerialPort m_curPort;
    protected readonly object m_lockCurPort = new object();
    protected string curPortName;
    protected int port_num = 0;
    protected volatile bool m_isConnected = false;
    protected DateTime m_lastTime = DateTime.Now;
    protected DateTime m_sentTime = DateTime.Now;
    protected ThreadType m_threadtype;
    protected string threadName = "";

    private volatile bool endLoop = false;

    // 读取线程
    private System.Threading.Thread _readThread;
    /// <summary>
    /// Set by the read thread on a non-timeout error and consumed by the next OnCheckDeviceNodes
    /// call, which posts the close from there.
    /// </summary>
    private volatile bool readError = false;

    // 关闭任务标志，防止短时间内重复投递多个关闭任务
    private volatile bool _isClosePosted = false;

    // 写线程及队列，把串口写入操作从 UI/逻辑线程剥离，防止半双工串口反压阻塞
    private readonly BlockingCollection<byte[]> _writeQueue = new BlockingCollection<byte[]>(1024);
    private System.Threading.Thread _writeThread;
    private int ccsportCount = 0;

    private bool _continueReading = true;

    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();

    public SerialPortThread(EventLoop loop) : base(loop)
    {

    }

    /// <summary>
    /// Requests a close without blocking. The first call marks the port disconnected and runs
    /// ClosePort on the thread pool, and any call made before that ClosePort finishes is ignored.
    /// Running on the pool also lets the write thread request a close, because ClosePort joins the
    /// write thread and could not do that from the write thread itself.
    /// </summary>
    private void ClosePortInternal()
    {
        if (_isClosePosted)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, threadName + " ClosePortInternal: 正在关闭中，跳过重复调用");
            return;
        }
        _isClosePosted = true;
        m_isConnected = false;
        // 放在线程池上异步执行，避免阻塞 EventLoop 线程
        Task.Run(() =>
        {
            try { ClosePort(); }
            finally { _isClosePosted = false; }
        });
    }

    public void OnQuitThread()
    {
        ClosePort();
        RC150USBThread.Instance.OnQuitThread();
        Debuger.Log(DebugLogEnum.GAMESERVICE, threadName + " thread exit");
    }

    // ================================================================
    // 专用读取线程：循环调用 BaseStream.Read 阻塞等待，
    // 收到数据立刻处理并回环，不受任何 Windows 事件/定时器影响。
    // ================================================================
    private void ReadThreadProc()
    {
        // Each pass takes a fresh snapshot of m_curPort, so the thread stops once ClosePort has
        // nulled or closed it. Read waits up to the 300 ms ReadTimeout set in OpenPort.
        while (!endLoop)
        {
            SerialPort port;
            lock (m_lockCurPort) { port = m_curPort; }
            if (port == null || !port.IsOpen) break;

            try
            {
                int n = port.Read(buffer, 0, buffer.Length);
                if (n > 0)
                {
                    // Only the n bytes read are copied into a new array (n = 7 gives a 7-byte
                    // array), so the handler can keep it while buffer is reused by the next Read.
                    var data = new byte[n];
                    Buffer.BlockCopy(buffer, 0, data, 0, n);
                    OnDataReceive(data);
                }
            }
            catch (TimeoutException) { /* 无数据，继续等待 */ }
            catch (Exception ex)
            {
                Debuger.Error(DebugLogEnum.GAMESERVICE, threadName + "串口读取异常:" + ex.Message + ex.StackTrace);
                readError = true;
                break;
            }
        }
    }

    public void OnCheckDeviceNodes()
    {
        

        // 读取线程检测到错误时，通过此检查触发关闭
        if (readError)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, threadName + " 读取串口失败，投递关闭任务");
            readError = false;
            ClosePortInternal();
            return;
        }

        int baudrate = 961200;

        if (m_threadtype == ThreadType.RemoteControl)
        {
            port_num = DeviceInfo.GetBrirerelSerialPort();
        }
        else if (m_threadtype == ThreadType.CustomController)
        {
            ccsportCount++;
            port_num = DeviceInfo.GetCCSSerialPort();
            baudrate = 115200;
        }
        else if (m_threadtype == ThreadType.VideoPort)
        {
            port_num = DeviceInfo.GetVideoSerialPort();
        }
        else if (m_threadtype == ThreadType.Video2025Port)
        {
            port_num = DeviceInfo.GetNewVideoSerialPort();
        }
        // port_num is a field, so a thread type not matched above keeps its previous value, which
        // starts at 0 and so returns here.
        if (port_num == 0)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, threadName + " 未获取到串口");
            return;
        }
            

        // port_num == -1 表示设备已拔出
        if (port_num == -1)
        {
            if (m_isConnected)
            {
                Debuger.Log(DebugLogEnum.GAMESERVICE, threadName + " 设备消失，关闭串口");
                ClosePortInternal();
            }
            return;
        }

        // 双重检查：端口号没变化 + 串口句柄已失效，说明串口被拔出但 DataReceived 未触发
        bool portOpen;
        lock (m_lockCurPort) { portOpen = (m_curPort != null && m_curPort.IsOpen); }
        // Covers a handle that closed while the port is still marked connected, which the
        // port-number check above cannot see.
        if (!portOpen && m_isConnected)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, threadName + " 轮询检测到串口已拔出");
            ClosePortInternal();
            return;
        }

        // 设备正常存在，尝试打开串口
        bool hasPort;
        lock (m_lockCurPort)  hasPort = (m_curPort != null);
        // Opens only when the thread is neither connected nor holding a port object; for example,
        // port_num 5 opens COM5. A port still held during a pending close blocks this until
        // ClosePort clears it.
        if (!m_isConnected && !hasPort)
        {
            OpenPort("COM" + port_num, baudrate);
        }
    }

    // 本地buffer和临时列表
    private byte[] buffer = new byte[10240];

    public void OpenPort(string portname, int baudrate)
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "打开" + threadName + "串口:" + portname);

        // 检查是否正在关闭中
        if (_isClosePosted)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, threadName + " 正在关闭中，跳过本次打开，下次 tick 重试");
            return;
        }

        Task.Run(() =>
        {
            try
            {
                int portNum;
                // The text after the first three characters must parse to a positive number: COM5
                // passes, while COM0 or COMX is rejected. A name of three characters or fewer is
                // parsed whole.
                if (!int.TryParse(portname.Length > 3 ? portname.Substring(3) : portname, out portNum) || portNum <= 0)
                {
                    Debuger.Log(DebugLogEnum.GAMESERVICE, "打开" + threadName + "串口失败：无效端口名 " + portname);
                    return;
                }

                SerialPort port;
                lock (m_lockCurPort) { port = m_curPort; }
                if (port != null && port.IsOpen)
                {
                    ClosePort(); // 如果串口已经打开，关闭它
                }

                // 创建并配置新的串口实例
                var newPort = new SerialPort(portname)
                {
                    BaudRate = baudrate,
                    DataBits = 8,
                    Parity = Parity.None,
                    StopBits = StopBits.One,
                    ReadTimeout = 300,
                    ReadBufferSize = 10240,
                    WriteTimeout = 300
                };
                newPort.Open();

                Thread.Sleep(300); // 等待一段时间以确保端口打开

                // Published only after Open and the 300 ms wait, so other threads never see a port
                // before Open has succeeded.
                lock (m_lockCurPort)  m_curPort = newPort;

                m_isConnected = true;
                // 在确认端口有效后再初始化端口的各项参数
                InitPort();

                // 启动专用读取线程（替代 DataReceived，不受 Windows 事件延迟影响）
                endLoop = false;
                // endLoop must be cleared before Start, because the previous ClosePort left it
                // true and the read loop would otherwise exit at once.
                _readThread = new System.Threading.Thread(ReadThreadProc) { IsBackground = true };
                _readThread.Start();

                // 启动写线程，从队列取出数据写入串口，避免上层 Write() 调用被慢速串口反压阻塞
                _writeThread = new System.Threading.Thread(WriteThreadProc) { IsBackground = true, Name = threadName + "_write" };
                // Started after m_curPort is set, because the write loop exits when it finds the
                // queue empty and m_curPort null.
                _writeThread.Start();

                curPortName = newPort.PortName;

                Debuger.Log(DebugLogEnum.GAMESERVICE, "打开" + threadName + "串口成功");
            }
            catch (Exception ex)
            {
                // m_curPort is assigned only after Open succeeds, so a failed Open leaves no port
                // behind and the next OnCheckDeviceNodes call tries again.
                m_isConnected = false;
                Debuger.Log(DebugLogEnum.GAMESERVICE, ex.Message);
                Debuger.Log(DebugLogEnum.GAMESERVICE, ex.StackTrace);
                Debuger.Log(DebugLogEnum.GAMESERVICE, "打开" + threadName + "串口失败");
            }

        });

    }

    /// <summary>
    /// Order matters here. The flags are set first, then the port reference is swapped to null
    /// under the lock so both worker threads see null on their next snapshot. The port is then
    /// closed and disposed, each thread is given up to 500 ms to exit, the queue is emptied, and
    /// m_isConnected is cleared last.
    /// </summary>
    public void ClosePort()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "开始关闭" + threadName + "串口:" + curPortName);
        endLoop = true; // 确保循环线程退出
        readError = false;
        SerialPort port;
        lock (m_lockCurPort)
        {
            port = m_curPort;
            m_curPort = null; // 立即将引用置空，防止其他线程继续使用
        }
        if (port != null)
        {
            try
            {
                if (port.IsOpen)
                {
                    port.Close();
                }
                port.Dispose();
                 

                Debuger.Log(DebugLogEnum.GAMESERVICE, "关闭" + threadName + "串口句柄完成");
            }
            catch (Exception ex)
            {
                Debuger.Warning(DebugLogEnum.GAMESERVICE, $"关闭{threadName}串口失败:{ex}");
            }
        }

        // 等待读取线程退出
        if (_readThread != null && _readThread.IsAlive)
        {
            if (!_readThread.Join(500))
                Debuger.Warning(DebugLogEnum.GAMESERVICE, threadName + " 读取线程 Join 超时，强制放弃");
        }
        _readThread = null;

        // 等待写线程退出（端口已关闭，队列剩余数据写不出去，取消等待直接退出）
        if (_writeThread != null && _writeThread.IsAlive)
        {
            if (!_writeThread.Join(500))
                Debuger.Warning(DebugLogEnum.GAMESERVICE, threadName + " 写线程 Join 超时，强制放弃");
        }
        _writeThread = null;

        // 清空写队列中的残留数据（端口已关闭，没有意义了）
        while (_writeQueue.TryTake(out _)) { }
        m_isConnected = false;

        Debuger.Log(DebugLogEnum.GAMESERVICE, "关闭" + threadName + "串口完成");
    }

    public virtual void InitPort()
    {

    }

    /// <summary>
    /// Hook for subclasses, called on the read thread with each chunk read; the base class ignores
    /// it.
    /// </summary>
    public virtual void OnDataReceive(byte[] data)
    {
        
    }

    // 若子类还在用旧的. Add(buffer,...) 机制，此方法仍可用，但建议改为直接处理字节
    public virtual void OnDataReceive()
    {
        try
        {
            SerialPort port;
            lock (m_lockCurPort) { port = m_curPort; }
            if (port == null || !port.IsOpen) return;

            // 最多读取10KiB
            byte[] buffer = new byte[10240];

            // Reads whatever is waiting, up to 10240 bytes, and forwards the trimmed array to
            // App.SendData tagged with ProcessType.SerialPort and this thread's type; for example,
            // 12 bytes read are sent as a 12-byte array.
            int bytesRead = port.Read(buffer, 0, buffer.Length);

            if (bytesRead == 0)
                return;
            Array.Resize(ref buffer, bytesRead);

            RMClientAssist.App.SendData(ProcessType.SerialPort, m_threadtype, buffer);
        }
        catch (Exception ex)
        {
            Debuger.Warning(DebugLogEnum.GAMESERVICE, $"{threadName}串口读取失败:{ex}");

            // Timeouts, recognised by exception type or by a message ending in has timed-out., are
            // not treated as errors. Anything else sets readError for OnCheckDeviceNodes to act
            // on.
            if (ex is TimeoutException)
                return;

            if (ex.Message.EndsWith("has timed-out."))
                return;

            // 其他IO错误将标记读取异常
            readError = true;
        }
    }

    private void SerialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
    {
        // A break condition on the line is treated as the device going away, and a close is
        // posted.
        if (e.EventType == SerialPinChange.Break)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, threadName + " Serial port closed (PinChanged).");
            // 立即关闭串口连接，并释放资源
            ClosePortInternal();
        }
    }

    private void M_curPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "M_curPort_ErrorReceived called.");

        
    }

    void M_curPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (SerialPortPendingClose)
        {
            return;
        }
        OnDataReceive();
    }

    private bool SerialPortPendingClose = false;

    // ================================================================
    // 写线程工作体：从队列取出数据逐个写入串口，避免在调用者的
    // 逻辑/UI 线程上直接 Write()，后者在半双工串口忙时会卡死。
    // ================================================================
    private void WriteThreadProc()
    {
        while (true)
        {
            byte[] package;
            try
            {
                // Waits at most 200 ms for a packet. When none arrives, the thread exits if the
                // port has been cleared and otherwise keeps waiting.
                if (!_writeQueue.TryTake(out package, 200))
                {
                    // 队列空且端口已不存在，退出线程
                    SerialPort curPort;
                    lock (m_lockCurPort) { curPort = m_curPort; }
                    if (curPort == null) break;
                    continue;
                }
            }
            catch (InvalidOperationException) { break; }

            SerialPort port;
            lock (m_lockCurPort) { port = m_curPort; }
            // A packet taken while the port is null or closed is discarded, not put back in the
            // queue.
            if (port == null) continue;

            if (!port.IsOpen) continue;

            try
            {
                long start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                port.Write(package, 0, package.Length);
                m_sentTime = DateTime.Now;
                long duration = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - start;
                // A write that returns but took longer than 500 ms (for example 620 ms) is handled
                // like a failed write: a close is posted and this thread ends.
                if (duration > 500)
                {
                    Debuger.Log(DebugLogEnum.GAMESERVICE, $"{threadName} write time：{duration}ms 超时，关闭串口");
                    ClosePortInternal();
                    break;
                }
            }
            catch (Exception ex)
            {
                Debuger.Warning(DebugLogEnum.GAMESERVICE, $"{threadName}串口写入失败:{ex}");
                ClosePortInternal();
                break;
            }
        }
    }

    /// <summary>
    /// Never blocks the caller. Packets are dropped while disconnected, and TryAdd fails at once
    /// when 1024 packets are already queued.
    /// </summary>
    public void SendProto(byte[] package)
    {
        if (!m_isConnected)
        {
            return;
        }
        if (!_writeQueue.TryAdd(package))
        {
            Debuger.Warning(DebugLogEnum.GAMESERVICE, threadName + " 写队列已满，丢弃一个包");
        }
    }
}
