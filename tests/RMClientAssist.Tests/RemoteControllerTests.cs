namespace RMClientAssist.Tests;

// RCSerialThread through the running RemoteSerialPort process.
public class RemoteControllerTests
{
    [Fact]
    public void ClientDataIsWrittenToTheRemoteControllerPortInOrder()
    {
        using var run = new ProgramRun();
        run.Settings["RMCA_RC_COM"] = "6";
        var device = new Pty(run.Dir, 6);
        run.Start("RemoteSerialPort");
        Assert.NotNull(run.ReceiveData(ProtocolType.RSISConnected, ThreadType.RemoteControl, d => d[0] == 1));
        Assert.NotNull(run.ReceiveData(ProtocolType.RThreadIsSent, ThreadType.RemoteControl, d => d[0] == 0));

        var messages = new[] { new byte[] { 1, 2, 3 }, new byte[] { 4, 5 }, Frames.Filled(20, 6) };
        foreach (var message in messages)
            run.SendData(ThreadType.RemoteControl, message);
        Assert.Equal(messages.SelectMany(m => m), device.ReadBytes(25));
        Assert.NotNull(run.ReceiveData(ProtocolType.RThreadIsSent, ThreadType.RemoteControl, d => d[0] == 1, 300));
        Assert.NotNull(run.ReceiveData(ProtocolType.RThreadIsSent, ThreadType.RemoteControl, d => d[0] == 0, 500));

        // pc2rc: the bytes written, counted in the second they went out
        int written = 0;
        for (int i = 0; i < 3; i++)
            written += SerialPortDataSpeed.FromByteArray(run.Receive(m => m.Type == (ushort)ProtocolType.SerialPortDataSpeed).Value).pc2rc;
        Assert.Equal(25, written);

        device.Dispose();
        Assert.NotNull(run.ReceiveData(ProtocolType.RSISConnected, ThreadType.RemoteControl, d => d[0] == 0));
    }
}
