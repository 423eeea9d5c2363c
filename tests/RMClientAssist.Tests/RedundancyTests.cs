/*
 * Runs the SerialPort process with a loopback UDP socket as the robot and pseudo-terminals on COM
 * 8 (transmitter), COM 9 (older transmitter) and COM 7 (custom controller). A transmitter frame
 * with command 0x62 carries a codec frame in its body. The program splits it into packets: plain
 * packets go to the robot over UDP, 0x0309 referee frames go to the controller port, and 0x0310
 * frames go to the client. Robot replies travel back as custom-data frames. CodecFrame and
 * CodecPackets build and parse that layout, and ReadCustomData gathers what reaches the
 * transmitter.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RMClientAssist.Tests;

// RedundancyThread with the RMProtoOptimizer replacement, RobotUDPThread and CCSerialThread,
// through the running SerialPort process, a UDP socket as the robot.
public class RedundancyTests
{
    // A codec frame: sequence number, then each packet behind its 2-byte length.
    private static byte[] CodecFrame(byte seq, params byte[][] packets)
    {
        // Layout: one sequence byte, then each packet preceded by its length as a ushort in
        // BitConverter's host byte order. For example, seq 1 with a 3-byte packet on a
        // little-endian host gives 01 03 00 followed by the three bytes.
        var frame = new List<byte> { seq };
        foreach (var packet in packets)
            frame.AddRange(BitConverter.GetBytes((ushort)packet.Length).Concat(packet));
        return frame.ToArray();
    }

    private static List<byte[]> CodecPackets(byte[] frame)
    {
        var packets = new List<byte[]>();
        // Starts after the sequence byte. Each step reads the length at pos, takes that many
        // bytes, and jumps over the length and the packet. The loop stops once fewer than 2 bytes
        // remain, and Take stops at the array end if a length overshoots.
        for (int pos = 1; pos + 2 <= frame.Length; pos += 2 + BitConverter.ToUInt16(frame, pos))
            packets.Add(frame.Skip(pos + 2).Take(BitConverter.ToUInt16(frame, pos)).ToArray());
        return packets;
    }

    private static byte[] ReceiveFrom(UdpClient socket, ref IPEndPoint from, int timeoutMs)
    {
        // Receive waits at most timeoutMs. The SocketException a timeout raises becomes null, so
        // tests can assert that nothing arrived. from receives the sender's endpoint, which later
        // replies use as their target.
        socket.Client.ReceiveTimeout = timeoutMs;
        try { return socket.Receive(ref from); }
        catch (SocketException) { return null; }
    }

    // The custom-data frames the program wrote to the transmitter within the time, as (seq, packets).
    private static List<(byte seq, List<byte[]> packets)> ReadCustomData(Pty transmitter, int timeoutMs)
    {
        var frames = new List<(byte, List<byte[]>)>();
        var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
        // Keeps reading frames whose byte 9 is 9 and whose byte 10 is the custom-data command.
        // Each read gets only the time left, but at least 1 ms. The loop ends at the deadline or
        // when a read returns null. Byte 11, where the body starts, is the codec sequence byte.
        while (DateTime.Now < deadline && transmitter.ReadFrame(f => f[9] == 9 && f[10] == DataManager.CMD_ID_SEND_CUSTOM_DATA,
                   (int)Math.Max(1, (deadline - DateTime.Now).TotalMilliseconds)) is { } frame)
            frames.Add((frame[11], CodecPackets(Frames.Body(frame))));
        return frames;
    }

    private static ProgramRun StartWithRobot(UdpClient robot, string processType = "SerialPort")
    {
        // Points the program at the robot socket's port on 127.0.0.1. COM 8 goes to the 2025
        // transmitter, COM 9 to the older transmitter and COM 7 to the controller.
        var run = new ProgramRun();
        run.Settings["RMCA_ROBOT_IP"] = "127.0.0.1";
        run.Settings["RMCA_ROBOT_PORT"] = ((IPEndPoint)robot.Client.LocalEndPoint).Port.ToString();
        run.Settings["RMCA_VIDEO2025_COM"] = "8";
        run.Settings["RMCA_VIDEO_COM"] = "9";
        run.Settings["RMCA_CCS_COM"] = "7";
        return run;
    }

    [Fact]
    public void CustomDataIsDecodedToRobotCcsAndClientAndRobotRepliesAreEncodedTwice()
    {
        using var robot = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var run = StartWithRobot(robot);
        using var transmitter = new Pty(run.Dir, 8);
        using var ccs = new Pty(run.Dir, 7);
        run.Start("SerialPort");
        // ConnectUpdate with 1 from the controller, plus the I-frame request on the transmitter,
        // show that both ports are open before any data is written.
        Assert.NotNull(run.ReceiveData(ProtocolType.ConnectUpdate, ThreadType.CustomController, d => d[0] == 1));
        Assert.NotNull(transmitter.ReadFrame(f => f[10] == DataManager.CMD_ID_REQUEST_IFRAME));

        // up: the plain packet first (sent straight to UDP), then 0x0309 for the CCS port and 0x0310 for the client
        var plain = Encoding.ASCII.GetBytes("robot-cmd-1");
        // The 0x0309 frame carries 30 bytes of fill and the 0x0310 frame carries 300, so their
        // lengths and contents can be compared exactly at each output.
        var reverse = Frames.Referee(0x0309, Frames.Filled(30, 0x39));
        var aimpoint = Frames.Referee(0x0310, Frames.Filled(300, 0x10));
        var upFrame = Frames.V1(9, 0x62, CodecFrame(1, plain, reverse, aimpoint));
        transmitter.Write(upFrame);
        IPEndPoint program = null;
        // Each packet takes its own path: the robot gets the raw bytes, the controller gets the
        // whole referee frame, and the client gets the frame as RccAimpoint.
        Assert.Equal(plain, ReceiveFrom(robot, ref program, 3000));
        Assert.Equal(reverse, ccs.ReadBytes(reverse.Length));
        Assert.Equal(aimpoint, run.Receive(m => m.Type == (ushort)ProtocolType.RccAimpoint).Value);

        // the same frame again (the redundancy copy) delivers nothing twice
        transmitter.Write(upFrame);
        IPEndPoint other = null;
        // The repeat has the same sequence byte 1, and each of the three outputs must stay silent
        // for its whole wait.
        Assert.Null(ReceiveFrom(robot, ref other, 1000));
        Assert.Empty(ccs.ReadBytes(1, 300));
        Assert.Null(run.Receive(m => m.Type == (ushort)ProtocolType.RccAimpoint, 300));

        // down: the robot's replies go out as custom-data frames, each repeated once
        robot.Send(Encoding.ASCII.GetBytes("reply-1"), 7, program);
        robot.Send(Encoding.ASCII.GetBytes("reply-2"), 7, program);
        var frames = ReadCustomData(transmitter, 1500);
        // DistinctBy on seq drops the repeats, so each reply must appear exactly once and in
        // order, whether the two share a frame or use one each.
        Assert.Equal(new[] { "reply-1", "reply-2" },
            frames.DistinctBy(f => f.seq).SelectMany(f => f.packets).Select(p => Encoding.ASCII.GetString(p)));
        // the last frame is repeated once, 25-50 ms later
        Assert.Equal(frames[^2].seq, frames[^1].seq);
        // Exactly two frames carry the last sequence, so that frame is sent twice and no more.
        Assert.Equal(2, frames.Count(f => f.seq == frames[^1].seq));

        // The Redundancy thread reports its own data speed message, tagged with its thread type.
        var speed = SerialPortDataSpeed.FromByteArray(run.Receive(m => m.Type == (ushort)ProtocolType.SerialPortDataSpeed).Value);
        Assert.Equal(ThreadType.Redundancy, speed.ThreadTYPE);

        // ClientStatus resets the UDP client; the link still works
        run.Send(ProtocolType.ClientStatus, new ClientStatusProtocol(1, ProcessType.Daemon, ThreadType.Main, 1, 2, 1, "127.0.0.1").ToByteArray());
        Assert.True(run.WaitLog("重置图传udp链接"));
        // A new sequence byte 2 keeps the frame from being dropped as a repeat of frame 1.
        transmitter.Write(Frames.V1(9, 0x62, CodecFrame(2, Encoding.ASCII.GetBytes("robot-cmd-2"))));
        Assert.Equal("robot-cmd-2", Encoding.ASCII.GetString(ReceiveFrom(robot, ref program, 3000)));
    }

    [Fact]
    public void CustomControllerBytesReachTheRobotLinkAndItsStatusFollowsThePort()
    {
        using var robot = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var run = StartWithRobot(robot);
        using var transmitter = new Pty(run.Dir, 8);
        // Not in a using: the test disposes ccs itself later to take the controller away.
        var ccs = new Pty(run.Dir, 7);
        run.Start("SerialPort");
        // Byte 6 of the PerformanceSystem value is 1 here and goes back to 0 once the controller
        // port is closed.
        var performance = run.Receive(m => m.Type == (ushort)ProtocolType.PerformanceSystem && m.Value[6] == 1);
        Assert.Equal(ThreadType.CustomController, S1_PerformanceSystemProtocol.FromByteArray(performance.Value).ThreadTYPE);

        // a referee 0x0309 frame as the transmitter's 0x62 body comes out of the controller unchanged
        var reverse = Frames.Referee(0x0309, Frames.Filled(30, 0x39));
        transmitter.Write(Frames.V1(9, 0x62, reverse));
        Assert.Equal(reverse, ccs.ReadBytes(reverse.Length));
        // the controller's bytes go towards the robot, encoded on the transmitter link
        ccs.Write(Encoding.ASCII.GetBytes("from-ccs"));
        var frames = ReadCustomData(transmitter, 1500);
        Assert.Equal("from-ccs", Encoding.ASCII.GetString(frames.First().packets.Single()));
        // counted per second: added up over the seconds until all are in
        int tc2pc = 0, pc2ccs = 0, ccs2pc = 0;
        run.Receive(m =>
        {
            var speed = m.Type == (ushort)ProtocolType.SerialPortDataSpeed ? SerialPortDataSpeed.FromByteArray(m.Value) : null;
            (tc2pc, pc2ccs, ccs2pc) = (tc2pc + (speed?.tc2pc ?? 0), pc2ccs + (speed?.pc2ccs ?? 0), ccs2pc + (speed?.ccs2pc ?? 0));
            // Expected totals are 1 for tc2pc, 39 bytes to the controller (the length of the
            // 0x0309 frame) and 8 bytes from it (the length of from-ccs).
            return tc2pc >= 1 && pc2ccs >= 39 && ccs2pc >= 8;
        });
        // Equality, not just reaching the thresholds: an extra count in the message that ended the
        // wait fails here.
        Assert.Equal((1, 39, 8), (tc2pc, pc2ccs, ccs2pc));

        ccs.Dispose();
        Assert.NotNull(run.Receive(m => m.Type == (ushort)ProtocolType.PerformanceSystem && m.Value[6] == 0));
        Assert.NotNull(run.ReceiveData(ProtocolType.ConnectUpdate, ThreadType.CustomController, d => d[0] == 0));
    }

    [Fact]
    public void OlderTransmitterCarriesTheLinkAfterTCVersion1()
    {
        using var robot = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var run = StartWithRobot(robot);
        using var vtm = new Pty(run.Dir, 9);
        run.Start("SerialPort");
        // TCVersion 1 moves the robot link to the older transmitter port on COM 9, whose
        // PortStatus then reports 1.
        run.Send(ProtocolType.TCVersion, new TCVersionProtocol(1, ProcessType.Daemon, ThreadType.Main, 1).ToByteArray());
        Assert.NotNull(run.ReceiveData(ProtocolType.PortStatus, ThreadType.VideoPort, d => d[0] == 1));

        var upFrame = Frames.V1(9, 0x62, CodecFrame(1, Encoding.ASCII.GetBytes("vtm-cmd")));
        vtm.Write(upFrame);
        // Besides being decoded for the robot, the raw frame goes to the client unchanged as Data
        // from the VideoPort thread.
        Assert.NotNull(run.ReceiveData(ProtocolType.Data, ThreadType.VideoPort, d => d.SequenceEqual(upFrame)));
        IPEndPoint program = null;
        Assert.Equal("vtm-cmd", Encoding.ASCII.GetString(ReceiveFrom(robot, ref program, 3000)));

        robot.Send(Encoding.ASCII.GetBytes("vtm-reply"), 9, program);
        var down = vtm.ReadFrame(f => f[10] == DataManager.CMD_ID_SEND_CUSTOM_DATA);
        // 0x0A | 5 << 5 is 0xAA, because the shift binds tighter than |.
        Assert.Equal(new byte[] { 0x0A | 5 << 5, 0x01 }, down.Skip(4).Take(2)); // sender AssistSdk/VideoPort, receiver SerialPort/Main
        Assert.Equal("vtm-reply", Encoding.ASCII.GetString(CodecPackets(Frames.Body(down)).Single()));

        // Client data for the VideoPort thread is written to COM 9 as given.
        run.SendData(ThreadType.VideoPort, Encoding.ASCII.GetBytes("to-vtm"));
        Assert.True(vtm.Receives("to-vtm"));
    }
}
