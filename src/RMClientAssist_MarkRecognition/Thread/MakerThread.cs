/*
 * Wraps the base worker loop in start and exit log lines; the start line gives the loop's name and
 * the ID from Common.GetCurrentThreadId.
 */
namespace RMClientAssist_MarkRecognition;

// 标记点识别进程的线程：只运行自己的事件循环直到退出事件
public class MakerThread : WorkerThread
{
    public MakerThread(EventLoop loop) : base(loop)
    {
    }

    protected override void WorkerProc()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "MakerThread Start, loop:" + m_loop.name + " 线程ID：" + Common.GetCurrentThreadId());
        base.WorkerProc();
        Debuger.Log(DebugLogEnum.GAMESERVICE, "MakerThread Exit");
    }
}
