/*
 * Base for threads that each own an EventLoop: construction starts a background thread running
 * WorkerProc, which by default runs the loop.
 */
namespace RMClientAssist_MarkRecognition;
public class WorkerThread
{
    protected EventLoop m_loop;

    protected Thread m_thread;

    //线程池：每个工作线程分配一个EventLoop，它本质是一个广泛事件处理器
    protected WorkerThread(EventLoop loop)
    {
        m_loop = loop;
        // The thread starts inside the base constructor, so an overridden WorkerProc may run
        // before a subclass constructor body has set its fields.
        InitThread();
    }

    public void ExitThread()
    {
        m_thread.Abort();
    }

    //异步方式结束线程
    public void ExitThreadAsync()
    {
        QuitAllThreadEvent e = new();
        m_loop.PostEvent(e);
    }

    //线程处理方法
    protected virtual void WorkerProc()
    {
        m_loop.Run();
    }

    //初始化工作线程
    protected void InitThread()
    {
        m_thread = new Thread(WorkerProc);
        m_thread.IsBackground = true;
        m_thread.Start();
    }
}
