/*
 * Polls for a USB device with the vendor and product ids below, opens its interface 0 and streams
 * bulk reads from endpoint 1 into the native RC150 video decoder. A reader thread copies each read
 * into a bounded queue, and a processing thread drains that queue into RC150.OnRecvVideoStream
 * until each chunk is consumed. CheckUSBPort is the polling entry point: it closes the device
 * after a read error, opens it when the device is listed but not connected, and closes it when the
 * device disappears. The device, reader and interface handles are static and shared by every
 * caller of the lazily created Instance. CloseUSBPort stops the threads in a fixed order before it
 * releases the interface and closes the device.
 */
using System;
using System.Management;
using System.Threading;
using System.Collections.Concurrent;
using System.Diagnostics;
using LibUsbDotNet.Main;
using LibUsbDotNet;

public class RC150USBThread
{
    //厂家自定义
    static private RC150USBThread m_Ins = null;

    const int VendorId = 0x2CA3;
    const int ProductId = 0x1020;

    static private UsbDevice usbDevice;
    static private UsbEndpointReader reader;
    static private IUsbDevice wholeUsbDevice;

    private Thread _readThread;//USB读取线程线程
    private Thread _processThread;//收到数据处理线程线程

    private BlockingCollection<byte[]> _dataQueue;//数据队列

    private bool keepRead = false;//继续读取USB数据标识
    private bool readError = false;//读取USB设备是否出错

    protected bool m_isConnected = false;//USB设备是否已连接
    public bool m_IsDecoding = false;//是否正在解码

    private DateTime m_lastEnqueueTime = DateTime.Now;
    private DateTime m_EnqueueTime = DateTime.Now;

    private DateTime m_lastDequeueTime = DateTime.Now;
    private DateTime m_DequeueTime = DateTime.Now;

    private byte[] buffer = new byte[10 * 1024];//缓存大小10k  
    private byte[] _arrayBForCpp = new byte[1048576];//1M
    private byte[] _arrayB = new byte[1048576];

    public RC150USBThread() { }

    public static RC150USBThread Instance
    {
        get
        {
            if (m_Ins == null)
            {
                m_Ins = new RC150USBThread();
            }
            return m_Ins;
        }
    }

