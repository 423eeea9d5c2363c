/*
 * Each worker thread owns an EventLoop. Other threads call PostEvent to queue an event and wake
 * the owner, whose Run drains the queue and calls the handlers registered under each event's id.
 * Handlers for one id are combined into a single multicast delegate. The handler table is locked
 * for registration and lookup, but handlers run outside the lock. Every event class fixes its id
 * in its constructor, and a QuitThread event ends Run.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

// 事件号：每个事件类在构造时设置自己的 id
public enum EventID
{
    TimerTick = 1,
    RCSerialData = 2,
    CCS2025ReverseLinkData = 3,
    RedundancyUpLink = 4,
    RedundancyDownLink = 5,
    SendRobotUDPProto = 6,
    ResetUDPClient = 7,
    VideoSerialData = 101,
    Video2025SerialData = 102,
    VideoSendSerialProto = 106,
    RequestIFrame = 112,
    TCDecodeType = 114,
    RobotMqttClientIP = 115,
    VideoStreamControl = 116,
    StartRecord = 120,
    StopRecord = 121,
    QuitThread = 1000,
}

// 每个工作线程一个 EventLoop：事件队列加上按事件号注册的处理函数
public class EventLoop
{
    public string name;
    /// <summary>
    /// An AutoResetEvent folds several posts into one wake-up, which is why Run empties the whole
    /// queue each time it wakes.
    /// </summary>
    public AutoResetEvent messageEvent = new AutoResetEvent(false);

    private readonly ConcurrentQueue<BaseEvent> m_queue = new ConcurrentQueue<BaseEvent>();
    /// <summary>
    /// DynamicInvoke needs each handler to take one parameter the event converts to; TimerTick, for
    /// example, uses Action&lt;TimerTickEvent&gt;.
    /// </summary>
    private readonly Dictionary<int, Delegate> m_handlers = new Dictionary<int, Delegate>();

    public void AddEvent(int id, Delegate handler)
    {
        lock (m_handlers)
        {
            m_handlers.TryGetValue(id, out var old);
            // Combine with a null old value just gives the handler. Adding the same handler twice
            // makes it run twice. Delegates of different types under one id make Combine throw.
            m_handlers[id] = Delegate.Combine(old, handler);
        }
    }

    public void RemoveEvent(int id, Delegate handler)
    {
        lock (m_handlers)
        {
            if (m_handlers.TryGetValue(id, out var old))
            {
                // Remove drops the last occurrence of the handler; the id's entry goes away once
                // no handler is left.
                var left = Delegate.Remove(old, handler);
                if (left == null)
                    m_handlers.Remove(id);
                else
                    m_handlers[id] = left;
            }
        }
    }

    public void PostEvent(BaseEvent ev)
    {
        m_queue.Enqueue(ev);
        messageEvent.Set();
    }

    public BaseEvent GetEvent()
    {
        // Null means the queue is empty right now.
        return m_queue.TryDequeue(out var ev) ? ev : null;
    }

    // 调用为 ev.id 注册的处理函数，没有注册的事件忽略
    public void SendEvent(BaseEvent ev)
    {
        Delegate handler;
        lock (m_handlers)
        {
            m_handlers.TryGetValue(ev.id, out handler);
        }
        // Invoking outside the lock lets a handler call AddEvent or RemoveEvent without deadlock.
        // An event with no handler is silently dropped.
        handler?.DynamicInvoke(ev);
    }

    // WorkerThread 默认的事件循环，直到收到退出事件
    public void Run()
    {
        while (true)
        {
            messageEvent.WaitOne();
            BaseEvent ev;
            while ((ev = GetEvent()) != null)
            {
                // Events still queued behind the quit event are never handled.
                if (ev.id == (int)EventID.QuitThread)
                    return;
                // A throwing handler is logged and the loop goes on; later handlers in the same
                // multicast chain miss that event.
                try
                {
                    SendEvent(ev);
                }
                catch (Exception ex)
                {
                    Debuger.Error(DebugLogEnum.GAMESERVICE, name + " 事件处理异常:" + ex);
                }
            }
        }
    }
}

public class BaseEvent
{
    public int id;

    protected BaseEvent(EventID _id)
    {
        id = (int)_id;
    }
}

public abstract class DataEvent : BaseEvent
{
    /// <summary>
    /// Holds the array reference as posted, without copying it.
    /// </summary>
    public byte[] data;

    protected DataEvent(EventID _id) : base(_id) { }
}

/// <summary>
/// Carries the QuitThread id, so whichever loop dequeues it stops its Run.
/// </summary>
public class QuitAllThreadEvent : BaseEvent
{
    public QuitAllThreadEvent() : base(EventID.QuitThread) { }
}

public class TimerTickEvent : BaseEvent
{
    public TimerTickEvent() : base(EventID.TimerTick) { }
}

public class RCSerialDataEvent : DataEvent
{
    public long Timestamp;

    public RCSerialDataEvent() : base(EventID.RCSerialData) { }
}

public class CCS2025ReverseLinkDataEvent : DataEvent
{
    public CCS2025ReverseLinkDataEvent() : base(EventID.CCS2025ReverseLinkData) { }
}

public class RedundancyUpLinkEvent : DataEvent
{
    public RedundancyUpLinkEvent() : base(EventID.RedundancyUpLink) { }
}

public class RedundancyDownLinkEvent : DataEvent
{
    public RedundancyDownLinkEvent() : base(EventID.RedundancyDownLink) { }
}

public class SendRobotUDPProtoEvent : DataEvent
{
    public SendRobotUDPProtoEvent() : base(EventID.SendRobotUDPProto) { }
}

public class ResetUDPClientEvent : BaseEvent
{
    public ResetUDPClientEvent() : base(EventID.ResetUDPClient) { }
}

public class VideoSerialDataEvent : DataEvent
{
    public VideoSerialDataEvent() : base(EventID.VideoSerialData) { }
}

public class Video2025SerialDataEvent : DataEvent
{
    public Video2025SerialDataEvent() : base(EventID.Video2025SerialData) { }
}

/// <summary>
/// Carries the protocol id and its payload as separate fields, unlike the DataEvent classes.
/// </summary>
public class VideoSendSerialProtoEvent : BaseEvent
{
    public int proto_id;
    public byte[] proto;

    public VideoSendSerialProtoEvent(int _proto_id) : base(EventID.VideoSendSerialProto)
    {
        proto_id = _proto_id;
    }
}

public class RequestIFrameEvent : BaseEvent
{
    // 0: 请求I帧 1: 取消请求
    public int op;

    public RequestIFrameEvent() : base(EventID.RequestIFrame) { }
}

public class TCDecodeTypeEvent : BaseEvent
{
    public TCDecodeTypeEvent() : base(EventID.TCDecodeType) { }
}

public class RobotMqttClientIPEvent : BaseEvent
{
    public string ip;

    public RobotMqttClientIPEvent() : base(EventID.RobotMqttClientIP) { }
}

public class VideoStreamControlEvent : BaseEvent
{
    public bool shouldStop;

    public VideoStreamControlEvent() : base(EventID.VideoStreamControl) { }
}

public class StartRecordEvent : BaseEvent
{
    public string filename;

    public StartRecordEvent() : base(EventID.StartRecord) { }
}

public class StopRecordEvent : BaseEvent
{
    public StopRecordEvent() : base(EventID.StopRecord) { }
}
