namespace RMClientAssist.Tests;

// RC150USBThread and RC150USBLogThread through the running SerialPort process, with the
// LibUsbDotNet stand-in's device folders as the transmitter's USB interfaces.
public class UsbTests
{
    private static void Append(string file, byte[] bytes)
    {
        // Append mode, with FileShare.ReadWrite so the reading side can keep the endpoint file
        // open.
        using var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        stream.Write(bytes);
    }

    [Fact]
    public void VideoStreamReachesTheDecoderAndTheLogReachesDisk()
    {
        using var run = new ProgramRun();
        string usb = Path.Combine(run.Dir, "usb");
        string video = Path.Combine(usb, "VID_2CA3&PID_1020&MI_00");
        string log = Path.Combine(usb, "VID_2CA3&PID_1020&MI_01");
        Directory.CreateDirectory(usb);
        run.Settings["RMCA_USB_DEVICES"] = usb;
        run.Settings["RMCA_VIDEO2025_COM"] = "8";
        using var transmitter = new Pty(run.Dir, 8);
        run.Start("SerialPort");
        // The USB folder is empty, so the USB port first reports 0.
        Assert.NotNull(run.ReceiveData(ProtocolType.ConnectUpdate, ThreadType.Video2025USBPort, d => d[0] == 0));
        Assert.NotNull(transmitter.ReadFrame(f => f[10] == DataManager.CMD_ID_REQUEST_IFRAME));

        // Creating the interface folders acts as plugging the device in.
        Directory.CreateDirectory(video);
        Directory.CreateDirectory(log);
        Assert.NotNull(run.ReceiveData(ProtocolType.ConnectUpdate, ThreadType.Video2025USBPort, d => d[0] == 1));
        // the starting decoder asks for an I-frame
        var request = transmitter.ReadFrame(f => f[10] == DataManager.CMD_ID_REQUEST_IFRAME);
        Assert.Equal(new byte[] { 0x24, 0x24 }, Frames.Body(request));

        // a stream without an IDR unit: decoding, counted; then an IDR unit cancels the request
        Append(Path.Combine(video, "ep01"), Frames.Filled(1000, 0x11));
        Assert.NotNull(run.ReceiveData(ProtocolType.RCIsDecoding, ThreadType.VideoPort, d => d[0] == 1));
        Assert.NotNull(run.ReceiveData(ProtocolType.TC_Decode_Status, ThreadType.Video2025Port, d => d[0] == 1 && BitConverter.ToUInt32(d, 1) == 1000));
        // An H.264 start code, then NAL header 0x65: 0x65 & 0x1F = 5, an IDR slice.
        Append(Path.Combine(video, "ep01"), new byte[] { 0, 0, 0, 1, 0x65, 0x88 });
        var cancel = transmitter.ReadFrame(f => f[10] == DataManager.CMD_ID_REQUEST_IFRAME);
        Assert.Equal(new byte[] { 0x04, 0x04 }, Frames.Body(cancel));

        // the transmitter's log, byte for byte, in logs/
        var logBytes = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        Append(Path.Combine(log, "ep02"), logBytes);
        // Gives the log thread time to flush to disk.
        Thread.Sleep(2500);
        var logFile = Directory.GetFiles(Path.Combine(run.Dir, "logs"), "Whole-SdrLog *").Single();
        Assert.Equal(logBytes, File.ReadAllBytes(logFile));

        // unplugged: both close; plugged again: open again
        Directory.Delete(usb, true);
        Assert.NotNull(run.ReceiveData(ProtocolType.RCIsDecoding, ThreadType.VideoPort, d => d[0] == 0));
        Assert.NotNull(run.ReceiveData(ProtocolType.ConnectUpdate, ThreadType.Video2025USBPort, d => d[0] == 0));
        Assert.True(run.WaitLog("图传日志线程usbDevice已关闭"));
        Directory.CreateDirectory(video);
        Assert.NotNull(run.ReceiveData(ProtocolType.ConnectUpdate, ThreadType.Video2025USBPort, d => d[0] == 1));

        // bytes logged since the last flush reach disk when the client closes
        Directory.CreateDirectory(log);
        Append(Path.Combine(log, "ep02"), logBytes);
        Assert.True(SpinWait.SpinUntil(() => new FileInfo(logFile).Length == 2 * logBytes.Length, 5000));
        // These 3 bytes are written only on client close, so the file should end at 6003 bytes.
        Append(Path.Combine(log, "ep02"), new byte[] { 1, 2, 3 });
        Thread.Sleep(300);
        run.SendClientClose();
        Assert.True(run.WaitExit(5000));
        Assert.Equal(2 * logBytes.Length + 3, new FileInfo(logFile).Length);
    }
}
