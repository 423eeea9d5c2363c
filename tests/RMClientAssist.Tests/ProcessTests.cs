/*
 * Starts the VideoRecord and MarkRecognition processes through ProgramRun and checks them only
 * from outside. Heartbeats and log lines show the recording state, and a client close must end
 * each process with exit code 0.
 */
namespace RMClientAssist.Tests;

// VideoRecordThread and MakerThread through the running VideoRecord and MarkRecognition processes.
public class ProcessTests
{
    /// <summary>
    /// Waits for a VideoRecordHeartBeat message that satisfies match. Because of the &amp;&amp;,
    /// only messages of that type are decoded, and the assignment inside the lambda leaves the
    /// heartbeat that ended the wait in found.
    /// </summary>
    private static S1_VideoRecordHeartBeatReq HeartBeat(ProgramRun run, Func<S1_VideoRecordHeartBeatReq, bool> match)
    {
        S1_VideoRecordHeartBeatReq found = null;
        run.Receive(m => m.Type == (ushort)ProtocolType.VideoRecordHeartBeat && match(found = S1_VideoRecordHeartBeatReq.FromByteArray(m.Value)));
        return found;
    }

    [Fact]
    public void VideoRecordStartsAndStopsRecordings()
    {
        using var run = new ProgramRun();
        run.Start("VideoRecord");
        Assert.NotNull(HeartBeat(run, h => h.recording == 0 && h.globalRecording == 0));

        run.Send(ProtocolType.StartRecord, new S1_StartRecordReq("a.mp4").ToByteArray());
        // timecount >= 1 waits until the program has counted recording time, not just until the
        // state flag changes.
        Assert.NotNull(HeartBeat(run, h => h.recording == 1 && h.timecount >= 1));
        Assert.StartsWith("ClientVideoRecord stand-in: 1920x1080 30 fps codec libx264", File.ReadAllText(Path.Combine(run.Dir, "a.mp4")));
        run.Send(ProtocolType.StartRecord, new S1_StartRecordReq("c.mp4").ToByteArray());
        // A second StartRecord during a recording only produces a log line; the end of the test
        // checks that c.mp4 never appears.
        Assert.True(run.WaitLog("正在录制，忽略开始录制:c.mp4"));

        run.Send(ProtocolType.StopRecord, new S1_StopRecordReq("a.mp4").ToByteArray());
        Assert.True(run.WaitLog("录制已停止"));
        Assert.NotNull(HeartBeat(run, h => h.recording == 0));

        // An empty file name makes the start fail, and the heartbeat must stay at not recording.
        run.Send(ProtocolType.StartRecord, new S1_StartRecordReq("").ToByteArray());
        Assert.True(run.WaitLog("开始录制失败:"));
        Assert.NotNull(HeartBeat(run, h => h.recording == 0));

        run.Send(ProtocolType.StartRecord, new S1_StartRecordReq("b.mp4").ToByteArray());
        Assert.NotNull(HeartBeat(run, h => h.recording == 1));
        // The client closes while b.mp4 is recording; the writer still has to stop before the
        // process exits with 0.
        run.SendClientClose();
        Assert.True(run.WaitExit(5000));
        Assert.Equal(0, run.Process.ExitCode);
        Assert.Contains("writer stop", run.Log);
        Assert.False(File.Exists(Path.Combine(run.Dir, "c.mp4")));
    }

    [Fact]
    public void MarkRecognitionRunsItsLoopUntilClientClose()
    {
        using var run = new ProgramRun();
        run.Start("MarkRecognition");
        Assert.True(run.WaitLog("MakerThread Start, loop:markerLoop"));
        run.SendClientClose();
        Assert.True(run.WaitExit(5000));
        Assert.Equal(0, run.Process.ExitCode);
        Assert.Contains("MakerThread Exit", run.Log);
    }
}
