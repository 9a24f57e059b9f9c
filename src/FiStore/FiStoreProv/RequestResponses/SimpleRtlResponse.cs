/*
 * Collects the response items for the requests of one command and renders them as a single
 * response XML document. Items are appended in request order. FillResponse reports the first
 * failing item with its 1-based position, writes the command name and device type into the
 * template, and then appends the XML of every item that carries data. Dispose releases the items
 * and clears the command code.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections.Generic;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
	/// <summary>
	/// Roll-down (RollUp) response for sequence of requests with simple description.
	/// </summary>
	internal class SimpleRtlResponse : IRtlResponse, IDisposable
	{
		#region Member variables

		protected List<IRspItem> m_RspItems;
		protected ReqRspCode m_RootRspCode;
		protected readonly DeviceCode m_DeviceType;

		#endregion		// Member variables

        #region Properties
        public DeviceCode DeviceType
        {
            get { return m_DeviceType; }
        }
        #endregion //Properties

        #region Constructors

        public SimpleRtlResponse(ReqRspCode f_RspCode, DeviceCode f_DeviceType)
		{
			// Initial capacity only; the list grows as items are added.
			m_RspItems = new List<IRspItem>(51);
			m_RootRspCode = f_RspCode;
            m_DeviceType = f_DeviceType;
		}
		#endregion		// Constructors

		#region Public functions

		public virtual void Dispose()
		{
			if (m_RspItems != null) {
				for (int j = 0; j < m_RspItems.Count; ++j) {
					m_RspItems[j].Dispose();
				}
			}
			m_RootRspCode = ReqRspCode.None;
		} 

		public virtual int Count
		{
			get
			{
				if (m_RspItems == null) {
					return 0;
				}
				return m_RspItems.Count; 
			}
		}

		/// <summary>
		/// True when any item reports an error. An empty or missing list counts as no error.
		/// </summary>
		public bool IsError
		{
			get
			{
				if (m_RspItems == null) {
					return false;
				}
				for (int j = 0; j < m_RspItems.Count; ++j) {
					if (m_RspItems[j].IsError) {
						return true;
					}
				}
				return false;
			}
		}

		public virtual ReqRspCode ResponseCode
		{
			get { return m_RootRspCode; }
		}

		public virtual IRspItem GetResponseItem(int f_nIndex)
		{
			if (f_nIndex < 0 || m_RspItems == null || f_nIndex >= m_RspItems.Count) {
				throw new FiStoreException(eFiStoreExceptErr.Internal_InvalidParam, null,
					eFiStoreExceptOperation.GetRspItem, "nIndex", f_nIndex.ToString());
			}
			return m_RspItems[f_nIndex];
		}

		public virtual void FillResponse(out string f_RspDocument)
		{
            XmlDocument respDoc = new XmlDocument();
            respDoc.LoadXml(TxtRsp.XmlRspTemplate);
            int nCount;

            int nErrCode = 0;
            int nErrReqPos = 0;
            int nChildErrPos = 0;
            Exception errExcept = null;

            // Only the first failing item is reported, because nErrCode stays 0 until then. E.g.
            // errors at indexes 2 and 4 give position 3, and position 0 means no error.
            for (nCount = 0; nCount < m_RspItems.Count; nCount++)
            {
                if (nErrCode == 0 && m_RspItems[nCount].IsError)
                {
                    nErrCode = m_RspItems[nCount].ErrorCode;
                    errExcept = m_RspItems[nCount].ErrorExcept;
                    nErrReqPos = nCount + 1;
                    nChildErrPos = m_RspItems[nCount].GetChildErrorPos();
                }
            }

            XmlNode cmdNode;
            // The template's first child receives the command name and its next sibling the device
            // type. When the code has no name, the first child is removed, so the new first child
            // takes the device type.
            cmdNode = respDoc.DocumentElement.FirstChild;
            string sCommand = CommandInfo.GetCommandName(ResponseCode);
            if (sCommand != null)
            {
                
                cmdNode.InnerXml = sCommand;
                cmdNode = cmdNode.NextSibling;
            }
            else
            {
                cmdNode.ParentNode.RemoveChild(cmdNode);
                cmdNode = respDoc.DocumentElement.FirstChild;
            }

            cmdNode.InnerXml = m_DeviceType.ToString();
            // The error description is appended after the existing template children and before
            // any item data.
            cmdNode.ParentNode.AppendChild(TxtRsp.GetXmlErrorDesc(nErrCode, errExcept, nErrReqPos, nChildErrPos, respDoc));

            for (nCount = 0; nCount < m_RspItems.Count; nCount++)
            {
                if (m_RspItems[nCount].ContainsData)
                {
                    XmlNode respnode;
                    m_RspItems[nCount].FillXml(respDoc, out respnode);
                    // Item XML is appended to the document's second top-level node.
                    respDoc.ChildNodes[1].AppendChild(respnode);
                }
            }

            try
            {
                StringBuilder respxml = new StringBuilder();

                using (XmlTextWriter writer = new XmlTextWriter(new StringWriter(respxml)))
                {
                    writer.Formatting = Formatting.Indented;
                    respDoc.Save(writer);
                }

                // Writing through a StringWriter declares utf-16, so the header is rewritten to
                // claim utf-8 for the returned text.
                respxml.Replace(" encoding=\"utf-16\"?>", " encoding=\"utf-8\" ?>");
                f_RspDocument = respxml.ToString();
            }
            catch
            {
                // If indented serialization fails, the unformatted OuterXml is returned instead.
                f_RspDocument = respDoc.OuterXml;
            }
		} // FillResponse()

		public virtual void AddResponseItem(IRspItem f_RspItem)
		{
			m_RspItems.Add(f_RspItem);
            
		} 

		#endregion		// Public functions
	} // SimpleRtlResponse
}
