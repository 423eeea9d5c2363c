/*
 * Holds the process-wide registry of named event loops and creates the worker threads for the
 * current process type. The constructor reads App.sm_ProcessType and runs one Init method, which
 * creates each loop through CreateEventLoop and passes it to a new worker thread; other process
 * types create nothing. The static loop properties look up their loop by dictionary key on first
 * use and cache it, so they work only for loops that were created. ExitAllSubThread asks every
 * created thread to exit.
 */
using System.Collections.Generic;
using Debug;
using RMClientAssist;

public class ThreadPool
{
    private object m_lockDic;
    /// <summary>
    /// Maps the key given to CreateEventLoop to its loop; additions are guarded by m_lockDic.
    /// </summary>
    private Dictionary<string, EventLoop> m_dic;

    private static ThreadPool m_ins;
    private static object m_lockNew = new object();
    

    /// <summary>
    /// Each thread field stays null unless the constructor's process type created that thread, and
    /// ExitAllSubThread relies on this to skip it.
    /// </summary>
    private WorkerThread m_videoSerialThread;
    private WorkerThread m_video2025SerialThread;
    private WorkerThread m_rcSerialThread;
    private WorkerThread m_ccSerialThread;
    private WorkerThread m_redundancPortThread;
    private WorkerThread m_robotUDPThread;
    private WorkerThread m_markerThread;
    private WorkerThread m_videoRecordThread;
    
    /// <summary>
    /// Caches for the static loop properties below, each with its own lock for the first lookup.
    /// </summary>
    private static EventLoop m_portLoop;
    private static object m_lockPortLoop = new object();
    private static EventLoop m_portCCSLoop;
    private static object m_lockCCSPortLoop = new object();
    private static EventLoop m_videoPortLoop;
    private static object m_lockVideoPortLoop = new object();
    private static EventLoop m_video2025PortLoop;
    private static object m_lockVideo2025PortLoop = new object();
    private static EventLoop m_redundancyLoop;
    private static object m_lockRedundancyLoop = new object();
    private static EventLoop m_robotUDPLoop;
    private static object m_lockRobotUDPLoop = new object();
    private static EventLoop m_markerPLoop;
    private static object m_lockMarkerLoop = new object(); 
    private static EventLoop m_videoRecordPLoop;
    private static object m_lockVideoRecordLoop = new object();

    /// <summary>
    /// Created once, on first access, under double-checked locking; creating it also creates the
    /// worker threads for the process type.
    /// </summary>
    public static ThreadPool Instance
    {
        get
        {
            if (m_ins == null)
            {
                lock (m_lockNew)
                {
                    if (m_ins == null)
                    {
                        m_ins = new ThreadPool();
                    }
                }
            }
            return m_ins;
        }
    }

    public ThreadPool()
    {
        m_lockDic = new object();
        m_dic = new Dictionary<string, EventLoop>();
        // At most one branch runs; any other process type leaves the pool with an empty
        // dictionary.
        if (RMClientAssist.App.sm_ProcessType == ProcessType.SerialPort)
        {
            InitSeriralThread();
        }
        else if (RMClientAssist.App.sm_ProcessType == ProcessType.MarkRecognition)
        {
            InitMakerThread();
        }
        else if (RMClientAssist.App.sm_ProcessType == ProcessType.RemoteSerialPort)
        {
            this.InitRemoteSerialPortThread();
        }
        else if (RMClientAssist.App.sm_ProcessType == ProcessType.VideoRecord)
        { 
            this.InitVideoRecordThread(); 
        }
    }

    public Dictionary<string, EventLoop> GetAllEventLoop()
    {
       // Returns the live dictionary itself, not a copy, so later additions show up in it.
       return m_dic;
    }
    void InitMakerThread()
    {
        var ev = CreateEventLoop("markerLoop");
        ev.name = "markerLoop";
        m_markerThread = new MakerThread(ev);
    }

    /// <summary>
    /// Creates five loop and thread pairs. This must run at most once per instance: CreateEventLoop
    /// returns null for a key that already exists, and the first name assignment would then throw.
    /// </summary>
    public void InitSeriralThread()
    {
        var redundancyLoop = CreateEventLoop("redundancLoop");
        redundancyLoop.name = "redundancLoop";
        m_redundancPortThread = new RedundancyThread(redundancyLoop);

        var robotUDPLoop = CreateEventLoop("robotUDPLoop");
        robotUDPLoop.name = "robotUDPLoop";
        m_robotUDPThread = new RobotUDPThread(robotUDPLoop);

        var videoLoop = CreateEventLoop("videoSerialPort");
        videoLoop.name = "videoSerialPort";
        this.m_videoSerialThread = new VideoSerialPortThread(videoLoop);

        var video2025Loop = CreateEventLoop("video2025SerialPort");
        video2025Loop.name = "video2025SerialPort";
        this.m_video2025SerialThread = new Video2025SerialPortThread(video2025Loop);

        var ccsLoop = CreateEventLoop("ccSerialPort");
        // The dictionary key is ccSerialPort, which is what CCSPortLoop looks up; the name field
        // set here is separate from the key.
        ccsLoop.name = "ccsSerialPort";
        m_ccSerialThread = new CCSerialThread(ccsLoop);
    }

    void InitRemoteSerialPortThread()
    {
        var ev = CreateEventLoop("rcSerialPort");
        ev.name = "rcSerialPort";
        m_rcSerialThread = new RCSerialThread(ev);
    }

