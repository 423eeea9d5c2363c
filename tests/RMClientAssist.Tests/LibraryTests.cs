/*
 * Unit tests that call the program's classes directly inside the test process. They cover
 * event-loop dispatch, the v1 and referee CRCs, and ProtoManager's bit helpers and struct
 * marshalling. They also cover message round trips and length checks, the serial-port wrapper over
 * a pseudo-terminal, Common's HTTP calls and thread IDs, the rolling binary logger and the folder
 * size monitor. Tests that need files work in their own temporary folder and delete it afterwards.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RMClientAssist.Tests;

// The calls the program offers beside the threads, called in this process.
public class LibraryTests
{
    [Fact]
    public void EventLoopDispatchesByIdAndIgnoresIdsWithoutHandler()
    {
        // Handlers are keyed by EventID. The RedundancyUpLinkEvent posted below has no handler and
        // must be dropped without error.
        var loop = new EventLoop();
        var ticks = new List<TimerTickEvent>();
        var data = new List<RCSerialDataEvent>();
        Action<TimerTickEvent> onTick = ticks.Add;
        // onTick is kept in a variable so the same delegate can be handed to RemoveEvent later.
        loop.AddEvent((int)EventID.TimerTick, onTick);
        loop.AddEvent((int)EventID.RCSerialData, new Action<RCSerialDataEvent>(data.Add));

        var tick = new TimerTickEvent();
        var rc = new RCSerialDataEvent { data = new byte[] { 1 } };
        loop.PostEvent(tick);
        loop.PostEvent(new RedundancyUpLinkEvent());
        loop.PostEvent(rc);
        // PostEvent only queues the event and signals messageEvent; WaitOne(0) checks the signal
        // without blocking.
        Assert.True(loop.messageEvent.WaitOne(0));
        BaseEvent ev;
        // GetEvent returns queued events in posting order and null once the queue is empty.
        // SendEvent runs the handler at once on this thread.
        while ((ev = loop.GetEvent()) != null)
            loop.SendEvent(ev);
        Assert.Equal(new[] { tick }, ticks);
        Assert.Equal(new[] { rc }, data);

        loop.RemoveEvent((int)EventID.TimerTick, onTick);
        // After removal a TimerTick reaches no handler, so ticks keeps its single entry.
        loop.SendEvent(new TimerTickEvent());
        Assert.Single(ticks);
    }

    [Fact]
    public void CrcValuesAreThoseOfTheDjiAndRefereeProtocols()
    {
        // CRC8 of a 14-byte v1 header (55 0E 04), as DJI's v1 frames carry it
        Assert.Equal(0x66, CRCCheck_VideoSerialPort.GetCRC8(new byte[] { 0x55, 0x0E, 0x04 }, 3));
        var check = Encoding.ASCII.GetBytes("123456789");
        // CRC-16/MCRF4XX check value: polynomial 0x1021 reflected, seed 0xFFFF
        Assert.Equal(0x6F91, CRCCheck_StudentSerialPort.GetCRC16(check, 9));
        // Same polynomial with another seed, so the video variant must not produce this value.
        Assert.NotEqual(0x6F91, CRCCheck_VideoSerialPort.GetCRC16(check, 9));
        // Only the first len bytes count, so an extra trailing byte changes nothing.
        Assert.Equal(0x6F91, CRCCheck_StudentSerialPort.GetCRC16(check.Append((byte)0).ToArray(), 9));
    }

    [Fact]
    public void ProtoManagerBitsAndStructs()
    {
        ushort verLen = 0x03FF;
        // Example: 0x03FF with 0x15 in bits 10–15 becomes 0x5400 | 0x03FF = 0x57FF, leaving the
        // low 10 bits untouched.
        ProtoManager.SetBitValueFromUInt16(ref verLen, 0x15, 10, 6);
        Assert.Equal(0x15 << 10 | 0x03FF, verLen);
        Assert.Equal(0x15, ProtoManager.GetBitValueFromUInt16(verLen, 10, 6));
        Assert.Equal(0x3FF, ProtoManager.GetBitValueFromUInt16(verLen, 0, 10));
        // Bits 12 through 16 run past a 16-bit word, which the helper rejects with an Exception.
        Assert.Throws<Exception>(() => ProtoManager.GetBitValueFromUInt16(verLen, 12, 5));
        uint word = 0;
        ProtoManager.SetBitValueFromUInt32(ref word, 0x5, 29, 3);
        // The value 5, binary 101, in bits 29–31 sets bits 31 and 29, which gives 0xA0000000.
        Assert.Equal(0xA0000000u, word);
        Assert.Equal(0x5u, ProtoManager.GetBitValueFromUInt32(word, 29, 3));
        byte b = 0x1F;
        ProtoManager.SetBitValue(ref b, 0x5, 5, 3);
        // 0x1F keeps its low five bits and gains 0xA0 from the 5 placed in bits 5–7.
        Assert.Equal(0xBF, b);
        Assert.Equal(0x5, ProtoManager.GetBitValue(b, 5, 3));

        var ctrl = new CtrlSet { Mpde_Sw = 1, Liveview_Reset = 1 };
        // The expected bytes fix the bit each CtrlSet flag marshals to; flags that were never set
        // read back as 0.
        Assert.Equal(new byte[] { 0x24 }, ProtoManager.StructToBytes(ctrl));
        ctrl.Flght_Control = 3;
        ctrl.Liveview_Channel_2_Reset = 1;
        Assert.Equal(new byte[] { 0xA7 }, ProtoManager.StructToBytes(ctrl));
        Assert.Equal(0, ctrl.Liveview_Channel_1_Reset);

        var header = new T_V1_HEADER();
        header.sof.flag = 0x55;
        header.sof.v1.Length = 300;
        header.sof.v1.Version = 1;
        header.crc8 = 0x42;
        header.cmd_set_id.Cmd_Id = 0x62;
        var bytes = ProtoManager.StructToBytes(header);
        Assert.Equal(11, bytes.Length);
        // Length 300 with Version 1 packs to 0x052C, marshalled low byte first as 2C 05, and crc8
        // follows at offset 3.
        Assert.Equal(new byte[] { 0x55, 0x2C, 0x05, 0x42 }, bytes.Take(4));
        Assert.Equal(0x62, ((T_V1_HEADER)ProtoManager.BytesToStruct(bytes, 0, typeof(T_V1_HEADER))).cmd_set_id.Cmd_Id);
        // A 4-byte buffer is still accepted: the fields it covers are filled, and the last 7
        // header bytes come back as zero.
        var part = (T_V1_HEADER)ProtoManager.BytesToStruct(bytes.Take(4).ToArray(), 0, typeof(T_V1_HEADER));
        Assert.Equal(300, part.sof.v1.Length);
        Assert.Equal(0x42, part.crc8);
        Assert.Equal(new byte[7], ProtoManager.StructToBytes(part).Skip(4));
        Assert.Equal(7, ProtoManager.GetPCHeaderLen());
        Assert.Equal(14, ProtoManager.GetV3HeaderLen());
    }

    /// <summary>
    /// Each case pairs the encoded bytes with a decode-then-encode function. The ?. lets a null
    /// from FromByteArray come out as null.
    /// </summary>
    private static object[] Case(byte[] encoded, Func<byte[], byte[]> reencode) => new object[] { encoded, reencode };

    public static IEnumerable<object[]> Messages()
    {
        // Every marker field is set, including the 16 floats of T44_c2m, so each field takes part
        // in the byte comparison.
        var marker = new MarkDetectResult { x = 1, y = 2, w = 3, h = 4, pitch = 5, yaw = 6, roll = 7, T44_c2m = Enumerable.Range(0, 16).Select(i => (float)i).ToArray(), color = 2, marker_id = 9, distance = 300 };
        yield return Case(new HeartbeatProtocol(7, ProcessType.SerialPort, ThreadType.Main).ToByteArray(), b => HeartbeatProtocol.FromByteArray(b)?.ToByteArray());
        yield return Case(new DataProtocol(7, ProcessType.SerialPort, ThreadType.VideoPort, new byte[] { 1, 2, 3 }).ToByteArray(), b => DataProtocol.FromByteArray(b)?.ToByteArray());
        yield return Case(new PortStatusProtocol(7, ProcessType.SerialPort, ThreadType.VideoPort, 1).ToByteArray(), b => PortStatusProtocol.FromByteArray(b)?.ToByteArray());
        yield return Case(new ClientStatusProtocol(7, ProcessType.Daemon, ThreadType.Main, 3, 4, 1, "127.0.0.1").ToByteArray(), b => ClientStatusProtocol.FromByteArray(b)?.ToByteArray());
        yield return Case(new ClientCloseProtocol(7, ProcessType.Daemon, ThreadType.Main, 5, 6, 7).ToByteArray(), b => ClientCloseProtocol.FromByteArray(b)?.ToByteArray());
        yield return Case(new MarkerInfoProtocol(7, ProcessType.MarkRecognition, ThreadType.Main, marker).ToByteArray(), b => MarkerInfoProtocol.FromByteArray(b)?.ToByteArray());
        yield return Case(new SubProcessStatusProtocol(7, ProcessType.Daemon, ThreadType.Main, 1, 2, 3, 4).ToByteArray(), b => SubProcessStatusProtocol.FromByteArray(b)?.ToByteArray());
        yield return Case(new TCVersionProtocol(7, ProcessType.Daemon, ThreadType.Main, 1).ToByteArray(), b => TCVersionProtocol.FromByteArray(b)?.ToByteArray());
        yield return Case(new SerialPortDataSpeed(7, ProcessType.SerialPort, ThreadType.Redundancy, 1, 2, 3, 4, 5, 6, 7).ToByteArray(), b => SerialPortDataSpeed.FromByteArray(b)?.ToByteArray());
        yield return Case(new S1_PerformanceSystemProtocol(7, 1).ToByteArray(), b => S1_PerformanceSystemProtocol.FromByteArray(b)?.ToByteArray());
        // A non-ASCII file name checks that the string survives the round trip byte for byte.
        yield return Case(new S1_StartRecordReq("录像 a.mp4").ToByteArray(), b => S1_StartRecordReq.FromByteArray(b)?.ToByteArray());
        yield return Case(new S1_StopRecordReq("a.mp4").ToByteArray(), b => S1_StopRecordReq.FromByteArray(b)?.ToByteArray());
        yield return Case(new S1_Video2025Satus { decode_status = 1, videorate = 123456 }.ToByteArray(), b => S1_Video2025Satus.FromByteArray(b)?.ToByteArray());
        yield return Case(new S1_VideoDecodeTypeProtocol(7, 1).ToByteArray(), b => S1_VideoDecodeTypeProtocol.FromByteArray(b)?.ToByteArray());
        yield return Case(new S1_VideoRecordHeartBeatReq(1, 42, 1).ToByteArray(), b => S1_VideoRecordHeartBeatReq.FromByteArray(b)?.ToByteArray());
        yield return Case(new S1_VideoRecordHeartBeatRsp(1).ToByteArray(), b => S1_VideoRecordHeartBeatRsp.FromByteArray(b)?.ToByteArray());
    }

    [Theory]
    [MemberData(nameof(Messages))]
    public void MessagesRoundTripAndRefuseShortBuffers(byte[] encoded, Func<byte[], byte[]> reencode)
    {
        Assert.Equal(encoded, reencode(encoded));
        // With the last byte dropped, each decoder must return null rather than a partial message.
        Assert.Null(reencode(encoded[..^1]));
    }

    [Fact]
    public void MessagesRefuseWrongLengths()
    {
        var heartbeat = new HeartbeatProtocol(7, ProcessType.SerialPort, ThreadType.Main).ToByteArray();
        // A trailing extra byte is refused too, so heartbeat decoding needs the exact length.
        Assert.Null(HeartbeatProtocol.FromByteArray(heartbeat.Append((byte)0).ToArray()));
        // A DataProtocol with an empty payload is refused even though ToByteArray produced it.
        Assert.Null(DataProtocol.FromByteArray(new DataProtocol(7, ProcessType.SerialPort, ThreadType.Main, new byte[0]).ToByteArray()));
        var data = new DataProtocol(7, ProcessType.SerialPort, ThreadType.Main, new byte[] { 1, 2 }).ToByteArray();
        Assert.Null(DataProtocol.FromByteArray(data.Append((byte)0).ToArray()));
        var status = ClientStatusProtocol.FromByteArray(new ClientStatusProtocol(7, ProcessType.Daemon, ThreadType.Main, 3, 4, 1, "10.0.0.1").ToByteArray());
        // A different, shorter IP string must decode with the other fields intact.
        Assert.Equal((3, 4, 1, "10.0.0.1"), (status.teamid, status.clientid, status.loginstatus, status.serverIp));
    }

    [Fact]
    public void SerialPortWrapperMovesBytesOverAPty()
    {
        var dir = Directory.CreateTempSubdirectory("rmca").FullName;
        // The program reaches the pty through the symlink COM5 in dir.
        using var pty = new Pty(dir, 5);
        var console = Console.Out;
        var output = new StringWriter();
        // Console output is captured so the wrapper's log lines can be checked. Synchronized
        // guards against writes that come from other threads.
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            SerialPortWrapper.SerialPortLogRegister();
            // Opening a path with no device behind it must fail with a non-zero code and log the
            // ERROR line checked at the end.
            Assert.NotEqual(0, SerialPortWrapper.Open(out _, Path.Combine(dir, "COM404"), 115200, 8, 0, 0, 100, 100));
            Assert.Equal(0, SerialPortWrapper.Open(out IntPtr port, pty.Link, 961200, 8, 0, 0, 300, 300));
            Assert.True(SerialPortWrapper.IsOpen(port));
            // IsCommunicating stays false until data has passed through the port.
            Assert.False(SerialPortWrapper.IsCommunicating(port));

            Assert.Equal(0, SerialPortWrapper.Write(port, new byte[] { 1, 2, 3 }, 3, out int written));
            Assert.Equal(3, written);
            Assert.Equal(new byte[] { 1, 2, 3 }, pty.ReadBytes(3));
            Assert.True(SerialPortWrapper.IsCommunicating(port));

            pty.Write(new byte[] { 4, 5 });
            var buffer = new byte[16];
            Assert.Equal(0, SerialPortWrapper.Read(port, buffer, 16, out int read));
            Assert.Equal(new byte[] { 4, 5 }, buffer.Take(read));

            // With nothing to read, Read returns 0 bytes after waiting; the 250–2000 ms range
            // brackets the 300 passed to Open.
            var silence = Stopwatch.StartNew();
            Assert.Equal(0, SerialPortWrapper.Read(port, buffer, 16, out read));
            Assert.Equal(0, read);
            Assert.InRange(silence.ElapsedMilliseconds, 250, 2000);
            Assert.Equal(0, SerialPortWrapper.Close(port));
        }
        finally
        {
            // Console is restored in finally, so a failing assert does not leave later tests
            // writing into the capture.
            Console.SetOut(console);
            Directory.Delete(dir, true);
        }
        Assert.Contains("[ERROR] [GAMESERVICE] SerialPortDll: open", output.ToString());
        Assert.Contains("[LOG] [GAMESERVICE] SerialPortDll: closed", output.ToString());
    }

    [Fact]
    public void CommonSendsHttpAndTellsThreadsApart()
    {
        // The listener is stopped at once; it only yields a port that was free for HttpListener to
        // take.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();

        // Common.Init is called before the HTTP helpers.
        Common.Init();
        Common.HttpGet($"http://127.0.0.1:{port}/get?x=1");
        // The request is picked up after HttpGet returns, since HttpListener holds it until
        // GetContextAsync asks; Wait bounds this to 5 s.
        var get = server.GetContextAsync();
        Assert.True(get.Wait(5000));
        Assert.Equal(("GET", "/get?x=1"), (get.Result.Request.HttpMethod, get.Result.Request.RawUrl));
        // Closing the response ends the exchange, so the program's request is not left waiting.
        get.Result.Response.Close();

        Common.HttpPost($"http://127.0.0.1:{port}/post", "{\"a\":1}");
        var post = server.GetContextAsync();
        Assert.True(post.Wait(5000));
        Assert.Equal("POST", post.Result.Request.HttpMethod);
        Assert.StartsWith("application/json", post.Result.Request.ContentType);
        Assert.Equal("{\"a\":1}", new StreamReader(post.Result.Request.InputStream).ReadToEnd());
        post.Result.Response.Close();

        uint other = 0;
        // The ID read on another thread must be non-zero and differ from this thread's ID.
        var thread = new Thread(() => other = Common.GetCurrentThreadId());
        thread.Start();
        thread.Join();
        Assert.NotEqual(0u, other);
        Assert.NotEqual(Common.GetCurrentThreadId(), other);
    }

    [Fact]
    public void BinaryLoggerStartsANewFileAtMaxSizeAndFlushesWithinASecond()
    {
        var dir = Directory.CreateTempSubdirectory("rmca").FullName;
        // With a cap of 100 bytes and a 1 MiB buffer, 60 and 40 fill file 1 to exactly 100, and 20
        // more would make 120, so a second file opens.
        var logger = new HighFrequencyBinaryLogger(dir, "Test ", 1024 * 1024, 100);
        logger.Log(Frames.Filled(60, 1));
        logger.Log(Frames.Filled(40, 2));
        logger.Log(Frames.Filled(20, 3));
        // The first file was written out when the logger closed it at rollover. The second reaches
        // disk only through the one-second flush timer, hence the 1.5 s wait.
        Thread.Sleep(1500);
        // Names sort by timestamp and then by index, so files[0] is the first file.
        var files = Directory.GetFiles(dir, "Test *").Order().Select(File.ReadAllBytes).ToArray();
        Assert.Equal(2, files.Length);
        Assert.Equal(Frames.Filled(60, 1).Concat(Frames.Filled(40, 2)), files[0]);
        Assert.Equal(Frames.Filled(20, 3), files[1]);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void FolderMonitorDeletesTheOldestFilesPastTheLimit()
    {
        var dir = Directory.CreateTempSubdirectory("rmca").FullName;
        var names = new[] { "old", "middle", "new" };
        for (int i = 0; i < names.Length; i++)
        {
            var path = Path.Combine(dir, names[i]);
            using (var file = File.Create(path))
                file.SetLength(600L * 1024 * 1024); // sparse
            // Write times of 10, 9 and 8 minutes ago make old, middle, new the order by age.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(i - 10));
        }
        var monitor = new AsyncFolderSizeMonitor(dir, 1);
        monitor.StartMonitoring();
        var deadline = DateTime.Now.AddSeconds(5);
        // The monitor runs in the background, so the test polls up to 5 s for middle to disappear
        // and then expects only new to remain.
        while (File.Exists(Path.Combine(dir, "middle")) && DateTime.Now < deadline)
            Thread.Sleep(50);
        monitor.StopMonitoring();
        Assert.Equal(new[] { "new" }, Directory.GetFiles(dir).Select(Path.GetFileName));
        Directory.Delete(dir, true);
    }
}
