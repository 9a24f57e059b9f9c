using System;
using System.Xml;

namespace Telbetec.FiStore.FiStoreProv
{
	/// <summary>
	/// Ovaj .Net COM server (FiscalPrinter), omogućava korišćenje nekih funkcija fiskalnih štampača.
	/// Klasa: FiscalPrinterStatus
	/// Uloga klase: Pri korišćenju interfejsa ITelbetecFiscalPrinter, ova klasa normalno ne treba da se koristi.
	/// Ova klasa treba da se koristi pri korišćenju interfejsa ITelbetecFiscalPrinterState i ITelbetecPrintingState.
	/// Klasa implementira podršku za korišćenje XML zahteva, (Zahtjev za rad Fiskalnog štampača).
	/// XML zahtevi i odgovori, se host aplikaciji šalju kao parametri ili povratne vrednosti funkcija navedenih interfejsa.
	/// Host aplikacija šalje fiskalnom štampaču XML zahteve, pri čemu je vođena GXL sintaksom jezika.
	/// Pri korišćenju funkcije PostXmlRequest(), definisanje sekvence zahteva koji se šalju štampaču je u zaduženju host aplikacije.
	/// Pri slanju korišćenjem funkcije PostXmlPrintRequest(), tačno su definisane sekvence poruka pri radu štampača.
	/// Polećinu poruka za komunikaciju sa štampačem host aplikacija ne vidi, jer komunikacija prema drajveru štampača se obavlja direktno.
	/// Ulazni parametar za ovu kasu, XML zahtev se formira tako da sadrži tačno jedan XML zahtev. Pozivanjem funkcije Init(), formiraju se zahtevi i odgovori za štampač, u zavisnosti od toga koji zahtev je definisan u XML objektu. Za svaki XML zahtev se formira poseban objekat ove klase.
	/// Funkcija GetPrinterRequest, vraća poruke koje je potrebno poslati štampaču. Host aplikacija, ove poruke šalje štampaču.
	/// Za svaki Req/Rsp podatak u paketu poruka, šalje se pojedinačna Req/Rnd poruka.
	/// Na ovaj način, spajanje paketa u pojedinačne poruke, njihovo razdvajanje i primanje, vrši se u različitim primerima klase.
	/// </summary>
	internal sealed class FiscalPrinterStatus: IDeviceState, IDisposable
	{
		/// <summary>
		/// Every public entry point locks on this object of its own, so Connect, Init, the
		/// printer exchange and GetXmlResult never interleave with each other.
		/// </summary>
		private readonly object m_LockVar = new object();
		private IRtlRequest m_RtlReq;
		private IRtlResponse m_RtlRsp;
		private ReqRspCode m_CurReqCode;
		private IReqItem m_CurReqItem;
		private bool m_bAwaitingPrnReply;
		private bool m_bPrnCommandToSend;
		private bool m_bIsPosResponseReady;
		/// <summary>
		/// Claim/release progress: 0 idle, 1 first claim sent, 2 claim being retried after an error
		/// reply, 10 release sent.
		/// </summary>
		private byte m_byConnectingState;
		private bool m_bConnected;
		/// <summary>
		/// Index of the next request item to send; -1 when nothing is set up.
		/// </summary>
		private int m_nCurrentCmdPos = -1;

		public void Dispose()
		{
			lock(m_LockVar)
			{
				// Abort throws while a claim or release is in progress, so Dispose fails in that
				// state and leaves both objects alive.
				Abort();
				if( m_RtlReq != null ) m_RtlReq.Dispose();
				if( m_RtlRsp != null ) m_RtlRsp.Dispose();
				m_RtlReq = null;
				m_RtlRsp = null;
			}
		}

		#region Public method and properties: Connect, Disconnect, Abort

