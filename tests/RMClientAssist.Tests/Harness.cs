/*
 * Test helpers that run the program as a child process and play the parts it talks to. ProgramRun
 * starts the built DLL with the client and listen ports on its command line. It collects stdout
 * and stderr into one log that WaitLog polls, and it exchanges TTLV datagrams with the program
 * over loopback UDP. Pty gives the program a serial device backed by a Linux pseudo-terminal and
 * parses the v1 frames the program writes. Frames builds v1 and referee frames with valid
 * checksums to feed in. A test creates a ProgramRun, fills Settings, calls Start, then sends and
 * waits; Dispose kills the process and removes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace RMClientAssist.Tests;

// Runs the built program for one process type in a folder of its own and plays the client:
// a UDP socket on 127.0.0.1 that receives what the program sends and sends TTLV messages to it.
public sealed class ProgramRun : IDisposable
{
    /// <summary>
    /// Each ProgramRun gets a fresh temporary folder, which becomes the program's working
    /// directory.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("rmca").FullName;
    /// <summary>
    /// Port 0 lets the OS pick a port; this socket's port is passed to the program as the client
    /// port.
    /// </summary>
    public readonly UdpClient Client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
    /// <summary>
    /// Environment variables for the child. Start is the only place that applies them, so fill them
    /// before calling it.
    /// </summary>
    public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
    public Process Process;
    private readonly List<string> m_log = new List<string>();
    /// <summary>
    /// The port the program is told to listen on; Start chooses it.
    /// </summary>
    private int m_listenPort;

    /// <summary>
    /// Uses DOTNET_HOST_PATH when it is set, and otherwise dotnet from PATH.
    /// </summary>
    public static string Dotnet => Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
    public static string ProgramDll => Path.Combine(AppContext.BaseDirectory, "RMClientAssist.dll");

    public void Start(string processType)
    {
        // Binding to port 0 and closing the socket again yields a port that was free a moment ago,
        // which the program can then listen on.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            m_listenPort = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        int clientPort = ((IPEndPoint)Client.Client.LocalEndPoint).Port;
        // The arguments are the process type, then the client's port, then the program's listen
        // port.
        var info = new ProcessStartInfo(Dotnet, $"\"{ProgramDll}\" {processType} {clientPort} {m_listenPort}")
        {
            WorkingDirectory = Dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var setting in Settings)
            info.Environment[setting.Key] = setting.Value;
        lock (m_log)
            m_log.Add("---- start " + processType);
        Process = Process.Start(info);
        // The handlers are attached before BeginOutputReadLine, so no line is missed. They run on
        // other threads, hence the lock.
        Process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (m_log) m_log.Add(e.Data); };
        Process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (m_log) m_log.Add(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
        // Waits up to 10 s for the program to report its listen port, so datagrams sent next are
        // not lost before it binds.
        WaitLog("listen port " + m_listenPort, 10000);
    }

    public string Log
    {
        // A fresh snapshot is joined under the lock on every read, since output lines arrive
        // concurrently.
        get { lock (m_log) return string.Join("\n", m_log); }
    }

    public bool WaitLog(string text, int timeoutMs = 5000, int count = 1)
    {
        var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
        // Splitting by text gives one more part than there are occurrences, so the loop ends once
        // text has appeared count times anywhere in the log since Start. Example: "x ok x" splits
        // into 3 parts, which satisfies a count of 1 or 2. Waiting for a repeat of an earlier line
        // therefore needs a higher count.
        while (Log.Split(text).Length <= count)
        {
            if (DateTime.Now > deadline)
                return false;
            Thread.Sleep(20);
        }
        return true;
    }

    public void SendRaw(byte[] datagram)
    {
        Client.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, m_listenPort));
    }

    public void Send(ProtocolType type, byte[] value)
    {
        // Wraps the payload in a TTLV message stamped with the current Unix time in milliseconds.
        SendRaw(new TTLVMessage((ushort)type, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), value).ToByteArray());
    }

    public void SendData(ThreadType thread, byte[] data, ProtocolType type = ProtocolType.Data)
    {
        // The DataProtocol is addressed to the given thread and marked as sent by the Daemon
        // process.
        Send(type, new DataProtocol(1, ProcessType.Daemon, thread, data).ToByteArray());
    }

    public void SendClientClose()
    {
        Send(ProtocolType.ClientClose, new ClientCloseProtocol(1, ProcessType.Daemon, ThreadType.Main, 0, 0, 0).ToByteArray());
    }

    // The next message from the program that matches, or null when none came within the timeout.
    public TTLVMessage Receive(Func<TTLVMessage, bool> match, int timeoutMs = 5000)
    {
        var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
        while (DateTime.Now < deadline)
        {
            // The socket timeout is reset to the time left on every pass, so the total wait stays
            // within timeoutMs. It is at least 1 ms because a timeout of 0 means wait forever.
            Client.Client.ReceiveTimeout = Math.Max(1, (int)(deadline - DateTime.Now).TotalMilliseconds);
            try
            {
                IPEndPoint from = null;
                // Messages that fail the match are consumed and dropped, so a later Receive will
                // not see them.
                var message = TTLVMessage.FromByteArray(Client.Receive(ref from));
                if (match(message))
                    return message;
            }
            catch (SocketException)
            {
                // A receive timeout raises SocketException, which ends the wait with null.
                break;
            }
        }
        return null;
    }

    // The Datas of the next DataProtocol message of that type and thread that matches, or null.
    public byte[] ReceiveData(ProtocolType type, ThreadType thread, Func<byte[], bool> match = null, int timeoutMs = 5000)
    {
        byte[] datas = null;
        Receive(m =>
        {
            // Messages of other types are skipped without parsing. A payload that fails to decode
            // gives null and is skipped as well.
            var proto = m.Type == (ushort)type ? DataProtocol.FromByteArray(m.Value) : null;
            if (proto == null || proto.ThreadTYPE != thread || (match != null && !match(proto.Datas)))
                return false;
            // The data is captured here because Receive returns the TTLV message, not the inner
            // data.
            datas = proto.Datas;
            return true;
        }, timeoutMs);
        return datas;
    }

    public bool WaitExit(int timeoutMs)
    {
        return Process.WaitForExit(timeoutMs);
    }

    public void Dispose()
    {
        // Kill(true) also ends any child processes the program started. WaitForExit then makes
        // sure the process is gone before the folder is deleted.
        if (Process != null && !Process.HasExited)
            Process.Kill(true);
        Process?.WaitForExit();
        Client.Dispose();
        // An IOException from files still in use is ignored, so Dispose does not throw.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

// A pseudo-terminal pair: the program opens the slave through the link COM<n> in its folder,
// the test reads and writes the master.
public sealed class Pty : IDisposable
{
    /// <summary>
    /// These imports name glibc, so Pty works only on Linux.
    /// </summary>
    [DllImport("libc.so.6", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc.so.6")] private static extern int grantpt(int fd);
    [DllImport("libc.so.6")] private static extern int unlockpt(int fd);
    [DllImport("libc.so.6")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc.so.6")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc.so.6")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc.so.6")] private static extern int tcsetattr(int fd, int action, byte[] termios);
    [DllImport("libc.so.6")] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc.so.6")] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc.so.6")] private static extern int poll(ref PollFd fds, ulong count, int timeout);
    [DllImport("libc.so.6")] private static extern int close(int fd);

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int fd; public short events; public short revents; }

    private int m_master;
    private readonly List<byte> m_pending = new List<byte>();
    public readonly string SlavePath;
    public readonly string Link;

    public Pty(string dir, int comNumber)
    {
        m_master = posix_openpt(0x2 | 0x100); // O_RDWR | O_NOCTTY
        // grantpt and unlockpt must run before the slave side can be opened.
        grantpt(m_master);
        unlockpt(m_master);
        // ptsname returns a pointer into a static buffer, so the path is copied into a string at
        // once.
        SlavePath = Marshal.PtrToStringAnsi(ptsname(m_master));
        // struct termios is passed as an opaque byte buffer big enough to hold it, so its fields
        // need not be declared.
        var termios = new byte[128];
        tcgetattr(m_master, termios);
        // Raw mode turns off echo, line buffering and character translation, so binary frames pass
        // through unchanged.
        cfmakeraw(termios);
        tcsetattr(m_master, 0, termios); // on a master this sets the slave's modes
        Link = Path.Combine(dir, "COM" + comNumber);
        // The program opens COM<n> in its working folder, and this symlink leads that name to the
        // slave device.
        File.CreateSymbolicLink(Link, SlavePath);
    }

    public void Write(byte[] data)
    {
        write(m_master, data, data.Length);
    }

    // Reads what arrives until the bytes read so far satisfy the condition, or the timeout passes.
    public List<byte> ReadUntil(Func<List<byte>, bool> done, int timeoutMs = 5000)
    {
        var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
        var buffer = new byte[4096];
        // m_pending keeps bytes across calls, and done sees everything read but not yet removed.
        // The condition is checked before reading, so one that is already met returns at once.
        while (!done(m_pending) && DateTime.Now < deadline)
        {
            var p = new PollFd { fd = m_master, events = 1 };
            // events = 1 asks for readable data (POLLIN). poll waits up to 20 ms, and an idle pass
            // sleeps another 10 ms.
            if (poll(ref p, 1, 20) > 0 && (p.revents & 1) != 0)
            {
                // A negative return from read adds nothing to the buffer.
                var n = read(m_master, buffer, buffer.Length);
                for (int i = 0; i < n; i++)
                    m_pending.Add(buffer[i]);
            }
            else
                Thread.Sleep(10);
        }
        // The live buffer is returned, so callers can remove what they consume.
        return m_pending;
    }

    public byte[] ReadBytes(int count, int timeoutMs = 5000)
    {
        var got = ReadUntil(b => b.Count >= count, timeoutMs).Take(count).ToArray();
        // On timeout fewer than count bytes come back, and only those are removed.
        m_pending.RemoveRange(0, got.Length);
        return got;
    }

    // Whether these bytes arrive in a row, with other writes (a periodic query, a repeat) around them.
    public bool Receives(string text, int timeoutMs = 5000)
    {
        // Latin-1 maps each byte to one char, so the search matches byte for byte. Matched bytes
        // stay pending, so later calls see them again.
        return Encoding.Latin1.GetString(ReadUntil(b => Encoding.Latin1.GetString(b.ToArray()).Contains(text), timeoutMs).ToArray()).Contains(text);
    }

    // The next v1 frame the program wrote that matches; frames before it are passed over.
    public byte[] ReadFrame(Func<byte[], bool> match, int timeoutMs = 5000)
    {
        byte[] found = null;
        ReadUntil(bytes =>
        {
            while (found == null)
            {
                // Bytes before the next 0x55 cannot start a frame and are dropped; with no 0x55 at
                // all the buffer is cleared.
                int start = bytes.IndexOf(0x55);
                if (start < 0) { bytes.Clear(); return false; }
                bytes.RemoveRange(0, start);
                if (bytes.Count < 4)
                    return false;
                // A CRC8 mismatch means this 0x55 was not the start of a frame, so only that byte
                // is dropped and the search goes on.
                if (CRCCheck_VideoSerialPort.GetCRC8(bytes.Take(3).ToArray(), 3) != bytes[3])
                {
                    bytes.RemoveAt(0);
                    continue;
                }
                // The length is the low 10 bits of bytes 1–2, low byte first. Example: 55 0E 04
                // gives 0x040E & 0x3FF = 14.
                int length = (bytes[1] | bytes[2] << 8) & 0x3FF;
                // Returns false until the whole frame has arrived.
                if (bytes.Count < length)
                    return false;
                var frame = bytes.Take(length).ToArray();
                // Frames that fail match are removed too, so they are passed over for good.
                bytes.RemoveRange(0, length);
                if (match(frame))
                    found = frame;
            }
            // Returning true ends ReadUntil; if time runs out first, found stays null.
            return true;
        }, timeoutMs);
        return found;
    }

    public void Dispose()
    {
        if (m_master >= 0)
            close(m_master);
        // Setting the descriptor to -1 makes a second Dispose skip close.
        m_master = -1;
        // Only a symlink is deleted; LinkTarget is null for a regular file or for a path that no
        // longer exists.
        if (new FileInfo(Link).LinkTarget != null)
            File.Delete(Link);
    }
}

// Frames as the devices send them.
public static class Frames
{
    // DJI v1 frame: 11-byte header, body, CRC16.
    public static byte[] V1(byte cmdSet, byte cmdId, byte[] body)
    {
        // The total counts the header, the body and the 2-byte CRC16. It must stay at or below
        // 1023 to fit the 10-bit length field, so bodies can be up to 1010 bytes.
        int length = 11 + body.Length + 2;
        var frame = new byte[length];
        frame[0] = 0x55;
        frame[1] = (byte)length;
        // Length bits 8–9 go into the low 2 bits of byte 2, and 1 << 2 sets bit 10 of the word,
        // which is Version 1. Example: an empty body gives length 13 and the bytes 55 0D 04.
        frame[2] = (byte)(length >> 8 | 1 << 2);
        // The CRC8 over bytes 0–2 goes into byte 3. Sender, receiver, seqnum and cmd_type in bytes
        // 4–8 stay zero.
        frame[3] = CRCCheck_VideoSerialPort.GetCRC8(frame, 3);
        frame[9] = cmdSet;
        frame[10] = cmdId;
        body.CopyTo(frame, 11);
        // The CRC16 uses the video seed over every byte before its own 2, stored low byte first by
        // BitConverter on a little-endian host.
        BitConverter.GetBytes(CRCCheck_VideoSerialPort.GetCRC16(frame, length - 2)).CopyTo(frame, length - 2);
        return frame;
    }

    // RoboMaster referee frame: 0xA5, data length, seq, crc8 (not checked here), cmd id, data, CRC16.
    public static byte[] Referee(ushort cmdId, byte[] data)
    {
        // Layout is 7 header bytes, then the data, then a 2-byte CRC16; the sequence byte 3 and
        // the CRC8 byte 4 stay zero.
        var frame = new byte[7 + data.Length + 2];
        frame[0] = 0xA5;
        BitConverter.GetBytes((ushort)data.Length).CopyTo(frame, 1);
        BitConverter.GetBytes(cmdId).CopyTo(frame, 5);
        data.CopyTo(frame, 7);
        // Uses the referee seed 0xFFFF, unlike V1.
        BitConverter.GetBytes(CRCCheck_StudentSerialPort.GetCRC16(frame, frame.Length - 2)).CopyTo(frame, frame.Length - 2);
        return frame;
    }

    public static byte[] Body(byte[] v1Frame)
    {
        // Drops the 11-byte header and the trailing 2-byte CRC16; the frame must be at least 13
        // bytes long.
        return v1Frame.Skip(11).Take(v1Frame.Length - 13).ToArray();
    }

    public static byte[] Filled(int length, byte value)
    {
        return Enumerable.Repeat(value, length).ToArray();
    }
}
