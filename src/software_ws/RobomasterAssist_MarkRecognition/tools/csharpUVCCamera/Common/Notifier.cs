/*
 * Wraps one EventLoop and records every handler it registers, so Clear removes exactly those and
 * leaves handlers others added to the same loop. PostEvent queues on whatever loop is passed in.
 * SendEvent runs the wrapped loop's handlers at once on the caller's thread.
 */
using System;
using System.Collections.Generic;

namespace QX_NotifyFrameWork
{
    // INotifier 的实现：在一个 EventLoop 上注册事件，Clear 时撤销自己注册的全部事件
    public class Notifier : INotifier
    {
        private readonly EventLoop m_loop;
        private readonly List<KeyValuePair<int, Delegate>> m_events = new List<KeyValuePair<int, Delegate>>();

        public Notifier(EventLoop loop)
        {
            m_loop = loop;
        }

        public void AddEvent(int id, Delegate del)
        {
            m_loop.AddEvent(id, del);
            m_events.Add(new KeyValuePair<int, Delegate>(id, del));
        }

        public void RemoveEvent(int id, Delegate del)
        {
            m_loop.RemoveEvent(id, del);
            // The pairs are matched by delegate equality, and the first matching record is
            // dropped; the loop itself removes the last occurrence.
            m_events.Remove(new KeyValuePair<int, Delegate>(id, del));
        }

        public void PostEvent(EventLoop loop, BaseEvent ev)
        {
            loop.PostEvent(ev);
        }

        public void SendEvent(BaseEvent ev)
        {
            m_loop.SendEvent(ev);
        }

        public void Clear()
        {
            // Each recorded pair undoes one AddEvent, so a handler added twice is removed twice.
            foreach (var e in m_events)
            {
                m_loop.RemoveEvent(e.Key, e.Value);
            }
            m_events.Clear();
        }
    }
}