		/// <summary>
		/// Builds a one-item Claim request; the claim only counts once SetResponseFromEcr sees a
		/// reply without error.
		/// </summary>
		public void Connect(DeviceCode f_Device)
		{
   			lock(m_LockVar)
			{			
				// A request still being exchanged with the printer must finish before a new claim
				// can start.
				if( ProcessingRequest ) throw new FiStoreException(eFiStoreExceptErr.ProcessingRequest, ReqRspCode.Claim, f_Device, eFiStoreExceptOperation.ClaimFP);
				if( Connected ) throw new FiStoreException(eFiStoreExceptErr.AlreadyClaimed, ReqRspCode.Claim, f_Device, eFiStoreExceptOperation.ClaimFP);
				// Objects left by a failed claim or a timeout are disposed first.
				Abort();
				m_CurReqCode = ReqRspCode.Claim;
				try
				{
					ReqRspFactory.CreateRequestResponse(m_CurReqCode, f_Device, out m_RtlReq, out m_RtlRsp);
				} 
				catch(FiStoreException e) {e.SetFiscalPrinterStatus(ReqRspCode.Claim, f_Device); throw;}
				if( m_RtlRsp == null ) throw new FiStoreException(eFiStoreExceptErr.CreateRspErr, ReqRspCode.Claim, f_Device, eFiStoreExceptOperation.ClaimFP);
				IAddReqItem l_AddReq = m_RtlReq as IAddReqItem;
				if( l_AddReq == null ) throw new FiStoreException(eFiStoreExceptErr.CreateReqErr, ReqRspCode.Claim, f_Device, eFiStoreExceptOperation.ClaimFP);
				try
				{
					l_AddReq.AddNewReqItem(new RequestResponses.SimpleReqItem(ReqRspCode.Claim));
				} 
				catch(FiStoreException e) {e.SetFiscalPrinterStatus(ReqRspCode.Claim, f_Device); throw;}
				// State 1 lets the reply handler send the claim once more if the first reply
				// reports an error.
				m_byConnectingState = 1;
				m_nCurrentCmdPos = 0;
				m_bPrnCommandToSend = (m_RtlReq.Count > 0);
			}
		}
		public bool Disconnect(DeviceCode f_Device, ReqRspCode f_ReqCode)
		{
			lock(m_LockVar)
			{
				// Forced release clears the claim state first, so a release can be built even when
				// no claim is in progress.
				if( f_ReqCode == ReqRspCode.ReleaseWithForce ) m_byConnectingState = 0;
				if( ProcessingRequest ) throw new FiStoreException(eFiStoreExceptErr.ProcessingRequest, f_ReqCode, f_Device, eFiStoreExceptOperation.RelesaseFP);
				if( !Connected ) throw new FiStoreException(eFiStoreExceptErr.NotClaimed, f_ReqCode, f_Device, eFiStoreExceptOperation.RelesaseFP);
				// Any previous result that GetXmlResult never collected is dropped here.
				Abort();
				m_CurReqCode = ReqRspCode.Release;
				try
				{
					ReqRspFactory.CreateRequestResponse(f_ReqCode, f_Device, out m_RtlReq, out m_RtlRsp);
				} 
				catch(FiStoreException e) {e.SetFiscalPrinterStatus(f_ReqCode, f_Device); throw;}
				if( m_RtlRsp == null ) throw new FiStoreException(eFiStoreExceptErr.CreateRspErr, f_ReqCode, f_Device, eFiStoreExceptOperation.RelesaseFP);
				IAddReqItem l_AddReq = m_RtlReq as IAddReqItem;
				if( l_AddReq == null ) throw new FiStoreException(eFiStoreExceptErr.CreateReqErr, f_ReqCode, f_Device, eFiStoreExceptOperation.RelesaseFP);
				try
				{
					l_AddReq.AddNewReqItem(new RequestResponses.SimpleReqItem(ReqRspCode.Release));
				} 
				catch(FiStoreException e) {e.SetFiscalPrinterStatus(f_ReqCode, f_Device); throw;}
				// State 10 makes the reply handler mark the device disconnected whatever the
				// printer answers.
				m_byConnectingState = 10;
				m_nCurrentCmdPos = 0;
				m_bPrnCommandToSend = (m_RtlReq.Count > 0);
				// Always false; the result is set only when the release reply arrives.
				return false;
			}
		}

