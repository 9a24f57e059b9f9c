/*
 * Holds the items of one retail request, all of which must carry the request code given at
 * construction. Init turns each XML node into an item through ReqRspFactory and appends it. It
 * then lets the item initialise itself with this object as its IAddReqItem, so an item may append
 * further items. Dispose and a repeated Init both dispose and clear the current items.
 */
namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
	using System;
	using System.Xml;
	using System.Collections.Generic;


	internal class SimpleRtlRequest : IRtlRequest, IDisposable, IAddReqItem
	{
		protected List<IReqItem> m_ReqItems;
		protected ReqRspCode m_RootReqCode;

		public SimpleRtlRequest(ReqRspCode f_ReqCode)
		{
			m_ReqItems = new List<IReqItem>(51);
			// set some "reserved" space

			m_RootReqCode = f_ReqCode;
		}

		// IDisposable implementation

		public virtual void Dispose()
		{
			DisposeItems();

			m_RootReqCode = ReqRspCode.None;
		}
		protected virtual void DisposeItems()
		{
			if (m_ReqItems != null)
			{
				for (int i = 0; i < m_ReqItems.Count; i++)
					if (m_ReqItems[i] != null)
						m_ReqItems[i].Dispose();

				// Cleared after disposing so GetRequestItem cannot hand out disposed items and
				// Count drops to zero.
				m_ReqItems.Clear();
			}
		}

		public virtual int Count { get { return m_ReqItems == null ? 0 : m_ReqItems.Count; } }

		/// <summary> Return current request code. </summary>
		public virtual ReqRspCode RequestCode { get { return m_RootReqCode; } }

		/// <summary> Return request item by index. </summary>
		public virtual IReqItem GetRequestItem(int f_nIndex)
		{
			// An index outside 0..Count-1 throws; the parameter name and its value become the
			// message's format arguments.
			if (f_nIndex < 0 || m_ReqItems == null || f_nIndex >= m_ReqItems.Count)
				throw new FiStoreException(eFiStoreExceptErr.User_InvalidParameterValue, null, eFiStoreExceptOperation.GetReqItem, "nIndex", f_nIndex.ToString());

			return m_ReqItems[f_nIndex];
		}


		// IRtlRequest implementation

		public virtual void Init(XmlNodeList f_NodeList)
		{
			if (f_NodeList == null)
				throw new FiStoreException(eFiStoreExceptErr.User_NullRequestNodesList, null, eFiStoreExceptOperation.InitRequestNode);
			else if (f_NodeList.Count < 1)
				throw new FiStoreException(eFiStoreExceptErr.User_NoRequestNode, null, eFiStoreExceptOperation.InitRequestNode);

			// Previous items are disposed first, so Init replaces the items rather than appending
			// to them.
			DisposeItems();

			for (int i = 0; i < f_NodeList.Count; i++)
			{
				ReqRspCode reqCode = CommandInfo.GetRequestCode(f_NodeList[i].Name, eReqRspQstType.Request);
				// An unknown node name and a name for a different request both fail with the same
				// error, quoting the node name and the expected root name plus 'Req'.
				if (reqCode == ReqRspCode.None)
					throw new FiStoreException(eFiStoreExceptErr.User_ReqNameNotRecognized, null, eFiStoreExceptOperation.InitRequestNode, f_NodeList[i].Name, this.m_RootReqCode + "Req");
				else if (this.m_RootReqCode != reqCode)
					throw new FiStoreException(eFiStoreExceptErr.User_ReqNameNotRecognized, null, eFiStoreExceptOperation.InitRequestNode, f_NodeList[i].Name, this.m_RootReqCode + "Req");

				IReqItem newRequestObj;
				ReqRspFactory.CreateReqItem(reqCode, out newRequestObj);

				// The item is added before its own Init, so any items it appends through
				// AddNewReqItem come after it in the list.
				this.m_ReqItems.Add(newRequestObj);
				newRequestObj.Init(f_NodeList[i], this);
			}
		}

		bool IAddReqItem.AddNewReqItem(IReqItem f_NewReqItem)
		{
			m_ReqItems.Add(f_NewReqItem);
			return true;
		}
	}
}
