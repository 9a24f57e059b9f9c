/*
 * Extends a simple request item so that one configured XML block is flattened into a single
 * attribute value instead of being processed generically. Config keys name the block, list its
 * child elements in output order, and set the target attribute index and the two separators. Each
 * occurrence of the block appends its values to that attribute, so repeated blocks accumulate in
 * one string.
 */
using System;
using System.Xml;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
	[System.Diagnostics.DebuggerDisplay("PackageAdjustmentReqItem: Type = {ReqCode}")]
	internal class PackageAdjustmentReqItem : SimpleReqItem
	{
		#region Member variables

		protected string m_VatAdjBlockName;
		protected string[] m_VatAdjBlockDataHead;
		/// <summary>
		/// -1 means unset. With a negative position or no head list, the block is left to the base
		/// class.
		/// </summary>
		protected int m_nVatAdjPos = -1;
		protected string m_VatAdjBlockSeparator;
		protected string m_VatAdjDataSeparator;

		#endregion		// Member variables

		#region Constructors

		public PackageAdjustmentReqItem(ReqRspCode f_Code) : base(f_Code)
		{
		}

		public PackageAdjustmentReqItem(string f_ReqDescriptor, string[] f_RootData) : base(f_ReqDescriptor, f_RootData)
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
                case "BlockName":
                    m_VatAdjBlockName = Data[1];
                    return true;
                case "BlockDataHead":
                    // Tab-separated element names; their order fixes the order of values in the
                    // output.
                    m_VatAdjBlockDataHead = Data[1].Split(new char[] { '\t' });
                    return true;
                case "AdjParamPos":
                    try
                    {
                        m_nVatAdjPos = int.Parse(Data[1]);
                        return true;
                    }
                    catch 
                    { 
                        // A non-numeric position disables the block handling and reports the
                        // setting as not accepted.
                        m_nVatAdjPos = -1; 
                        return false;
                    }
                case "AdjBlockSep":
                    m_VatAdjBlockSeparator = Data[1];
                    return true;
                case "AdjDataSep":
                    m_VatAdjDataSeparator = Data[1];
                    return true;
                default:
                    break;
            }

            return base.ProcessConfigValue(Data);
		}

		protected override bool ProcessDataNode(XmlNode f_Node, ref int f_nLastItem)
		{
			if (f_Node == null || m_VatAdjBlockDataHead == null || m_nVatAdjPos < 0
				|| f_Node.Name != m_VatAdjBlockName) {
				return base.ProcessDataNode(f_Node, ref f_nLastItem);
			}

			string[] rgVatAdjNodeData = new string[m_VatAdjBlockDataHead.Length];
			ITransformValue trans = new TransformNumStr(TransformNumStr.eType.Number);

			// Children are matched to a head slot by name. Unmatched children are ignored, and a
			// missing child leaves a null slot that adds no text but still gets its separator.
			foreach (XmlNode nodeData in f_Node) {
				for (int j = 0; j < m_VatAdjBlockDataHead.Length; ++j) {
					if (nodeData.Name == m_VatAdjBlockDataHead[j]) {
						rgVatAdjNodeData[j] = trans.GetProtocolValue(nodeData.InnerText, nodeData.Name);
						break;
					}
				}
			}
			// Values from earlier blocks are kept and joined with the block separator. E.g. with
			// separators ';' and ',' and heads A and B, a second block converting to 5 and 6 turns
			// 'x,y' into 'x,y;5,6'.
			string sVatAdj = m_AttrValues[m_nVatAdjPos];
			if (sVatAdj != null && sVatAdj.Length != 0) {
				sVatAdj += m_VatAdjBlockSeparator;
			}
			for (int j = 0; j < rgVatAdjNodeData.Length; ++j) {
				if (j > 0) {
					sVatAdj += m_VatAdjDataSeparator;
				}
				sVatAdj += rgVatAdjNodeData[j];
			}
			m_AttrValues[m_nVatAdjPos] = sVatAdj;

			return true;
		} 
		#endregion		// Public functions
	}
}