		public void Abort()
		{
			// Not locked itself; callers already hold the lock or are ConnectionError, which
			// clears the state first.
			if( m_byConnectingState > 0 ) throw new FiStoreException(eFiStoreExceptErr.ProcessingRequest, this, eFiStoreExceptOperation.Abort);
			if( m_RtlReq != null ) m_RtlReq.Dispose();
			if( m_RtlRsp != null ) m_RtlRsp.Dispose();
			m_RtlReq = null;
			m_RtlRsp = null;
			m_CurReqCode = ReqRspCode.None;
			m_CurReqItem = null;
			m_nCurrentCmdPos = -1;
			m_bAwaitingPrnReply = false;
			m_bPrnCommandToSend = false;
			m_bIsPosResponseReady = false;
		}

		public bool Connected
		{
			get { return m_bConnected; }
		}
		public bool ProcessingRequest
		{
			get
			{
				// An unclaimed device is never reported as busy, even with leftover request
				// objects.
				if( !Connected ) return false;
				if( m_RtlReq == null && m_RtlRsp == null ) return false;
				return (AwaitingPrinterResponse || AwaitingPrinterCommand);
			}
		}
		#endregion

		#region Public method and properties: Setting of XML request: Init

		public void Init(ServiceStatus f_ServiceStatus, ReqRspCode f_Code, DeviceCode f_Device, XmlNodeList f_NodesList)
		{
			lock(m_LockVar)
			{			
				if( ProcessingRequest ) throw new FiStoreException(eFiStoreExceptErr.ProcessingRequest, f_Code, f_Device, eFiStoreExceptOperation.AddNewCommand);
				if( !Connected ) throw new FiStoreException(eFiStoreExceptErr.NotConnected, f_Code, f_Device, eFiStoreExceptOperation.AddNewCommand);
				try
				{
					// Any previous result that GetXmlResult never collected is dropped here.
					Abort();
					ReqRspFactory.CreateRequestResponse(f_Code, f_Device, out m_RtlReq, out m_RtlRsp);
					m_bAwaitingPrnReply = false;
					m_bIsPosResponseReady = false;
					m_CurReqCode = f_Code;
					m_CurReqItem = null;
					m_nCurrentCmdPos = 0;
					m_RtlReq.Init(f_NodesList);
					// An empty request leaves nothing to send, so no command is pending.
					m_bPrnCommandToSend = (m_RtlReq.Count > 0);
				}
				// A request that cannot be read is dropped, so the station can send the next one.
				catch(FiStoreException e) {e.SetFiscalPrinterStatus(f_Code, f_Device); Abort(); throw;}
				catch {Abort(); throw;}
			}
		}
		#endregion

		#region Public functions ITelbetecFiscalPrinterState

