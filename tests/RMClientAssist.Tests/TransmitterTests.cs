/*
 * Runs the SerialPort process with the 2025 transmitter on COM 8, or with no port at all. It
 * checks the frames sent on opening and how device bytes reach the client. It checks how client
 * data, the robot IP and stream control reach the device and the decoder's UDP target. It also
 * covers reopening after the device disappears, finding frames across split, corrupt and garbage
 * input, and the decode-type switch that restarts the process.
 */
using System.Text;

namespace RMClientAssist.Tests;

// Video2025SerialPortThread and VideoSerialPortThread through the running SerialPort process.
public class TransmitterTests
{
    /// <summary>
    /// The 300 fill bytes make the fill value identify the frame once it reaches the client as Type
    /// 20.
    /// </summary>
    private static byte[] Frame0310(byte fill)
    {
        return Frames.V1(9, 0x62, Frames.Referee(0x0310, Frames.Filled(300, fill)));
    }

    [Fact]
    public void Video2025LinksTheTransmitterPortAndTheClient()
    {
        using var run = new ProgramRun();
        run.Settings["RMCA_VIDEO2025_COM"] = "8";
        run.Start("SerialPort");
        Assert.NotNull(run.ReceiveData(ProtocolType.ConnectUpdate, ThreadType.Video2025Port, d => d[0] == 0));

        using (var device = new Pty(run.Dir, 8))
        {
            // on opening: the I-frame request, then a pairing-status query every second
            var iframe = device.ReadFrame(f => f[9] == 1 && f[10] == DataManager.CMD_ID_REQUEST_IFRAME, 4000);
            Assert.NotNull(iframe);
            // Header: 0x55, total length 15, 0x04, then a CRC8 over the first 3 bytes. The CRC16
            // over the first 13 bytes ends the frame at bytes 13 and 14.
            Assert.Equal(new byte[] { 0x55, 15, 0x04, CRCCheck_VideoSerialPort.GetCRC8(iframe, 3) }, iframe.Take(4));
            Assert.Equal(new byte[] { 0x24, 0x24 }, Frames.Body(iframe));
            Assert.Equal(BitConverter.GetBytes(CRCCheck_VideoSerialPort.GetCRC16(iframe, 13)), iframe.Skip(13));
            Assert.Equal(new byte[] { 0, 2 }, Frames.Body(device.ReadFrame(f => f[9] == 9 && f[10] == DataManager.CMD_ID_QUERY_PairingStatus)));
            Assert.NotNull(run.ReceiveData(ProtocolType.ConnectUpdate, ThreadType.Video2025Port, d => d[0] == 1));
            Assert.NotNull(run.ReceiveData(ProtocolType.TC_Decode_Status, ThreadType.Video2025Port));
            // an empty DataProtocol, which DataProtocol.FromByteArray refuses
            Assert.NotNull(run.Receive(m => m.Type == (ushort)ProtocolType.RequestMqttClientIP));

            // device -> client as Data, and a 0x0310 frame as Type 20 with its 300 data bytes
            var frame = Frame0310(0x31);
            device.Write(frame);
            Assert.NotNull(run.ReceiveData(ProtocolType.Data, ThreadType.Video2025Port, d => d.SequenceEqual(frame)));
            // The Type 20 value holds only the 300 data bytes, without the referee header or CRC.
            var aimpoint = run.Receive(m => m.Type == 20);
            Assert.Equal(Frames.Filled(300, 0x31), aimpoint.Value);

            // client -> device as given
            run.SendData(ThreadType.Video2025Port, Encoding.ASCII.GetBytes("to-device"));
            Assert.True(device.Receives("to-device"));

            // the robot's IP goes to the decoder's UDP target; a stopped stream has none
            run.SendData(ThreadType.Video2025Port, Encoding.ASCII.GetBytes("127.0.0.9"), ProtocolType.RobotMqttClientIP);
            Assert.True(run.WaitLog("SetUdpTarget '127.0.0.9'"));
            run.SendData(ThreadType.Video2025Port, new byte[] { 1 }, ProtocolType.VideoStreamControl);
            Assert.True(run.WaitLog("SetUdpTarget ''"));
            run.SendData(ThreadType.Video2025Port, new byte[] { 0 }, ProtocolType.VideoStreamControl);
            Assert.True(run.WaitLog("SetUdpTarget '127.0.0.9'", count: 2));
            // The text null clears the target, just as a stopped stream does.
            run.SendData(ThreadType.Video2025Port, Encoding.ASCII.GetBytes("null"), ProtocolType.RobotMqttClientIP);
            Assert.True(run.WaitLog("SetUdpTarget ''", count: 2));
            // Once an IP has been given, no further RequestMqttClientIP may arrive within 1.5 s.
            Assert.Null(run.Receive(m => m.Type == (ushort)ProtocolType.RequestMqttClientIP, 1500));
        }

        // the device is gone: the port closes and reports 0; back again, it is opened again
        Assert.NotNull(run.ReceiveData(ProtocolType.ConnectUpdate, ThreadType.Video2025Port, d => d[0] == 0));
        using (var device = new Pty(run.Dir, 8))
        {
            Assert.NotNull(run.ReceiveData(ProtocolType.ConnectUpdate, ThreadType.Video2025Port, d => d[0] == 1));
        }
    }

