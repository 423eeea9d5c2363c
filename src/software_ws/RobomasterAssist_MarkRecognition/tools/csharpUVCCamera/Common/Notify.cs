/*
 * Declares a notifier contract that keys delegates by integer event id and dispatches events
 * either through a loop or directly.
 */
using System;
using System.Collections.Concurrent;

namespace QX_NotifyFrameWork
{
    public interface INotifier
    {
        void AddEvent(int id, Delegate del);
        void RemoveEvent(int id, Delegate del);

        void PostEvent(EventLoop loop, BaseEvent ev);
        void SendEvent(BaseEvent ev);

        void Clear();
    }
}
