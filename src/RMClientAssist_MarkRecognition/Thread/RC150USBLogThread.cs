/*
 * Captures the log stream of a USB device matched by VendorId and ProductId and writes it to
 * binary log files under the logs folder, whose size an AsyncFolderSizeMonitor watches. Each
 * CheckUSBPort call opens the device when it is present, or closes it when it is gone or after the
 * reader thread set readError. OpenUSBPort starts a reader thread and a process thread joined by a
 * bounded queue: the reader copies each USB transfer into it, and the processor passes each chunk
 * to HighFrequencyBinaryLogger. CloseUSBPort stops the reader, completes the queue so the
 * processor drains and exits, and then releases the device.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.Loader;
using System.Threading;
using LibUsbDotNet;
using LibUsbDotNet.Main;

public class RC150USBLogThread
{
    private static RC150USBLogThread m_Ins;
    //摄像头授权图传定义的VID 和 PID
    private const int VendorId = 0x2CA3;  // 11427
    private const int ProductId = 0x1020; // 4128
    /// <summary>
    /// These fields are static, so the device, reader and interface handle are shared by every
    /// instance.
    /// </summary>
    static UsbDevice usbDevice;
    static UsbEndpointReader reader;
    static IUsbDevice wholeUsbDevice;
    //线程

    private Thread _readThread;
    private Thread _processThread;
    private BlockingCollection<byte[]> _dataQueue;

    /// <summary>
    /// These flags cross threads: CloseUSBPort clears keepRead to stop the reader, and the reader
    /// sets readError for the next CheckUSBPort to act on.
    /// </summary>
    private bool keepRead;
    private bool readError = false;
    protected bool m_isConnected;
    public bool m_IsDecoding;

    //监视图传日志文件夹文件夹大小自动删除
    AsyncFolderSizeMonitor monitor;
    private const string targetFolder = "logs";
    private const int maxSizeGB = 20;

    HighFrequencyBinaryLogger logger;

    public static RC150USBLogThread Instance
    {
        get
        {
            if (m_Ins == null)
            {
                m_Ins = new RC150USBLogThread();
            }
            return m_Ins;
        }
    }
    /// <summary>
    /// Reused by every read; each transfer is copied out before it is queued, so the next read
    /// cannot overwrite a queued chunk.
    /// </summary>
    private byte[] buffer = new byte[10240];


    /// <summary>
    /// Creates the logs folder if it is absent, opens the binary logger there and starts the folder
    /// size monitor; the USB device itself is opened only by OpenUSBPort.
    /// </summary>
    public RC150USBLogThread()
    {
        string logFolder = targetFolder;
        //检查文件夹是否存在
        if (!System.IO.Directory.Exists(logFolder))
        {
            //创建文件夹
            System.IO.Directory.CreateDirectory(logFolder);
        }

        logger = new HighFrequencyBinaryLogger(logFolder, "Whole-SdrLog ", 1048576, 1073741824L);

        monitor = new AsyncFolderSizeMonitor(targetFolder, maxSizeGB);
        monitor.StartMonitoring();
    }


    private void ReadThreadProc()
    {
        try
        {
            while (keepRead)
            {
                //这个读取函数是阻塞函数，除非设置超时时间
                int transferred;
                // The second argument is the LibUsbDotNet timeout in milliseconds, so a silent
                // device returns IoTimedOut about every 10.24 s, and keepRead is rechecked only
                // that often.
                ErrorCode ec = reader.Read(buffer, 10240, out transferred);
                if (ec == ErrorCode.None)
                {
                    if (transferred > 0)
                    {
                        //复制数据
                        byte[] data = new byte[transferred];
                        Buffer.BlockCopy(buffer, 0, data, 0, transferred);
                        // TryAdd without a timeout returns false at once when all 50 queue slots
                        // are full, and the chunk is then dropped.
                        _dataQueue.TryAdd(data);
                    }
                    else
                    {
                        // A zero-length success on a closed handle just loops again. On an open
                        // handle it counts as a failure and ends the loop, which leaves the close
                        // to CheckUSBPort.
                        if (!(usbDevice != null && usbDevice.IsOpen))
                        {
                            continue;
                        }
                        else
                        {
                            //打开的话 ，表明USB出现问题，需要关闭,然后轮询会自动打开
                            readError = true;

                            //记录关闭USB过程中，可能因为一直没有数据读写，导致这里关闭USB异常！！要把关闭的过程放在这个线程退出之后
                            break;
                        }



                    }

                }
                else
                {                   
                    if (ec == ErrorCode.IoTimedOut)
                    {
                        //这个错误是由设置了超时时间，超时产生
                        Debuger.Log(DebugLogEnum.GAMESERVICE, "图传日志线程读取数据超时");
                    }
                    else
                    {
                        Debuger.Error(DebugLogEnum.GAMESERVICE, "图传日志线程读取数据失败: " + ec);
                        readError = true;
                        break;

                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debuger.Error(DebugLogEnum.GAMESERVICE, "图传日志线程读取图传USB设备失败");
            Debuger.Error(DebugLogEnum.GAMESERVICE, ex.Message);
            Debuger.Error(DebugLogEnum.GAMESERVICE, ex.StackTrace);

            // Any exception ends the reader and flags the device to be closed on the next
            // CheckUSBPort.
            readError = true;
        }


    }


    private void ProcessThreadProc()
    {
        try
        {
            // GetConsumingEnumerable blocks for the next chunk and ends only after CompleteAdding
            // once the queue is empty, so queued chunks are still logged during a close.
            foreach (var data in _dataQueue.GetConsumingEnumerable())
            {
                //处理数据
                logger.Log(data);
            }
        }
        catch (Exception ex)
        {
            Debuger.Error(DebugLogEnum.GAMESERVICE, "图传日志线程处理数据失败");
            Debuger.Error(DebugLogEnum.GAMESERVICE, ex.Message);
            Debuger.Error(DebugLogEnum.GAMESERVICE, ex.StackTrace);
        }
    }

    //由轮询线程执行，这样10240，轮询会阻塞
    public void CheckUSBPort()
    {
        //先检查图传设备是否出现读取错误，没有可能会，检查到成功而反复开关图传设备
        if (readError)
        {
            // Closing here resets readError and m_isConnected, so a device that is still present
            // is reopened later in this same call.
            Debuger.Log(DebugLogEnum.GAMESERVICE, "图传日志线程读取图传USB设备失败,关闭USB设备");

            CloseUSBPort();
        }

        foreach (UsbRegistry regDevice in UsbDevice.AllDevices)
        {
            // Matches on VID and PID only. OpenUSBPort also needs MI_01 in the symbolic name, so a
            // device found here can still fail to open and is retried on the next call.
            if (regDevice.Vid == VendorId && regDevice.Pid == ProductId)
            {
                // Found it
                //不管当前是什么状态，因为是轮询线程，检测到射频，直接重开，
                //为的是应对摄像头一直连着，USB具体正常，但是视频不可用的情况，不知道是视频还是USB故障，直接粗暴重开一遍

                if (m_isConnected == false && usbDevice != null)
                {
                    // Covers a handle left behind when OpenUSBPort threw after the device had
                    // opened.
                    Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("图传日志线程检测到设备,但状态异常先关在开"));
                    CloseUSBPort();
                }
                if (m_isConnected == false)
                {
                    Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("图传日志线程检测到设备,打开USB"));
                    OpenUSBPort();
                }


                return;
            }
        }

        //没找到射频设备
        //关闭
        if (m_isConnected == true || usbDevice != null)
        {
            // With no matching device, any connected state or leftover handle is closed.
            Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("图传日志线程轮询检测到USB设备已经拔出"));

            CloseUSBPort();


        }

    }

    public void OpenUSBPort()
    {
        try
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("图传日志线程打开图传USB设备"));
            if (usbDevice != null && usbDevice.IsOpen)
            {
                Debuger.Log(DebugLogEnum.GAMESERVICE, "图传日志线程USB设备已经打开,先关闭重开");
                CloseUSBPort();
            }
            //打开指定VID PID的USB设备
            foreach (UsbRegistry regDevice in UsbDevice.AllDevices)
            {

                // The interface name is checked in both letter cases, and the first matching entry
                // that opens ends the search.
                if (regDevice.Vid == VendorId && regDevice.Pid == ProductId && (regDevice.SymbolicName.Contains("MI_01") || regDevice.SymbolicName.Contains("mi_01")))
                {
                    if (regDevice.Open(out usbDevice))
                    {
                        //选中了才跳出
                        break;
                    }

                }
            }
            // If nothing opened, m_isConnected stays false and the next CheckUSBPort tries again.
            if (usbDevice == null)
            {
                Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("未找到遥控器usb日志设备"));
                return;
            }


            wholeUsbDevice = usbDevice as IUsbDevice;
            // Configuration 1 and interface 1 are set only when the device object exposes
            // IUsbDevice, and CloseUSBPort releases interface 1 on the same condition.
            if (wholeUsbDevice != null)
            {
                //） 如果只使用设备的默认配置（通常是第一个配置），则不需要调用 SetConfiguration 方法。LibUsb 库会自动为设备选择并设置第一个配置。
                //一般单片机只有一个配置，后面更改
                wholeUsbDevice.SetConfiguration(1);
                // Claim interface #1.
                wholeUsbDevice.ClaimInterface(1);
            }

            //打开设备读取端点
            reader = usbDevice.OpenEndpointReader(ReadEndpointID.Ep02);
            // The queue must exist before either thread starts, since both use it, and keepRead is
            // set before the reader starts so its loop runs.
            _dataQueue = new BlockingCollection<byte[]>(50);

            keepRead = true;
            _readThread = new Thread(ReadThreadProc);
            _readThread.IsBackground = true;
            _readThread.Start();

            _processThread = new Thread(ProcessThreadProc);
            _processThread.IsBackground = true;
            _processThread.Start();

            Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("图传日志线程打开图传USB设备成功"));
            // Set only after both threads are running, so an exception anywhere above leaves it
            // false.
            m_isConnected = true;
        }
        catch (Exception ex)
        {
            m_isConnected = false;
            Debuger.Error(DebugLogEnum.GAMESERVICE, string.Format("图传日志线程打开图传USB设备失败"));
            Debuger.Error(DebugLogEnum.GAMESERVICE, ex.Message);
            Debuger.Error(DebugLogEnum.GAMESERVICE, ex.StackTrace);
        }
    }

    public void CloseUSBPort()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "图传日志线程开始关闭图传USB设备");

        // The reader stops before the queue is completed, because adding to a completed
        // BlockingCollection throws. The processor is joined only after CompleteAdding, because
        // until then it keeps waiting for chunks.
        keepRead = false;
       

        readError = false;
        //等待线程退出
        if (_readThread != null && _readThread.IsAlive)
        {
            // This wait can last up to one read timeout, because the reader checks keepRead only
            // between reads.
            _readThread.Join();
        }

        _readThread = null;

        if(_dataQueue != null )
        {
             _dataQueue.CompleteAdding();
        }
       

        if (_processThread != null && _processThread.IsAlive)
        {
            _processThread.Join();
        }
        _processThread = null;
        _dataQueue = null;
        Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("图传日志线程关闭读取"));

        // With no handle, or with one that is already closed, only the state is reset.
        if (usbDevice == null)
        {
            m_isConnected = false;
            return;
        }
        if (!usbDevice.IsOpen)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("图传日志线程图传USB已经属于关闭状态，直接返回"));
            usbDevice = null;
            m_isConnected = false;

            return;
        }
        Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("图传日志线程关闭图传USB"));
        try
        {
            if (usbDevice != null)
            {
                if (usbDevice.IsOpen == true)
                {
                    if (wholeUsbDevice != null)
                    {
                        wholeUsbDevice.ReleaseInterface(1);
                        Debuger.Log(DebugLogEnum.GAMESERVICE, "图传日志线程整个USB设备的接口已释放");
                    }

                    usbDevice.Close();
                    // UsbDevice.Exit releases the library-wide LibUsbDotNet resources after this
                    // device is closed.
                    UsbDevice.Exit();
                    //将usbDevice 设置为空，否则第二次打开的时候，执行到 usbDevice.Close(); 异常,这里和unity里面一样,释放内存
                    usbDevice = null;


                    Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("图传日志线程usbDevice已关闭"));
                }
            }
        }
        catch (System.Exception err)
        {
            Debuger.Warning(DebugLogEnum.GAMESERVICE, string.Format("图传日志线程关闭USB设备失败:{0}", err));
        }
        // Reached even when closing threw, so the next poll sees the port as disconnected.
        m_isConnected = false;
    }
    //退出线程不代表退出了软件，仅仅是那个线程直接不再运行函数
   
    public void OnQuitThread()
    {
        // Stops the size monitor before closing the device; the binary logger is not touched here.
        monitor.StopMonitoring();
        CloseUSBPort();
        Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("图传日志线程线程退出，关闭USB设备"));
       

    }
}
