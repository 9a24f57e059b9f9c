/*
 * Hands out a received string as a series of values, one per SplitData call, all under the header
 * given to ResetState. The string is split on ';' on the first call after a reset, so "a;b" yields
 * "a", then "b", then false. No attributes are supplied and XML nodes are left unchanged.
 */
using System;
using System.Xml;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
  class FisMemSplitData : ISplitRcvData
  {
    int m_nActPos;
    string[] m_FM_Data;
    String m_DataHeader;

    void ISplitRcvData.ResetState(IReqItem f_ReqItem, string f_DataHeader)
    {
      m_DataHeader = f_DataHeader;
      m_FM_Data = null;
      m_nActPos = 0;
    }

    bool ISplitRcvData.SplitData(ref string f_DataString, out string f_DataHeader, out string f_DataValue)
    {
      // Strings passed in after the first split are ignored until ResetState runs again.
      if ((m_FM_Data == null) && (f_DataString != null) && (m_nActPos == 0))
      {
        m_FM_Data = f_DataString.Split(';');
      }
      if ((m_FM_Data != null) && (m_nActPos < m_FM_Data.Length))
      {
        f_DataValue = m_FM_Data[m_nActPos];
        f_DataHeader = m_DataHeader;
        ++m_nActPos;
        return true;
      }
      f_DataHeader = null;
      f_DataValue = null;
      return false;
    }

    bool ISplitRcvData.GetDataAttributes(out string f_DataHeader, out string f_DataValue)
    {
      f_DataHeader = null;
      f_DataValue = null;
      return false;
    }

    void ISplitRcvData.ModifyXmlNode(XmlDocument f_SrcDoc, ref XmlNode f_DataNode)
    { }
  }
}
