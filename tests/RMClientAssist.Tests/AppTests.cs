/*
 * End-to-end tests that start the built program through ProgramRun and check its behaviour over
 * UDP. The first test runs the RemoteSerialPort process through its heartbeat, its status output,
 * bad and unroutable input, and a client close. The second test checks that a missing or unknown
 * process type ends with "usage" on stderr and a non-zero exit code.
 */
using System.Diagnostics;

namespace RMClientAssist.Tests;

public class AppTests
{
    [Fact]
    public void ClientLinkRunsTheProcessUntilClientClose()
    {
        using var run = new ProgramRun();
        run.Start("RemoteSerialPort");

        // out: App's heartbeat and RCSerialThread's per-second status
        var heartbeat = run.Receive(m => m.Type == (ushort)ProtocolType.Heartbeat);
        Assert.NotNull(heartbeat);
        Assert.Equal(ProcessType.RemoteSerialPort, HeartbeatProtocol.FromByteArray(heartbeat.Value).ProcessTYPE);
        Assert.Equal(new byte[] { 0 }, run.ReceiveData(ProtocolType.RSISConnected, ThreadType.RemoteControl));

        // in: a garbage datagram is dropped, TCVersion changes App.tc_version
        run.SendRaw(new byte[] { 1, 2, 3, 4, 5 });
        // Each send waits for its log line before the next one goes out, so a missing line points
        // at the message that should have caused it.
        Assert.True(run.WaitLog("丢弃客户端消息"));
        run.Send(ProtocolType.TCVersion, new TCVersionProtocol(1, ProcessType.Daemon, ThreadType.Main, 1).ToByteArray());
        Assert.True(run.WaitLog("tc_version: 1"));
        // a thread this process has no loop for
        run.SendData(ThreadType.Video2025Port, new byte[] { 1 });
        Assert.True(run.WaitLog("'video2025SerialPort' was not present"));

        run.SendClientClose();
        Assert.True(run.WaitExit(5000));
        Assert.Equal(0, run.Process.ExitCode);
        Assert.Contains("rc thread exit", run.Log);
    }

    [Theory]
    [InlineData("")]
    [InlineData("Foo")]
    public void UnknownProcessTypeGivesUsage(string args)
    {
        var info = new ProcessStartInfo(ProgramRun.Dotnet, $"\"{ProgramRun.ProgramDll}\" {args}") { RedirectStandardError = true };
        using var process = Process.Start(info);
        // stderr is read to the end before WaitForExit, so a full pipe cannot stall the child.
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.NotEqual(0, process.ExitCode);
        Assert.Contains("usage", error);
    }
}
