/*
 * Base for queues that set a shared wait handle when work is added; NotifyEvent returns false when
 * no handle was given.
 */
using System.Threading;


namespace Telbetec.FiStore.FiStoreProv
{
    internal class EventQueue
    {
        private EventWaitHandle m_NotifyEvent;

        protected EventQueue(EventWaitHandle f_NotifyEvent)
        {
            m_NotifyEvent = f_NotifyEvent;
        }

        protected bool NotifyEvent()
        {
            if (m_NotifyEvent == null)
                return false;
            m_NotifyEvent.Set();
            return true;
        }
    }
}
