/*
 * Collects the values of a configured set of child elements and, once every value is present,
 * sends one printer command built from the HeadTemplate configuration. ProcessChildNode stores
 * each known child's text and fills "%0", "%1" and so on in the template with the values in order.
 * While any value is still empty it just returns; when all are filled it adds one
 * DataBlockValReqItem for this item to the retailer. Unknown child elements are rejected before
 * that command and passed to the group base class after it.
 */
using System;
using System.Xml;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
  [System.Diagnostics.DebuggerDisplay("SetBitmapReqItem: Type = {ReqCode}")]
  internal class SetBitmapReqItem : GroupReqItem
  {
    protected String m_HeaderLineTemplate;
    protected Boolean m_bSendConfig;
    protected String m_PrinterCommand;

    public SetBitmapReqItem(ReqRspCode f_Code)            
      : base(f_Code)
    {}
    protected override void ClearValues()
    {
      m_bSendConfig = false;
      base.ClearValues();
    }

    protected override bool ProcessConfigValue(String[] Data)
    {
      if (Data.Length != 2)
      {
        return base.ProcessConfigValue(Data);
      }
      switch (Data[0])
      {
        case "HeadTemplate":
          m_HeaderLineTemplate = Data[1];
          return true;
      }
      return base.ProcessConfigValue(Data);
    }
    protected override bool ProcessRootAttr(XmlNode f_Node, 
                                              ref Int32 f_nLastItem)
    {
      return ProcessDataNode(f_Node, ref f_nLastItem);
    }

    protected override bool ProcessChildNode(XmlNode f_Node, ref Int32 f_nLastItem,
                                              IAddReqItem f_Retailer)
    {
      if (f_Node == null)
      {
        return false;
      }
      int nIdx = FindItemName(f_Node.Name);
      if (nIdx < 0)
      {
        // m_bSendConfig becomes true only after the header command is added, and ClearValues
        // resets it.
        if (!m_bSendConfig)
        {
          throw new ArgumentNullException("f_Node", "Invalid child node order.");
        }
        return base.ProcessChildNode(f_Node, ref f_nLastItem, f_Retailer);
      }
      // Only an element that is empty or holds a single text node is accepted.
      if (f_Node.HasChildNodes && ((f_Node.ChildNodes.Count > 1)
                                   || (f_Node.FirstChild.NodeType != XmlNodeType.Text)))
      {
        throw new ArgumentNullException("f_Node",
                                         "Child nodes for this data are not allowed.");
      }
      SetValue(nIdx, f_Node.InnerText, f_Node.Name);
      string sPrintCommand = m_HeaderLineTemplate;
      for (int i = 0; i < m_AttrValues.Length; i++)
      {
        if (String.IsNullOrEmpty(m_AttrValues[i]))
        {
          return true;
        }
        sPrintCommand = sPrintCommand.Replace("%" + i.ToString(), m_AttrValues[i]);
      }
      if (f_Retailer == null)
      {
        throw new FiStoreException(eFiStoreExceptErr.NullArgumentRetailer, null,
                                      eFiStoreExceptOperation.ProcessChildNode);
      }
      // The command is set only around the AddNewReqItem call. FillMessage returns false whenever
      // it is unset.
      m_PrinterCommand = sPrintCommand + "\n";
      IReqItem reqItem = new DataBlockValReqItem(this, 0);
      if (!f_Retailer.AddNewReqItem(reqItem))
      {
        throw new FiStoreException(eFiStoreExceptErr.RetailerAddError, null,
                                      eFiStoreExceptOperation.ProcessChildNode);
      }
      m_bSendConfig = true;
      m_PrinterCommand = null;
      return true;
    }

    public override Boolean FillMessage(out String Message)
    {
      Message = m_PrinterCommand;
      return !String.IsNullOrEmpty(m_PrinterCommand);
    }
  }
}
