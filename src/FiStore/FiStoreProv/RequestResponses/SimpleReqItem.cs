/*
 * Request item whose values come straight from the XML: root attributes and child elements both go
 * through the base ProcessDataNode, which maps them to Head positions by name.
 */
using System;
using System.Xml;
using System.Diagnostics;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
    [DebuggerDisplay("SimpleReqItem: Type = {ReqCode}")]
    class SimpleReqItem : SimpleReqItemRoot
    {
        public SimpleReqItem(ReqRspCode f_Code)
            : base(f_Code)
        {
        }

        public SimpleReqItem(string f_ReqDescriptor, string[] f_RootData)
            : base(f_ReqDescriptor, f_RootData)
        {
        }

        protected override bool ProcessRootAttr(XmlNode f_Node, ref int f_nLastItem)
        {
            return ProcessDataNode(f_Node, ref f_nLastItem);
        }

        protected override bool ProcessChildNode(XmlNode f_Node, ref int f_nLastItem, IAddReqItem f_Retailer)
        {
            return ProcessDataNode(f_Node, ref f_nLastItem);
        }

        /// <summary>
        /// Attributes give their Value and elements their whole InnerText, including the text of
        /// nested elements; the value is always accepted.
        /// </summary>
        protected override bool GetNodeValue(int f_nHederPos, int f_nDataPos, XmlNode f_Node, out string f_NodeValue)
        {
            if (f_Node.NodeType == XmlNodeType.Attribute)
                f_NodeValue = f_Node.Value;
            else
                f_NodeValue = f_Node.InnerText;
            return true;
        }
    }
}
