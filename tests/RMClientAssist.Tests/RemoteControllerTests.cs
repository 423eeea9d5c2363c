/*
 * Runs the RemoteSerialPort process with the remote-controller port on COM 6. It checks that
 * client data reaches the device in order, that the per-second pc2rc count and the RThreadIsSent
 * flag follow the writes, and that removing the device is reported.
 */
namespace RMClientAssist.Tests;

// RCSerialThread through the running RemoteSerialPort process.
public class RemoteControllerTests
{
    [Fact]
    public void ClientDataIsWrittenToTheRemoteControllerPortInOrder()
    {
        using var run = new ProgramRun();
        run.Settings["RMCA_RC_COM"] = "6";
        // No using: disposing it by hand near the end takes the device away.
        var device = new Pty(run.Dir, 6);
        run.Start("RemoteSerialPort");
        Assert.NotNull(run.ReceiveData(ProtocolType.RSISConnected, ThreadType.RemoteControl, d => d[0] == 1));
        Assert.NotNull(run.ReceiveData(ProtocolType.RThreadIsSent, ThreadType.RemoteControl, d => d[0] == 0));

        var messages = new[] { new byte[] { 1, 2, 3 }, new byte[] { 4, 5 }, Frames.Filled(20, 6) };
        foreach (var message in messages)
            run.SendData(ThreadType.RemoteControl, message);
        // pc2rc counts the bytes written in the second they went out
        int written = 0;
        run.Receive(m =>
        {
            if (m.Type == (ushort)ProtocolType.SerialPortDataSpeed)
                written += SerialPortDataSpeed.FromByteArray(m.Value).pc2rc;
            // The three messages add up to 3 + 2 + 20 = 25 bytes. The counts are summed across
            // seconds until all are in, and the equality check then catches any extra bytes.
            return written >= 25;
        });
        Assert.Equal(25, written);
        Assert.Equal(messages.SelectMany(m => m), device.ReadBytes(25));

        // RThreadIsSent, reported about every 110 ms, is 1 while writes went out within 100 ms, as a client's stream does
        bool sent = false;
        // Sends one byte every 40 ms, up to 50 times, until a report arrives while a write is
        // still recent.
        for (int i = 0; i < 50 && !sent; i++)
        {
            run.SendData(ThreadType.RemoteControl, new byte[] { 7 });
            sent = run.ReceiveData(ProtocolType.RThreadIsSent, ThreadType.RemoteControl, d => d[0] == 1, 40) != null;
        }
        Assert.True(sent);
        // Once the writes stop, the flag must fall back to 0 within 500 ms.
        Assert.NotNull(run.ReceiveData(ProtocolType.RThreadIsSent, ThreadType.RemoteControl, d => d[0] == 0, 500));

        device.Dispose();
        Assert.NotNull(run.ReceiveData(ProtocolType.RSISConnected, ThreadType.RemoteControl, d => d[0] == 0));
    }
}
