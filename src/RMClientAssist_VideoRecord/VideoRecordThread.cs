/*
 * Worker thread for the recording process: it registers start, stop and timer handlers, runs its
 * loop, and on exit stops a recording that is still running. Start installs the RecorderDll
 * callbacks and records the requested file at 1920x1080, 30 fps, with libx264; a start while
 * already recording is ignored. Both OnStopRecord and the recorder's stop callback clear
 * m_recording. Each second a heartbeat reports whether recording is on, the elapsed seconds, and
 * the recorder's global running flag.
 */
namespace RMClientAssist_MarkRecognition;

// 录像进程的线程：客户端的 S1_StartRecordReq / S1_StopRecordReq 控制 RecorderDll 录制，每秒回报 S1_VideoRecordHeartBeatReq
public class VideoRecordThread : WorkerThread
{
    private const int RECORD_WIDTH = 1920;
    private const int RECORD_HEIGHT = 1080;
    private const int RECORD_FPS = 30;

    // 交给 dll 的回调要一直被引用，防止被回收
    private static RecorderDll.LogCallback sm_logCallback;
    private static RecorderDll.StopCallback sm_stopCallback;

    private volatile bool m_recording = false;
    private DateTime m_startTime;
    private DateTime m_lastTime = DateTime.Now;

    public VideoRecordThread(EventLoop loop) : base(loop)
    {
    }

    protected override void WorkerProc()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "VideoRecordThread Start, 线程ID：" + Common.GetCurrentThreadId());
        m_loop.AddEvent((int)EventID.StartRecord, new Action<StartRecordEvent>(OnStartRecord));
        m_loop.AddEvent((int)EventID.StopRecord, new Action<StopRecordEvent>(OnStopRecord));
        m_loop.AddEvent((int)EventID.TimerTick, new Action<TimerTickEvent>(OnTimerTick));

        m_loop.Run();
        if (m_recording)
        {
            // Passing null is fine because OnStopRecord never reads its argument.
            OnStopRecord(null);
        }
        Debuger.Log(DebugLogEnum.GAMESERVICE, "VideoRecordThread Exit");
    }

    private void OnStartRecord(StartRecordEvent ev)
    {
        if (m_recording)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "正在录制，忽略开始录制:" + ev.filename);
            return;
        }
        // The callbacks are reassigned to the static fields on every start, before the DLL is
        // given them.
        sm_logCallback = RecorderDll.LogFromCpp;
        sm_stopCallback = OnRecorderStopped;
        RecorderDll.ffmpeg_writer_SetLogCallback(sm_logCallback);
        RecorderDll.ffmpeg_writer_SetStopCallback(sm_stopCallback);
        // If InitW fails, Start is skipped. Either failure leaves m_recording false, so a later
        // start request can try again.
        if (!RecorderDll.ffmpeg_writer_InitW(RECORD_WIDTH, RECORD_HEIGHT, ev.filename, RECORD_FPS, RecordEncoderType.libx264) ||
            !RecorderDll.ffmpeg_writer_Start())
        {
            Debuger.Error(DebugLogEnum.GAMESERVICE, "开始录制失败:" + ev.filename);
            return;
        }
        // Set only after a successful start; the heartbeat measures elapsed time from here.
        m_startTime = DateTime.Now;
        m_recording = true;
        Debuger.Log(DebugLogEnum.GAMESERVICE, "开始录制:" + ev.filename);
    }

    private void OnStopRecord(StopRecordEvent ev)
    {
        // Stop is called even when nothing is recording, and m_recording is cleared whatever the
        // recorder does.
        RecorderDll.ffmpeg_writer_Stop();
        m_recording = false;
    }

    private void OnRecorderStopped()
    {
        m_recording = false;
        Debuger.Log(DebugLogEnum.GAMESERVICE, "录制已停止");
    }

    private void OnTimerTick(TimerTickEvent ev)
    {
        DateTime curTime = DateTime.Now;
        if ((curTime - m_lastTime).TotalMilliseconds > 1000)
        {
            m_lastTime = curTime;
            // If the recorder stopped without the callback, IsRunning turns this false. Example:
            // started at 10:00:00, a tick at 10:01:05.4 reports 65, since the seconds are
            // truncated.
            bool recording = m_recording && RecorderDll.ffmpeg_writer_IsRunning();
            int timecount = recording ? (int)(curTime - m_startTime).TotalSeconds : 0;
            // The global flag is reported whether or not this thread started a recording.
            byte globalRecording = (byte)(RecorderDll.ffmpeg_writer_global_IsRunning() ? 1 : 0);
            S1_VideoRecordHeartBeatReq heartbeat = new S1_VideoRecordHeartBeatReq((byte)(recording ? 1 : 0), timecount, globalRecording);
            TTLVMessage message = new TTLVMessage((ushort)ProtocolType.VideoRecordHeartBeat, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), heartbeat.ToByteArray());
            RMClientAssist.App.SendData(message.ToByteArray());
        }
    }
}