		/// <summary>
		/// Returns the next printer message. A group root with no message of its own gets a group
		/// response item and is skipped, so the loop only stops on a message or an exception.
		/// </summary>
		public string GetPrinterRequest(out int f_nTimeOut)
		{
			lock(m_LockVar)
			{
				if( m_bAwaitingPrnReply )
					throw new FiStoreException(eFiStoreExceptErr.InvalidState_NoReplyReceived, this, eFiStoreExceptOperation.GetDataForFP);
				while(true)
				{
					try
					{
						// Running past the end throws instead of returning null.
						if( m_RtlReq.Count <= m_nCurrentCmdPos )
							throw new FiStoreException(eFiStoreExceptErr.InvalidState_NoMoreCommands, this, eFiStoreExceptOperation.GetDataForFP);
						IReqItem l_ReqItem = m_RtlReq.GetRequestItem(m_nCurrentCmdPos);
						if(l_ReqItem == null) throw new FiStoreException(eFiStoreExceptErr.InvalidState_RequestNotFound, this, eFiStoreExceptOperation.GetDataForFP);
						m_nCurrentCmdPos++;
						m_CurReqItem = l_ReqItem;
						m_CurReqCode = l_ReqItem.ReqCode;
						if( m_CurReqCode == ReqRspCode.None ) throw new FiStoreException(eFiStoreExceptErr.InvalidState_WrongReqCode, this, eFiStoreExceptOperation.GetDataForFP);
						string l_Message;
						if( l_ReqItem.FillMessage(out l_Message) )
						{
							f_nTimeOut = m_CurReqItem.ReqTimeOut;
							m_bAwaitingPrnReply = true;
							m_bPrnCommandToSend = false;
							return l_Message;
						}
						// Only a root item with children may skip sending; anything else without a
						// message is bad request data.
						if( !l_ReqItem.HasChildren || !l_ReqItem.RootRequest )
							throw new FiStoreException(eFiStoreExceptErr.InvalidState_WrongReqData, this, eFiStoreExceptOperation.GetDataForFP);
						m_RtlRsp.AddResponseItem(new RequestResponses.GroupRspItem(l_ReqItem));
					}
					catch(FiStoreException e) {e.SetFiscalPrinterStatus(this); throw;}
				}
			}
		}
		public void SetResponseFromEcr(string f_Response)
		{
			lock(m_LockVar)
			{
				if( !m_bAwaitingPrnReply)
					throw new FiStoreException(eFiStoreExceptErr.InvalidState_UnexpectedRsp, this, eFiStoreExceptOperation.SetDataFromFP);
				try
				{
					// A root reply creates a new response item; a child reply fills the last item,
					// which is the group item added in GetPrinterRequest.
					if(m_CurReqItem.RootRequest)
					{
						IRspItem l_NewRsp;
						ReqRspFactory.CreateRspItem(m_CurReqCode, out l_NewRsp);
						try
						{
							l_NewRsp.Init(f_Response, m_CurReqItem);
						}
						catch
						{
							// A reply that cannot be parsed during claim or release leaves the
							// device unclaimed, then everything is cleared.
							if(m_byConnectingState != 0) m_bConnected = false;
							m_byConnectingState = 0;
							Abort();
							throw;
						}

						switch(m_byConnectingState)
						{
							case 1:
								if(l_NewRsp.IsError)
								{
									// First claim failed: rewind to item 0 and send the same claim
									// again instead of giving up.
									m_byConnectingState = 2;
									m_nCurrentCmdPos = 0;
									m_bPrnCommandToSend = true;
									m_bIsPosResponseReady = false;
									m_bAwaitingPrnReply = false;
									return;
								}
								m_byConnectingState = 0;
								m_bConnected = true;
								break;
							case 2:
								// A second failed claim leaves the device unclaimed; the error
								// still goes into the response.
								m_bConnected = !l_NewRsp.IsError;
								m_byConnectingState = 0;
								break;
							case 10:
								m_bConnected = false;
								m_byConnectingState = 0;
								break;
						}
						m_RtlRsp.AddResponseItem(l_NewRsp);
					}
					else
					{
						IRspItem l_OldRsp = m_RtlRsp.GetResponseItem(m_RtlRsp.Count-1);
						l_OldRsp.Init(f_Response, m_CurReqItem);
						if(l_OldRsp.BreakGroup)
						{
							// The group asked to stop, so skip its remaining children up to the
							// next root item or the end.
							while( m_RtlReq.Count > m_nCurrentCmdPos )
							{
								if( m_RtlReq.GetRequestItem(m_nCurrentCmdPos).RootRequest ) break;
								m_nCurrentCmdPos++;
							}
						}
					}
					m_bAwaitingPrnReply = false;
					// An error makes the result ready at once and stops further commands.
					m_bIsPosResponseReady = m_RtlRsp.IsError;
					m_bPrnCommandToSend = false;
					if( m_RtlRsp.IsError ) return;
					if( m_RtlReq != null )
					{
						m_bPrnCommandToSend = m_RtlReq.Count > m_nCurrentCmdPos;
						m_bIsPosResponseReady = (m_RtlReq.Count <= m_nCurrentCmdPos && m_RtlRsp != null);
					}
					else if( m_RtlRsp != null )
					{
						m_bIsPosResponseReady = m_RtlRsp.Count > 0;
					}
				}
				catch(FiStoreException e) {e.SetFiscalPrinterStatus(this); throw;}
			}
		}

