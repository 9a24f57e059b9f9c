/*
 * Collects the child responses of a grouped request and writes them as one XML element. Config
 * lines set a wrapper name, a response ident mode and child descriptors. Each Init call builds a
 * child from a matching descriptor, or else from the factory, and appends it; SetErrorItem appends
 * a failed child. FillXml then emits every child that has data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
	[DebuggerDisplay("GroupRspItem: Type = {RspCode}, Count = {m_RspList.Count}")]
	internal class GroupRspItem: ConfigurableRspItem, IRspItem
	{
		protected string m_EncapsuleName;
		protected string[] m_ChildrenList;
		protected List<IRspItem> m_RspList;
		protected bool m_bContainsData;
		
		protected string m_RequestIdentMode;
		private Exception m_ErrorException;
		
		public GroupRspItem(IReqItem f_ReqItem): base(f_ReqItem.ReqCode, 0)
		{
			m_ReqItem = f_ReqItem;
			m_RspList = new List<IRspItem>(31);
		}
		
		/// <summary>
		/// Splits on '='. Only Encapsule, ReqIdentMode and Childern are handled here; other keys,
		/// and lines without exactly one '=', go to ProcessConfigValue. A Childern value lacking
		/// ':' returns false.
		/// </summary>
		protected override bool ProcessConfigLine(string f_ConfigLine)
		{
			string[] aLine = f_ConfigLine.Split('=');
			if (aLine.Length != 2)
				return ProcessConfigValue(aLine);
			
			switch (aLine[0])
			{
				case "Encapsule":
					m_EncapsuleName = aLine[1];
					return true;
				case "ReqIdentMode":
					m_RequestIdentMode = aLine[1];
					return true;
				case "Childern":
					if (!aLine[1].Contains(":"))
						return false;
					m_ChildrenList = aLine[1].Split('\t');
					return true;
			}
			return ProcessConfigValue(aLine);
		}
		
		public override void Dispose()
		{
			m_RootXmlName = null;
			
			base.Dispose();
		}
		/// <summary>
		/// The request code as decimal text is compared with each descriptor's second ':' field, so
		/// 20103 matches "PrintRecItem:20103:...". The first match wins, and with no match the
		/// factory builds the item.
		/// </summary>
		protected virtual IRspItem GetChildResponse(IReqItem f_ReqItem)
		{
			if (m_ChildrenList != null)
			{
				//get service type
				string cmdType = ((int)f_ReqItem.ReqCode).ToString();
				for (int i=0; i<m_ChildrenList.Length; i++)
				{
					string[] splitter = m_ChildrenList[i].Split(':'); //RequestName:cmdCode:RequestIdentMode:DataValueAttributes
					if (splitter.Length < 2)
						continue;
					if (splitter[1].Equals(cmdType))
						return new SimpleDataRspItem(m_ChildrenList[i]);
				}
			}
			IRspItem retVal;
			
			ReqRspFactory.CreateRspItem(f_ReqItem.ReqCode, out retVal);
			
			return retVal;
		}
		
		public override void Init(string f_Message, IReqItem f_ReqItem)
		{
			IRspItem iRsp = GetChildResponse(f_ReqItem);
			
			iRsp.Init(f_Message, f_ReqItem);
			
			m_RspList.Add(iRsp);
			
			// ContainsData stays true once any child has data, while the error code is overwritten
			// per child, so the last one wins.
			if (iRsp.ContainsData)
				m_bContainsData = true;
			m_nErrorCode = iRsp.ErrorCode;
		}
		
		protected override void ProcessData(string[] f_RspValues, int f_nProcessed)
		{
			ThrowResponseError(eFiStoreExceptErr.ProcessRspGrp);
		}
		
		public virtual void FillXml(XmlDocument f_SrcDoc, out XmlNode f_Node)
		{
			f_Node = null;
			if (m_RspList == null || m_RspList.Count == 0)
				return ;
			if (m_RootXmlName == null)
				m_RootXmlName = CommandInfo.GetRequestName(RspCode, eReqRspQstType.Response);
			// The namespace comes from the document's second top-level node, so the document needs
			// at least two.
			string ns = f_SrcDoc.ChildNodes[1].NamespaceURI;
			f_Node = f_SrcDoc.CreateElement(m_RootXmlName, ns);
			
			if (!string.IsNullOrEmpty(m_RequestIdentMode))
				m_ReqItem.AddResponseIdent(f_Node, ns, m_RequestIdentMode);
			
			for (int i=0; i<m_RspList.Count; i++)
			{
				if (m_RspList[i] != null && m_RspList[i].ContainsData == true)
				{
					XmlNode parentNode;
					// Each data-bearing child gets its own wrapper, which is appended even if the
					// child yields no node.
					if (m_EncapsuleName != null && m_EncapsuleName != "")
					{
						parentNode = f_SrcDoc.CreateElement(m_EncapsuleName, ns);
						f_Node.AppendChild(parentNode);
					}
					else
						parentNode = f_Node;
					
					XmlNode rspNode;
					m_RspList[i].FillXml(f_SrcDoc, out rspNode);
					if (rspNode != null)
						parentNode.AppendChild(rspNode);
				}
			}
		}
		
		public virtual bool ContainsData
		{
			get { return m_bContainsData; }
		}
		public override int ErrorCode
		{
			get { return (IsError)?m_nErrorCode: 0; }
		}
		public override bool IsError
		{
			get
			{
				if (base.IsError)
					return true;
				// A group with fewer than two children also counts as an error when the base
				// BreakGroup flag is set.
				return (m_RspList == null || m_RspList.Count < 2) && base.BreakGroup;
			}
		}
		
		public virtual int GetChildErrorPos()
		{
			// The count equals the position that the next appended child will take.
			return (m_RspList == null)?-1: m_RspList.Count;
		}
		
		public override bool HasChildren
		{
			get { return true; }
		}
		
		public override void SetErrorItem(IRspItem f_RspItem)
		{
			m_RspList.Add(f_RspItem);
			
			if (f_RspItem.ContainsData)
				m_bContainsData = true;
			m_nErrorCode = f_RspItem.ErrorCode;
			m_ErrorException = f_RspItem.ErrorExcept;
		}
		
		public override Exception ErrorExcept
		{
			get { return m_ErrorException; }
		}
	}
}