    [Fact]
    public void Video2025FindsFramesAcrossSplitsAndSkipsBadCrcAndGarbage()
    {
        using var run = new ProgramRun();
        run.Settings["RMCA_VIDEO2025_COM"] = "8";
        using var device = new Pty(run.Dir, 8);
        run.Start("SerialPort");
        Assert.NotNull(device.ReadFrame(f => f[10] == DataManager.CMD_ID_REQUEST_IFRAME));

        var badCrc8 = Frame0310(0xB1);
        // Flipping the header CRC8 and, below, the last CRC16 byte must make the parser drop both
        // frames. The garbage holds 0x55 bytes that start no valid frame.
        badCrc8[3] ^= 0xFF;
        var badCrc16 = Frame0310(0xC1);
        badCrc16[^1] ^= 0xFF;
        var split = Frame0310(0xA1);
        var garbage = new byte[] { 0x55, 0x00, 0x00, 0x00, 0x12, 0x55, 0x34 };
        device.Write(garbage.Concat(badCrc8).Concat(badCrc16).Concat(split.Take(100)).ToArray());
        // The split frame is completed 300 ms later, so the parser has to keep the partial bytes
        // across reads.
        Thread.Sleep(300);
        device.Write(split.Skip(100).Concat(Frame0310(0xD1)).ToArray());

        var fills = new List<byte>();
        // Collects every Type 20 message until 2 s pass without one; only the split frame and the
        // frame after it may get through, in that order.
        while (run.Receive(m => m.Type == 20, 2000) is { } message)
            fills.Add(message.Value[0]);
        Assert.Equal(new byte[] { 0xA1, 0xD1 }, fills);
    }

    [Fact]
    public void VideoDecodeTypeIsWrittenAndTheRestartedProcessDecodesInSoftware()
    {
        using var run = new ProgramRun();
        run.Start("SerialPort");
        Assert.True(run.WaitLog("自动初始化图传解码器成功"));
        // VideoDecodeType with value 1 makes the process write SoftDecode.DAT and exit with no
        // client close. The second Start then reads the file and initialises software decoding.
        run.Send(ProtocolType.VideoDecodeType, new S1_VideoDecodeTypeProtocol(1, 1).ToByteArray());
        Assert.True(run.WaitExit(3000));
        Assert.Equal("1", File.ReadAllText(Path.Combine(run.Dir, "SoftDecode.DAT")));

        run.Start("SerialPort");
        Assert.True(run.WaitLog("初始化图传软解成功"));
    }
}