		/// <summary>
		/// Connection error: clear the claim state first so Abort does not throw, then drop the
		/// claim.
		/// </summary>
		public void ConnectionError(Exception f_ErrorException)
		{
			m_byConnectingState = 0;
			Abort();
			m_bConnected = false;
		}
		/// <summary>
		/// Not locked. The timeout becomes an error in the result (inside the open group if there
		/// is one), the device counts as disconnected with no claim or release in progress, and a
		/// Release message is returned for the caller to send.
		/// </summary>
		public string SetTimeOutFromEcr()
		{
			if(m_RtlRsp != null)
			{
				IRspItem l_LastItem = null;
				// Built before any state is cleared, so the error keeps the current request code
				// and device type.
				FiStoreException l_Error = new FiStoreException(eFiStoreExceptErr.TimeOut, ReqCode, DeviceType, eFiStoreExceptOperation.Communication);
				IRspItem l_RspErrorItem = ReqRspFactory.CreateRspErrorItem(l_Error);
				if( m_RtlRsp.Count > 0 ) l_LastItem = m_RtlRsp.GetResponseItem(m_RtlRsp.Count-1);
				if( l_LastItem != null && l_LastItem.HasChildren )
					l_LastItem.SetErrorItem(l_RspErrorItem);
				else
					m_RtlRsp.AddResponseItem(l_RspErrorItem);
			}
			m_bAwaitingPrnReply = false;
			m_bPrnCommandToSend = false;
			m_bIsPosResponseReady = true;
			m_bConnected = false;
			m_byConnectingState = 0;
			IReqItem l_ReqItem;
			ReqRspFactory.CreateReqItem(ReqRspCode.Release, out l_ReqItem);
			string l_Message;
			l_ReqItem.FillMessage(out l_Message);
			l_ReqItem.Dispose();
			return l_Message;
		}
		public string GetXmlResult()
		{
			lock(m_LockVar)
			{
				// The result cannot be read during claim or release; the next reply still expects
				// the request objects.
				if( m_byConnectingState > 0 ) throw new FiStoreException(eFiStoreExceptErr.ProcessingRequest, this, eFiStoreExceptOperation.GetXmlResponse);
				// Nor while a request is still being exchanged with the printer.
				if( ProcessingRequest ) throw new FiStoreException(eFiStoreExceptErr.ProcessingRequest, this, eFiStoreExceptOperation.GetXmlResponse);
				// Null means nothing is pending, either never set up or already collected.
				if( m_RtlRsp == null ) return null;
				try
				{
					String l_Result;
					// After the response is built both objects are released, so each result can be
					// read only once.
					m_RtlRsp.FillResponse(out l_Result);
					m_bIsPosResponseReady = false;
					m_nCurrentCmdPos = 0;
					m_RtlReq.Dispose();
					m_RtlReq = null;
					m_RtlRsp.Dispose();
					m_RtlRsp = null;
					return l_Result;
				}
				catch(FiStoreException e) {e.SetFiscalPrinterStatus(this); throw;}
			}
		}
		#endregion
		#region Public functions ITelbetecFiscalPrinterState

		public bool AwaitingPrinterCommand
		{
			get { return ((m_RtlReq != null) && m_bPrnCommandToSend); }
		}

		public bool AwaitingPrinterResponse
		{
			get
			{
				lock(m_LockVar)
				{
					// A command still waiting to go out means no reply is expected yet.
					if( m_RtlRsp == null || m_bPrnCommandToSend ) return false;
					else return m_bAwaitingPrnReply; 
				}
			}
		}

		public bool IsXmlResponseReady
		{
			get
			{
				lock(m_LockVar)
				{
					return (m_bIsPosResponseReady && m_RtlRsp != null);
				}
			}
		}
		public ReqRspCode ReqCode
		{
			get
			{
				if(m_RtlReq != null)
					return m_RtlReq.RequestCode;
				if(m_RtlRsp != null)
					return m_RtlRsp.ResponseCode;
				return ReqRspCode.None;
			}
		}
		public DeviceCode DeviceType
		{
			get
			{
				return ( m_RtlRsp != null) ? m_RtlRsp.DeviceType : DeviceCode.Unknown;
			}
		}
		#endregion

		#region IDeviceState Members

		void IDeviceState.GetState(out int f_nCurrentItem, out int f_nItemCount)
		{
			// After a send this is one past the item waiting for its reply; -1 after Abort.
			f_nCurrentItem = m_nCurrentCmdPos;
			if( m_RtlReq == null ) f_nItemCount = 0;
			else f_nItemCount = m_RtlReq.Count;
		}

		bool IDeviceState.IsFree 
		{
			get { return (m_RtlReq == null && m_RtlRsp == null); }
		}

		#endregion
	}
}