    // USB读取线程函数
    private void ReadThreadProc()
    {
        try
        {
            while (keepRead)
            {
                int bytesRead;
                // Read blocks for up to 5000 ms, and a timeout only loops again. So keepRead is
                // re-checked at least every five seconds, which bounds how long CloseUSBPort's
                // Join can wait.
                ErrorCode ec = reader.Read(buffer, 5000, out bytesRead);
                if (ec == ErrorCode.None)
                {
                    // A successful read of zero bytes from a device that is still open is treated
                    // as a failure. The loop ends, and the next CheckUSBPort call closes the
                    // device and reopens it.
                    if (bytesRead > 0)
                    {
                        // The bytes are copied out because buffer is overwritten by the next Read
                        // while the processing thread may still be holding this chunk.
                        byte[] data = new byte[bytesRead];
                        System.Buffer.BlockCopy(buffer, 0, data, 0, bytesRead);
                        // The queue is bounded to 50 chunks, and TryAdd without a timeout returns
                        // false at once when it is full. The chunk is then dropped, so the reader
                        // never blocks on a slow decoder.
                        _dataQueue.TryAdd(data);
                        //线程之间交互数据
                    }
                    else if (usbDevice != null && usbDevice.IsOpen)
                    {
                        readError = true;
                        break;
                    }
                    continue;
                }
                else if (ec == ErrorCode.IoTimedOut)
                {
                    Debuger.Log(DebugLogEnum.GAMESERVICE, "读取数据超时");
                    continue;
                }
                else
                {
                    Debuger.Error(DebugLogEnum.GAMESERVICE, "读取数据失败: " + ec.ToString());
                    readError = true;
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Debuger.Error(DebugLogEnum.GAMESERVICE, "读取图传USB设备失败");
            Debuger.Error(DebugLogEnum.GAMESERVICE, ex.Message);
            Debuger.Error(DebugLogEnum.GAMESERVICE, ex.StackTrace);
            readError = true;
        }
    }

    // 收到数据处理线程函数
    private void ProcessThreadProc()
    {
        try
        {
            // This blocks until a chunk arrives. It ends only after CompleteAdding has been called
            // and the queue is empty, so the chunks still queued at close are decoded before the
            // thread exits.
            foreach (var data in _dataQueue.GetConsumingEnumerable())
            {
                OnDataReceive(data);
            }
        }
        catch (Exception ex)
        {
            Debuger.Error(DebugLogEnum.GAMESERVICE, "处理图传数据失败");
            Debuger.Error(DebugLogEnum.GAMESERVICE, ex.Message);
            Debuger.Error(DebugLogEnum.GAMESERVICE, ex.StackTrace);
        }
    }

    public void CheckUSBPort()
    {
        // readError is set by the reader thread. Closing here also clears it and leaves
        // m_isConnected false, so the search below can reopen a device that is still present in
        // this same call.
        if (readError)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "读取图传USB设备失败,关闭USB设备");
            CloseUSBPort();
        }
        foreach (UsbRegistry usbRegistry in UsbDevice.AllDevices)
        {
            if (usbRegistry.Vid == VendorId && usbRegistry.Pid == ProductId)
            {
                // A leftover handle with m_isConnected false comes from an OpenUSBPort that threw
                // after opening the device. That handle is closed before a fresh open is tried.
                if (!m_isConnected && usbDevice != null)
                {
                    Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("检测到设备,但状态异常先关在开"));
                    CloseUSBPort();
                }
                if (!m_isConnected)
                {
                    Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("检测到设备,打开USB"));
                    OpenUSBPort();
                }
                return;
            }
        }
        // No listed entry matched, so the device has been unplugged. Any open state is torn down.
        if (m_isConnected || usbDevice != null)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("轮询检测到USB设备已经拔出"));
            CloseUSBPort();
        }
    }

    public void OpenUSBPort()
    {
        try
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("打开图传USB设备"));

            if (usbDevice != null && usbDevice.IsOpen)
            {
                Debuger.Log(DebugLogEnum.GAMESERVICE, "USB设备已经打开,先关闭重开");
                CloseUSBPort();
            }

            foreach (UsbRegistry usbRegistry in UsbDevice.AllDevices)
            {
                // Only the registry entry whose symbolic name contains MI_00, in either case, is
                // opened. The first entry that opens successfully ends the search.
                if (usbRegistry.Vid == VendorId
                     && usbRegistry.Pid == ProductId
                     && (usbRegistry.SymbolicName.Contains("MI_00") || usbRegistry.SymbolicName.Contains("mi_00")))
                {
                    if (usbRegistry.Open(out usbDevice))
                    {
                        break;
                    }
                }
            }

            if (usbDevice == null)
            {
                Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("未找到遥控器usb设备"));
                return;
            }

            // Only whole-device handles expose IUsbDevice. For those, configuration 1 is selected
            // and interface 0 is claimed before the endpoint reader is opened.
            wholeUsbDevice = usbDevice as IUsbDevice;
            if (wholeUsbDevice != null)
            {
                wholeUsbDevice.SetConfiguration(1);
                wholeUsbDevice.ClaimInterface(0);
            }

            reader = usbDevice.OpenEndpointReader(ReadEndpointID.Ep01);

            // A new queue is created on each open because CloseUSBPort completes the old one and
            // drops it.
            _dataQueue = new BlockingCollection<byte[]>(50);

            // keepRead must be true before the reader starts, or its loop would exit at once.
            keepRead = true;
            _readThread = new Thread(ReadThreadProc);
            _readThread.IsBackground = true;
            _readThread.Start();

            _processThread = new Thread(ProcessThreadProc);
            _processThread.IsBackground = true;
            _processThread.Start();

            RC150.StartDecodeThread();

            Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("打开图传USB设备成功"));
            // m_isConnected is set only after every step has succeeded. An exception leaves it
            // false, and that is the state CheckUSBPort treats as needing a close and reopen.
            m_isConnected = true;
        }
        catch (Exception ex)
        {
            m_isConnected = false;
            Debuger.Error(DebugLogEnum.GAMESERVICE, string.Format("打开图传USB设备失败"));
            Debuger.Error(DebugLogEnum.GAMESERVICE, ex.Message);
            Debuger.Error(DebugLogEnum.GAMESERVICE, ex.StackTrace);
        }
    }

    public void CloseUSBPort()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "开始关闭图传USB设备");
        // Clearing keepRead makes the reader leave its loop after its current Read, which takes up
        // to 5 s. readError is cleared so the next poll does not close the device again.
        keepRead = false;
        readError = false;
        // _readerThread 为空或者未激活时结束等待
        if (_readThread != null && _readThread.IsAlive)
        {
            // The reader is joined before CompleteAdding. A TryAdd made after completion would
            // throw inside the reader.
            _readThread.Join();//这里同步阻塞结束线程
        }
        _readThread = null;

        if (_dataQueue != null)
        {
            // Completing the queue lets the processing thread drain the remaining chunks and then
            // leave GetConsumingEnumerable.
            _dataQueue.CompleteAdding();
        }

        if (_processThread != null && _processThread.IsAlive)
        {
            _processThread.Join();//需要等待数据处理线程结束
        }
        _processThread = null;
        _dataQueue = null;

        // The decode thread is stopped only after the processing thread has finished, so
        // OnRecvVideoStream is not called afterwards.
        RC150.EndDecodeThread();

        Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("关闭读取和解码线程"));
        IsTCVideoDecode(false);
        if (usbDevice == null)
        {
            m_isConnected = false;
            return;
        }
        if (!usbDevice.IsOpen)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("图传USB已经属于关闭状态，直接返回"));
            usbDevice = null;
            m_isConnected = false;
            return;
        }
        Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("关闭图传USB"));
        try
        {
            if (usbDevice != null && usbDevice.IsOpen)
            {
                if (wholeUsbDevice != null)
                {
                    wholeUsbDevice.ReleaseInterface(0);//释放接口
                    Debuger.Log(DebugLogEnum.GAMESERVICE, "整个USB设备的接口已释放");

                }
                usbDevice.Close();   // 关闭USB设备
                // UsbDevice.Exit shuts down the library as a whole, not just this device. The next
                // open re-enumerates UsbDevice.AllDevices.
                UsbDevice.Exit();    // 取消库的初始化
                usbDevice = null;
                Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("usbDevice已关闭"));
            }
        }
        catch (Exception ex)
        {
            Debuger.Warning(DebugLogEnum.GAMESERVICE, string.Format("关闭USB设备失败:{0}", ex));
        }
        m_isConnected = false;
    }

    public void OnQuitThread()
    {
        CloseUSBPort();
        RC150.RC150Release();
        Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("线程退出，关闭USB设备"));
    }

    private void OnDataReceive(byte[] data)
    {
        if (data == null)
        {
            return;
        }

        if (data.Length == 0)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("on data receive error"));
            return;
        }

        int count = data.Length;
        // Bytes are counted before decoding, so chunks that fail to decode still add to
        // Video2025Rate.
        DataManager.Instance.Video2025Rate += (uint)count;
        if (_arrayB.Length < count)
        {
            _arrayB = new byte[count];
        }
        Array.Copy(data, _arrayB, count);
        // The native decoder returns how many bytes it consumed. The unconsumed tail is shifted to
        // the front and passed again. For example, a 3000-byte chunk with 1024 bytes consumed
        // leaves count 1976, and bytes 1024..2999 move to offset 0 for the next call. A return of
        // 0 or less, or an exception, discards the rest of the chunk.
        while (count > 0)
        {
            //array是USB接受到获取的原始数据
            if (_arrayBForCpp.Length < count)
            {
                _arrayBForCpp = new byte[count];
            }
            Array.Copy(_arrayB, _arrayBForCpp, count);
            try
            {
                //传给DLL解码
                int len = RC150.OnRecvVideoStream(_arrayBForCpp, count);
                if (len <= 0)
                {
                    Debuger.Error(DebugLogEnum.GAMESERVICE, "处理视频数据异常");
                    break;
                }
                // The first successful consumption after a close flips m_IsDecoding. Only that
                // first one sends the decoding notice, not every chunk.
                if (!m_IsDecoding)
                {
                    IsTCVideoDecode(true);
                }
                count -= len;
                if (count > 0)
                {
                    //一次未将array中的原始数据传入dll中解析完，对剩余部分重新进行拷贝，然后再继续赋值给_arrayBForCpp，再次循环传入dll中进行解析
                    Buffer.BlockCopy(_arrayB, len, _arrayB, 0, count);
                }
            }
            catch (Exception ex)
            {
                Debuger.Error(DebugLogEnum.GAMESERVICE, string.Format("往dll传递数据异常:{0}", ex));
                break;
            }
        }
    }

    //设置遥控器是否正在图传解码
    private void IsTCVideoDecode(Boolean isDecoding)
    {
        m_IsDecoding = isDecoding;
        // The decoding state is sent as a single byte, 1 or 0, to the video serial-port thread.
        var dataisDecoding = new byte[1] { (byte)(isDecoding ? 1 : 0) };
        RMClientAssist.App.SendData(ProcessType.SerialPort, ThreadType.VideoPort, ProtocolType.RCIsDecoding, dataisDecoding);
    }

    //获取Usb连接状态
    public bool GetUSBConnenctStatus()
    {
        return m_isConnected;
    }
}
