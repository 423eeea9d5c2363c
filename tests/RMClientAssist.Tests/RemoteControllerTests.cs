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
        // pc2rc counts the bytes written in the second they went out; RThreadIsSent is 1 right after
        int written = 0;
        bool sent = false;
        run.Receive(m =>
        {
            var proto = m.Type == (ushort)ProtocolType.RThreadIsSent ? DataProtocol.FromByteArray(m.Value) : null;
            sent |= proto?.Datas[0] == 1;
            if (m.Type == (ushort)ProtocolType.SerialPortDataSpeed)
                written += SerialPortDataSpeed.FromByteArray(m.Value).pc2rc;
            return sent && written >= 25;
        });
        Assert.True(sent);
        Assert.Equal(25, written);
        Assert.Equal(messages.SelectMany(m => m), device.ReadBytes(25));
        Assert.NotNull(run.ReceiveData(ProtocolType.RThreadIsSent, ThreadType.RemoteControl, d => d[0] == 0, 500));

        device.Dispose();
        Assert.NotNull(run.ReceiveData(ProtocolType.RSISConnected, ThreadType.RemoteControl, d => d[0] == 0));
    }
}
