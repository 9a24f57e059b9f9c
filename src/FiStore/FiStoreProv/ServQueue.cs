/*
 * Queues channel events reported through IRemPosNote and wakes the service loop through the base
 * wait handle. Each event is stored with its service point, and GetFirstRequest removes events
 * oldest first.
 */
using System.Collections.Generic;

using Telbetec.FiStore.FiServ;
using Telbetec.FiStore.FiStoreProv;

namespace Telbetec.FiStore.FiStoreProv
{
    /// <summary>
    /// FIFO of channel events; the host's threads add while the service loop takes, so every access
    /// locks the list.
    /// </summary>
    internal class ServQueue : EventQueue, IRemPosNote
    {
        /// <summary>
        /// One queued event and the service point object passed with it.
        /// </summary>
        struct EventIdent
        {
            internal ChanEventType  EventType;
            internal object         EventServicePoint;
        }
        
        private List<EventIdent> m_EventList;

        public ServQueue(System.Threading.EventWaitHandle f_NotifyEvent)
            : base(f_NotifyEvent)
        {
            m_EventList = new List<EventIdent>(128);
        }

        public int RequestCount
        {
            get { lock (m_EventList) return m_EventList.Count; }
        }

        public void GetFirstRequest(out ChanEventType f_Event, out object f_ServicePoint)
        {
            lock (m_EventList)
            {
             // Callers must check RequestCount first, because an empty list throws here.
             f_Event = m_EventList[0].EventType;
             f_ServicePoint = m_EventList[0].EventServicePoint;
             m_EventList.RemoveAt(0);
            }
        }
        
        int IRemPosNote.NotifyEvent(ChanEventType Event, object ServicePoint)
        {
            EventIdent newEvent = new EventIdent();
            newEvent.EventType = Event;
            newEvent.EventServicePoint = ServicePoint;
            lock (m_EventList) m_EventList.Add(newEvent);
            // Returns 0 when the wait handle was set and 1 when there is no handle; the event
            // stays queued either way.
            if (base.NotifyEvent())
                return 0;
            return 1;

        }
    }
}
