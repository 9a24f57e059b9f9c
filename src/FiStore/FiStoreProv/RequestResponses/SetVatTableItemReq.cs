/*
 * Builds the set-VAT-table request, in which each data node holds one VAT entry whose child
 * elements are joined into a single three-part value. Root attributes and child nodes are both
 * routed to ProcessDataNode, and GetNodeValue formats a single entry. Configuration supplies the
 * element names, the VAT type substitution and the separator.
 */
using System;
using System.Xml;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
	internal class SetVatTableItemReq : SimpleReqItemRoot
	{
		#region Member variables

		protected string[] m_VatElementNames;
		protected string m_VatItemSeparator = ", ";
		protected ITransformValue m_TransformVatType;

		#endregion		// Member variables

		#region Constructors

		public SetVatTableItemReq() : base(ReqRspCode.SetVatTable)
		{
		}

		#endregion		// Constructors

		#region Public functions

		protected override bool ProcessConfigValue(string[] Data)
		{
			if (Data.Length != 2) {
                return base.ProcessConfigValue(Data);
			}
            switch (Data[0])
            {
                case "VatTypes":
                    m_TransformVatType = new SubstituteValue(Data[1], SubstituteValue.eSubstType.UnknownNull);
                    return true;
                case "VatHead":
                    m_VatElementNames = Data[1].Split(new char[] { '\t' });
                    return true;
                case "Separator":
                    m_VatItemSeparator = Data[1];
                    return true;
                default:
                    break;
            }
            return base.ProcessConfigValue(Data);
		}

		protected override bool ProcessRootAttr(XmlNode f_Node, ref int f_nLastItem)
		{
			return ProcessDataNode(f_Node, ref f_nLastItem);
		}

		protected override bool ProcessChildNode(XmlNode f_Node, ref int f_nLastItem, IAddReqItem f_Retailer)
		{
			return ProcessDataNode(f_Node, ref f_nLastItem);
		}

		protected override bool GetNodeValue(int f_nHederPos, int f_nDataPos, XmlNode f_Node, out string f_NodeValue)
		{
			f_NodeValue = null;
			bool bRes = true;
			if (!f_Node.HasChildNodes) {
				return false;
			}
			// Slots follow the configured VatHead order, so at least three names are needed. Slots
			// 0, 1 and 2 become the three parts of the result.
			string[] rgVatElem = new string[m_VatElementNames.Length];
			ITransformValue trans = new TransformNumStr(TransformNumStr.eType.Number);

			foreach (XmlNode nodeData in f_Node) {
				for (int j = 0; j < m_VatElementNames.Length; ++j) {
					if (nodeData.Name.Equals(m_VatElementNames[j])) {
						rgVatElem[j] = trans.GetProtocolValue(nodeData.InnerText, nodeData.Name);
						break;
					}
				}
			}

			// An empty third part defaults to "0", and the entry then counts as valid only if the
			// second part is present.
			if (rgVatElem[2] == null || rgVatElem[2].Length == 0) { 
				bRes = rgVatElem[1] != null && rgVatElem[1].Length != 0;
				rgVatElem[2] = "0";
			}
			// The second part passes through the VatTypes substitution before joining. E.g. parts
			// 1, A and 20 with the default separator give '1, X, 20', where X is A's substitute.
			rgVatElem[1] = m_TransformVatType.GetProtocolValue(rgVatElem[1], m_VatElementNames[1]);
			f_NodeValue = rgVatElem[0] + m_VatItemSeparator + rgVatElem[1] + 
				m_VatItemSeparator + rgVatElem[2];

			return bRes;
		}

		/// <summary>
		/// Response identifiers are not supported for this request, and asking for one raises a
		/// configuration error.
		/// </summary>
		public override void AddResponseIdent(XmlNode f_Node, string f_Namespace, string f_IdentType)
		{
			throw new FiStoreException(eFiStoreExceptErr.InvalidCfg_ResponseIdent, m_Code, 
				DeviceCode.FiscalPrinter, eFiStoreExceptOperation.ResponseIdent);
		}

		#endregion		// Public functions
	}

}
