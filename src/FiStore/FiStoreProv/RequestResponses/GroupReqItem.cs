/*
 * Handles a request whose XML root holds child elements, each turned into its own request item
 * through ReqRspFactory. The config keys "Encapsule" and "Childern" are taken here, and all other
 * lines go to the base parser. During Init, root attributes are ignored and each child node is
 * matched by name against the Childern entries. The matching entry is built with this item's
 * values as root data and initialized on that node. Unless the entry starts with "!", it is then
 * handed to the retailer. The group itself produces no printer message.
 */
using System;
using System.Xml;

using System.Diagnostics;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
    [DebuggerDisplay("GroupReqItem: Type = {ReqCode}")]
    class GroupReqItem : SimpleReqItemRoot
    {
        /// <summary>
        /// Tab-separated entries of the form "Name:..." or "!Name:..."; a leading "!" marks a child
        /// that is built and initialized but not added to the retailer.
        /// </summary>
        protected string[] m_ChildrenList;
        protected string m_EncapsuleName;

        public GroupReqItem(ReqRspCode f_Code)
            : base(f_Code)
        {
        }

        public GroupReqItem(string f_ReqDescriptor, string[] f_RootData)
            : base(f_ReqDescriptor, f_RootData)
        {
        }

        public override bool HasChildren
        {
            get {return m_ChildrenList != null;}
        }

        protected override bool ProcessConfigValue(string[] Data)
        {
            if(Data.Length != 2) return base.ProcessConfigValue(Data);
            switch(Data[0])
            {
                case "Encapsule":
                    m_EncapsuleName = Data[1];
                    return true;
                case "Childern":
                    // A value with no ':' cannot hold a "Name:" entry, so the line is rejected and
                    // the list stays unset.
                    if (!Data[1].Contains(":")) return false;
                    m_ChildrenList = Data[1].Split('\t');
                    return true;
            }
            return base.ProcessConfigValue(Data);
        }

        protected override bool ProcessRootAttr(XmlNode f_Node, ref int f_nLastItem)
        {
            // NOT HANDLED
            return false;
        }

        protected override bool ProcessChildNode(XmlNode f_Node, ref int f_nLastItem, IAddReqItem f_Retailer)
        {
            // ProcessRootNode passes null when the root has no children, and that is accepted
            // without creating anything.
            if (f_Node == null) return false;
            if (f_Retailer == null)
                throw new FiStoreException(eFiStoreExceptErr.NullArgumentRetailer, null,
                    eFiStoreExceptOperation.ProcessChildNode);
            // With an encapsule name, each child must be that element with exactly one child, and
            // the inner child is the one matched. Example: Encapsule=Items accepts
            // <Items><Sale/></Items> and matches Sale.
            if (!String.IsNullOrEmpty(m_EncapsuleName))
            {
                if (f_Node.Name != m_EncapsuleName)
                    throw new FiStoreException(eFiStoreExceptErr.InvalidEncapsule, null,
                        eFiStoreExceptOperation.ProcessChildNode, f_Node.Name, m_EncapsuleName);
                if (f_Node.ChildNodes.Count > 1)
                    throw new FiStoreException(eFiStoreExceptErr.InvalidEncapsuleMoreNodes, null,
                        eFiStoreExceptOperation.ProcessChildNode, f_Node.ChildNodes.Count.ToString());
                if (f_Node.ChildNodes.Count < 1)
                    throw new FiStoreException(eFiStoreExceptErr.InvalidEncapsuleMoreNodes, null,
                        eFiStoreExceptOperation.ProcessChildNode);
                f_Node = f_Node.FirstChild;
            }
            if (m_ChildrenList == null)
                throw new FiStoreException(eFiStoreExceptErr.InvalidChildNode, null,
                    eFiStoreExceptOperation.ProcessChildNode, f_Node.Name);
            // The first entry whose prefix matches wins. Because the colon is part of the prefix,
            // the name "Sal" does not match the entry "Sale:...".
            for (int i = 0; i < m_ChildrenList.Length; i++)
            {
                if (m_ChildrenList[i].StartsWith(f_Node.Name + ":"))
                {
                    // This class never stores XML values itself, so m_AttrValues holds only
                    // defaults and GetRootValue copies; children receive those as root data.
                    IReqItem Child = ReqRspFactory.CreateGrpChildReqItem(m_ChildrenList[i], m_AttrValues, false);
                    Child.Init(f_Node, f_Retailer);
                    if(!f_Retailer.AddNewReqItem(Child))
                        throw new FiStoreException(eFiStoreExceptErr.RetailerAddError, null,
                            eFiStoreExceptOperation.ProcessChildNode);
                    return true;
                }
                else if(m_ChildrenList[i].StartsWith("!" + f_Node.Name + ":"))
                {
                    IReqItem Child = ReqRspFactory.CreateGrpChildReqItem(m_ChildrenList[i].Substring(1), m_AttrValues, true);
                    Child.Init(f_Node, f_Retailer);
                    return true;
                }
            }
            // A child name with no entry is an error rather than being skipped.
            throw new FiStoreException(eFiStoreExceptErr.InvalidChildNode, null,
                eFiStoreExceptOperation.ProcessChildNode, f_Node.Name);
        }

        protected override bool GetNodeValue(int f_nHederPos, int f_nDataPos, XmlNode f_Node, out string f_NodeValue)
        {
            if (f_Node.NodeType == XmlNodeType.Attribute)
                f_NodeValue = f_Node.Value;
            else
				f_NodeValue = f_Node.InnerText;
            return true;
        }

        public override bool FillMessage(out string Message)
        {
            // No printer line exists for the group, and the false result reports that there is
            // nothing to send.
            Message = null;
            return false;
        }
    }
}