    void InitVideoRecordThread()
    {
        var ev = CreateEventLoop("videoRecord");
        ev.name = "videoRecord";
        m_videoRecordThread = new VideoRecordThread(ev);
    }

    /// <summary>
    /// Returns null instead of replacing an existing entry, so each key keeps the first loop
    /// created for it.
    /// </summary>
    public EventLoop CreateEventLoop(string _name)
    {
        lock (m_lockDic)
        {
            if (m_dic.ContainsKey(_name))
            {
                return null;
            }

            EventLoop ev = new EventLoop();
            m_dic.Add(_name, ev);
            return ev;
        }
    }

    public EventLoop GetEventLoop(string _name)
    {
        // The Dictionary indexer throws KeyNotFoundException for an unknown key, so a loop
        // property asked for a loop that was never created throws instead of returning null.
        return m_dic[_name];
    }

    public void ExitAllSubThread()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "Exist All SubThread");
        if (m_videoSerialThread != null)
        {
            m_videoSerialThread.ExitThreadAsync();
        }
        if (m_video2025SerialThread != null)
        {
            m_video2025SerialThread.ExitThreadAsync();
        }
        if (m_rcSerialThread != null)
        {
            m_rcSerialThread.ExitThreadAsync();
        }

        if (m_ccSerialThread != null)
        {
            m_ccSerialThread.ExitThreadAsync();
        }
        if (m_redundancPortThread != null)
        {
            m_redundancPortThread.ExitThreadAsync();
        }
        if (m_robotUDPThread != null)
        {
            m_robotUDPThread.ExitThreadAsync();
        }
        if (m_markerThread != null)
        {
            m_markerThread.ExitThreadAsync();
        }
        if (m_videoRecordThread != null)
        {
            m_videoRecordThread.ExitThreadAsync();
        }
        // Threads are only asked to exit. The fixed 200 ms sleep gives them time before the caller
        // continues, without checking that they have finished.
        System.Threading.Thread.Sleep(200);
    }

    /// <summary>
    /// Caches the rcSerialPort loop, which is created here only by InitRemoteSerialPortThread. The
    /// other properties below follow the same pattern for their own keys.
    /// </summary>
    public static EventLoop PortLoop
    {
        get
        {
            if (m_portLoop == null)
            {
                lock (m_lockPortLoop)
                {
                    if (m_portLoop == null)
                    {
                        m_portLoop = Instance.GetEventLoop("rcSerialPort");
                    }
                }
            }

            return m_portLoop;
        }
    }
    public static EventLoop CCSPortLoop
    {
        get
        {
            if (m_portCCSLoop == null)
            {
                lock (m_lockCCSPortLoop)
                {
                    if (m_portCCSLoop == null)
                    {
                        m_portCCSLoop = Instance.GetEventLoop("ccSerialPort");
                    }
                }
            }

            return m_portCCSLoop;
        }
    }
    public static EventLoop VideoPortLoop
    {
        get
        {
            if (m_videoPortLoop == null)
            {
                lock (m_lockVideoPortLoop)
                {
                    if (m_videoPortLoop == null)
                    {
                        m_videoPortLoop = Instance.GetEventLoop("videoSerialPort");
                    }
                }
            }

            return m_videoPortLoop;
        }
    }

    public static EventLoop Video2025PortLoop
    {
        get
        {
            if (m_video2025PortLoop == null)
            {
                lock (m_lockVideo2025PortLoop)
                {
                    if (m_video2025PortLoop == null)
                    {
                        m_video2025PortLoop = Instance.GetEventLoop("video2025SerialPort");
                    }
                }
            }

            return m_video2025PortLoop;
        }
    }

    /// <summary>
    /// RobotUDPThread posts every received datagram here. The loop is created here only by
    /// InitSeriralThread.
    /// </summary>
    public static EventLoop RedundancyLoop
    {
        get
        {
            if (m_redundancyLoop == null)
            {
                lock (m_lockRedundancyLoop)
                {
                    if (m_redundancyLoop == null)
                    {
                        m_redundancyLoop = Instance.GetEventLoop("redundancLoop");
                    }
                }
            }
            return m_redundancyLoop;
        }
    }

    /// <summary>
    /// Also read by RobotUDPThread when its worker starts, to register its handlers on this loop.
    /// </summary>
    public static EventLoop RobotUDPLoop
    {
        get 
        {
            if (m_robotUDPLoop == null)
            {
                lock (m_lockRobotUDPLoop)
                {
                    if (m_robotUDPLoop== null)
                    {
                        m_robotUDPLoop = Instance.GetEventLoop("robotUDPLoop");
                    }
                }
            }
            return m_robotUDPLoop;
        }
    }
    public static EventLoop MarkerLoop
    {
        get
        {
            if (m_markerPLoop == null)
            {
                lock (m_lockMarkerLoop)
                {
                    if (m_markerPLoop == null)
                    {
                        m_markerPLoop = Instance.GetEventLoop("markerLoop");
                    }
                }
            }
            return m_markerPLoop;
        }
    }

    /// <summary>
    /// The videoRecord loop is created here only by InitVideoRecordThread.
    /// </summary>
    public static EventLoop VideoRecordLoop
    {
        get
        {
            if (m_videoRecordPLoop == null)
            {
                lock (m_lockVideoRecordLoop)
                {
                    if (m_videoRecordPLoop == null)
                    {
                        m_videoRecordPLoop = Instance.GetEventLoop("videoRecord");
                    }
                }
            }
            return m_videoRecordPLoop;
        }
    }
}
