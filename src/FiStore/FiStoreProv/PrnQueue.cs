using System.Collections.Generic;
using System.Threading;

using Telbetec.FiStore.PrinterChannel;

namespace Telbetec.FiStore.FiStoreProv
{
	/// <summary>
	/// Holds printer port events in arrival order until the waiting thread takes them. The channel
	/// thread adds while the service loop takes, so every access locks the list.
	/// </summary>
	sealed class PrnQueue: EventQueue, IPrintChannelNote
	{
		List<ComPortEventType> m_EventList;
		
		public PrnQueue(EventWaitHandle f_NotifyEvent): base(f_NotifyEvent)
		{
			m_EventList = new List<ComPortEventType>(25);
		}
		
		public int RequestCount
		{
			get { lock(m_EventList) return m_EventList.Count; }
		}
		
		/// <summary>
		/// Reading this property removes the event it returns, and it throws when the list is
		/// empty; check RequestCount first.
		/// </summary>
		public ComPortEventType FirstRequest
		{
			get
			{
				lock(m_EventList)
				{
					ComPortEventType firstEvent = m_EventList[0];
					m_EventList.RemoveAt(0);
					return firstEvent;
				}
			}
		}
		
		//IPrintChannelNote implementation
		int IPrintChannelNote.NotifyComPortEvent(ComPortEventType Event)
		{
			lock(m_EventList) m_EventList.Add(Event);
			// Returns 0 if the wait handle was signalled, otherwise 1.
			return (NotifyEvent())?0: 1;
		}
	}
}
