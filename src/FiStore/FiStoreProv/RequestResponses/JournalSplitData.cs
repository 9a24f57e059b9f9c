/*
 * Turns received journal data into XML values for a response. The static constructor loads the
 * name of the request value that holds the journal type, plus two substitution tables: line
 * definitions and VAT type names. ResetState takes the decoding mode from that request value, or
 * leaves it to be detected from the data. SplitData then returns the value, GetDataAttributes may
 * add a text line's two flag characters, and ModifyXmlNode rebuilds a decoded data line into a
 * line element with one child per field. The state field carries the mode between these calls.
 */
using System;
using System.Xml;
using Telbetec.Utils;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
  internal class JournalSplitData : ISplitRcvData
  {
    static readonly String s_JrnName;
    static readonly SubstituteValue s_LinesDefs;
    static readonly SubstituteValue s_VatTypeNames;
    /// <summary>
    /// The numeric order of these names matters, because ResetState casts the parsed journal type
    /// straight to this enum.
    /// </summary>
    enum eJrnDecState { Finished, StartSplitTextJournal, StartRawDataJournal, StartDecDataJournal, StartRawTextJournal,
                        DecodeTextJournalFlags, DecodeDataJournalLine, DataDefined, None}
    eJrnDecState m_JrnDecState;
    String m_DataHeader;
    String m_JrnLineHeader;
    String m_LineFlags;
    
    static JournalSplitData()
    {
      CConfigFile cfg = new CConfigFile();
      if (cfg.OpenFile("Defs\\JournalTypeDef") == eFileRetVal.AllOk)
      {
        cfg.ReadWholeStr(out s_JrnName);
      }
      else
      {
        s_JrnName = null;
      }
      cfg.Close();
      cfg.Dispose();
      s_LinesDefs = new SubstituteValue("JournalLinesHeadDef", SubstituteValue.eSubstType.UnknownNull);
      s_VatTypeNames = new SubstituteValue("VatTypesList", SubstituteValue.eSubstType.UnknownNull);
    }
    void ISplitRcvData.ResetState(IReqItem f_ReqItem, string f_DataHeader)
    {
      try
      {
        // A missing or non-numeric journal type makes int.Parse throw, which selects DataDefined
        // so that SplitData detects the format from the data.
        m_JrnDecState = (eJrnDecState)int.Parse(f_ReqItem.GetDataValue(s_JrnName));
      }
      catch
      {
        m_JrnDecState = eJrnDecState.DataDefined;
      }
      // The header must contain a ';'. The part before it names the data value and the part after
      // it names the line attribute.
      string[] basenames = f_DataHeader.Split(';');
      m_DataHeader = basenames[0];
      m_JrnLineHeader = basenames[1];
    }

    bool ISplitRcvData.SplitData(ref string f_DataString, out string f_DataHeader, out string f_DataValue)
    {
      // Detection works as follows. Null gives None. Fewer than two characters, a tab, or a first
      // or second character above 'F' gives raw data. Otherwise, more than ten characters gives
      // split text, and anything shorter gives raw data. For example, "0AHello there" has no tab
      // and starts with '0' and 'A', so it is split text.
      if (m_JrnDecState == eJrnDecState.DataDefined)
      {
        if (f_DataString == null)
        {
          m_JrnDecState = eJrnDecState.None;
        }
        else if ((f_DataString.Length < 2) || f_DataString.Contains("\x9")
                                           || (f_DataString[0] > 'F') || (f_DataString[1] > 'F'))
        {
          m_JrnDecState = eJrnDecState.StartRawDataJournal;
        }
        else if (f_DataString.Length > 10)
        {
          m_JrnDecState = eJrnDecState.StartSplitTextJournal;
        }
        else
        {
          m_JrnDecState = eJrnDecState.StartRawDataJournal;
        }
      }
      switch (m_JrnDecState)
      {
        case eJrnDecState.StartSplitTextJournal:
          // The first two characters are kept as flags and given back later as an attribute by
          // GetDataAttributes.
          m_LineFlags = f_DataString.Substring(0, 2);
          // "0AHello there" gives the value "Hello there" and keeps "0A" as flags; the ref string
          // is cleared so no input is left.
          f_DataValue = f_DataString.Substring(2);
          f_DataHeader = m_DataHeader;
          f_DataString = null;
          m_JrnDecState = eJrnDecState.DecodeTextJournalFlags;
          return true;
        case eJrnDecState.StartRawDataJournal:
        case eJrnDecState.StartRawTextJournal:
        case eJrnDecState.None:
          f_DataValue = f_DataString;
          f_DataHeader = m_DataHeader;
          f_DataString = null;
          m_JrnDecState = eJrnDecState.Finished;
          return true;
        case eJrnDecState.StartDecDataJournal:
          // The first tab-separated field is the line type. The rest stays in m_LineFlags as the
          // field values that ModifyXmlNode lays out.
          f_DataValue = CUtil.SeparateStr(ref f_DataString, '\x9');
          m_LineFlags = f_DataString;
          f_DataString = null;
          f_DataHeader = s_LinesDefs.GetXmlValue("LineTypeElement");
          m_JrnLineHeader = f_DataValue;
          m_JrnDecState = eJrnDecState.DecodeDataJournalLine;
          // Returns true only when the line definitions give an element name for this line type
          // under the claimed schema version.
          return GetVersionedNodeName(s_LinesDefs.GetXmlValue(m_JrnLineHeader + "_Name")) != null;
      }
      f_DataHeader = null;
      f_DataValue = null;
      return false;
    }

    bool ISplitRcvData.GetDataAttributes(out string f_DataHeader, out string f_DataValue)
    {
      switch (m_JrnDecState)
      {
        case eJrnDecState.DecodeTextJournalFlags:
          f_DataValue = m_LineFlags;
          f_DataHeader = m_JrnLineHeader;
          m_JrnDecState = eJrnDecState.Finished;
          return true;
      }
      f_DataHeader = null;
      f_DataValue = null;
      return false;
    }

    void ISplitRcvData.ModifyXmlNode(XmlDocument f_SrcDoc, ref XmlNode f_DataNode)
    {
      try
      {
        // Only lines from StartDecDataJournal are rebuilt; all other states leave the node as it
        // is.
        if (m_JrnDecState != eJrnDecState.DecodeDataJournalLine)
        {
          return;
        }
        if (f_DataNode == null)
        {
          return;
        }
        string sNameSpace = f_DataNode.NamespaceURI;
        String sElemLnHead = s_LinesDefs.GetXmlValue("LineRoot");
        // When the given node is not the configured line root, a new root element in the same
        // namespace replaces it and takes over all its children.
        if (sElemLnHead != f_DataNode.Name)
        {
          XmlNode newNode = f_DataNode;
          f_DataNode = f_SrcDoc.CreateElement(sElemLnHead, sNameSpace);
          while (newNode.FirstChild != null)
          {
            f_DataNode.AppendChild(newNode.FirstChild);
          }
        }
        String sLineTagsHead = s_LinesDefs.GetXmlValue(m_JrnLineHeader + "_Tranform");
        String sLineFields = s_LinesDefs.GetXmlValue(m_JrnLineHeader);
        sElemLnHead = GetVersionedNodeName(s_LinesDefs.GetXmlValue(m_JrnLineHeader + "_Name"));
        // When there is no element name for this line type, the node is set to null so nothing is
        // produced.
        if (String.IsNullOrEmpty(sElemLnHead))
        {
          f_DataNode = null;
          return;
        }
        XmlNode xmlLine = f_SrcDoc.CreateElement(sElemLnHead, sNameSpace);
        f_DataNode.AppendChild(xmlLine);
        // Each pass takes the next tab-separated piece of the values, the field names and the
        // field tags together, so the three lists are read in step.
        while ((m_LineFlags != null) && (sLineFields != null))
        {
          String sVal = CUtil.SeparateStr(ref m_LineFlags, '\x9');
          sElemLnHead = GetVersionedNodeName(CUtil.SeparateStr(ref sLineFields, '\x9'));
          String sLineTag = GetVersionedNodeName(CUtil.SeparateStr(ref sLineTagsHead, '\x9'));
          ITransformValue dataTransform = null;
          // A tag "Subst:X" looks the value up in substitution table X. The tag is then cleared so
          // that no case below applies.
          if ((sLineTag != null) && (sLineTag.StartsWith("Subst:")))
          {
            dataTransform = new SubstituteValue(sLineTag.Substring(6),
                                                SubstituteValue.eSubstType.UnknownNull);
            sLineTag = null;
          }
          switch (sLineTag)
          {
            case "Remove":
              sElemLnHead = null;
              break;
            case "RemoveEmpty":
              if (sVal == "")
              {
                sElemLnHead = null;
              }
              break;
            case "Date":
              if (sVal.Length == 8)
              {
                sVal = sVal.Substring(4) + '-' + sVal.Substring(2, 2) + '-' + sVal.Substring(0, 2);
              }
              break;
            // Six characters such as "123456" become "12:34:56".
            case "Time":
              if (sVal.Length == 6)
              {
                sVal = sVal.Substring(0, 2) + ':' + sVal.Substring(2, 2) + ':' + sVal.Substring(4);
              }
              break;
            // The value is translated through the VAT type names. A value of 1 drops this field.
            // Any other value puts "Remove" in front of the remaining tags, which drops the next
            // field when its tag is empty.
            case "VatGrpSum":
              try
              {
                dataTransform = s_VatTypeNames;
                if (Int32.Parse(sVal) == 1)
                {
                  sElemLnHead = null;
                }
                else
                {
                  sLineTagsHead = "Remove" + sLineTagsHead;
                }
              }
              catch
              { }
              break;
            // Values are split into blocks by the block separator, and each block is split into
            // items by the data separator; ';' and ',' are the defaults unless single characters
            // are configured. Each block becomes one element under the line, with children named
            // from the tab-separated data head list. Pairing stops when either the names or the
            // values run out.
            case "VatPckAdj":
              if (sVal != null)
              {
                char chBlockSep = ';';
                char chDataSep = ',';
                string sVatPckHead = s_LinesDefs.GetXmlValue("VatPckAdj_Block");
                string sBlockSep = s_LinesDefs.GetXmlValue("VatPckAdj_BlockSep");
                if ((sBlockSep != null) && (sBlockSep.Length == 1))
                {
                  chBlockSep = sBlockSep[0];
                }
                sBlockSep = s_LinesDefs.GetXmlValue("VatPckAdj_DataSep");
                if ((sBlockSep != null) && (sBlockSep.Length == 1))
                {
                  chDataSep = sBlockSep[0];
                }
                do
                {
                  XmlNode ndVat = f_SrcDoc.CreateElement(sVatPckHead, sNameSpace);
                  string sBlock = CUtil.SeparateStr(ref sVal, chBlockSep);
                  string sVatHead = s_LinesDefs.GetXmlValue("VatPckAdj_DataHead");
                  while (true)
                  {
                    String sElemHead = CUtil.SeparateStr(ref sVatHead, '\x9');
                    String sElemVal = CUtil.SeparateStr(ref sBlock, chDataSep);
                    if ((sElemHead == null) || (sElemVal == null))
                    {
                      break;
                    }
                    XmlNode vatItem = f_SrcDoc.CreateElement(sElemHead, sNameSpace);
                    vatItem.InnerText = sElemVal;
                    ndVat.AppendChild(vatItem);
                  }
                  xmlLine.AppendChild(ndVat);
                }
                while ((sVal != null) && (sVal.Length > 0));
              }
              sElemLnHead = null;
              break;
          }
          // A field named "#text" adds its value to the line's own text instead of creating a
          // child, and skips the lookup below.
          if (sElemLnHead == "#text")
          {
            xmlLine.InnerText += sVal;
            continue;
          }
          try
          {
            // A failed or empty lookup keeps the original value.
            if (dataTransform != null)
            {
              String sTransResult = dataTransform.GetXmlValue(sVal);
              if ((sTransResult != null) && (sTransResult != ""))
              {
                sVal = sTransResult;
              }
            }
          }
          catch
          { }
          if (String.IsNullOrEmpty(sElemLnHead))
          {
            continue;
          }
          XmlNode xmlDataItem = f_SrcDoc.CreateElement(sElemLnHead, sNameSpace);
          if (!String.IsNullOrEmpty(sVal))
          {
            xmlDataItem.InnerText = sVal;
          }
          xmlLine.AppendChild(xmlDataItem);
        }
        m_JrnDecState = eJrnDecState.Finished;
      }
      finally
      { }
   }

    /// <summary>
    /// Resolves definitions of the form "Name,!N&gt;Other". An alternative is used when the claimed
    /// schema version exceeds N; the first qualifying alternative wins, and otherwise the first
    /// name is used. For "Item,!2&gt;ItemA,!4&gt;ItemB", version 5 gives "ItemA" and version 2
    /// gives "Item".
    /// </summary>
    String GetVersionedNodeName(String f_VersionedNodeName)
    {
      if (String.IsNullOrEmpty(f_VersionedNodeName) || !f_VersionedNodeName.Contains(","))
      {
        return f_VersionedNodeName;
      }
      string sVersionedNodeName = f_VersionedNodeName;
      String[] NameAlternatives = sVersionedNodeName.Split(',');
      for (int i = 1; i < NameAlternatives.Length; ++i)
      {
        String sAlternative = NameAlternatives[i];
        if (!String.IsNullOrEmpty(sAlternative) && sAlternative.StartsWith("!"))
        {
          Int32 nClosePos = sAlternative.IndexOf('>');
          if (nClosePos >= 2)
          {
            Int32 nVersion = Int32.Parse(sAlternative.Substring(1, nClosePos - 1));
            sAlternative = sAlternative.Substring(nClosePos + 1);
            if (ServiceStatus.ClaimedSchemaVersion > nVersion)
            {
              return sAlternative;
            }
          }
        }
      }
      // An empty first name yields null when no alternative applies.
      if (String.IsNullOrEmpty(NameAlternatives[0]))
      {
        return null;
      }
      return NameAlternatives[0];
    }
  }
}
