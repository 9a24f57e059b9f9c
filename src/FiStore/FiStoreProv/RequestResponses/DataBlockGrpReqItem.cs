/*
 * Expands one configured request into a run of single-item printer requests. Configuration entries
 * passed to ProcessConfigValue supply a command template, the source of the start item number and
 * of the item count (an attribute position or a fixed value), an optional journal type position,
 * and first-item timeouts for matrix and thermal printers. Init checks that configuration and lets
 * the base class read the node. It then builds the command line from the template and the
 * attribute values. Finally it adds one DataBlockValReqItem per item to the retailer, each with
 * its own item number in place of "%l".
 */
using System;
using System.Text;
using System.Xml;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
  [System.Diagnostics.DebuggerDisplay("DataBlockGrpReqItem: Type = {ReqCode}")]
  internal class DataBlockGrpReqItem : DataBlockValReqItem
  {
    String m_PrinterCommandTemplate;
    Int32 m_nFirstItemTimeThermo;
    Int32 m_nFirstItemTimeMatrix;
    Int32 m_nFirstItemTimeIndexThermo;
    Int32 m_nFirstItemTimeIndexMatrix;
    /// <summary>
    /// The -1 defaults mean "not configured". The Pos fields are 1-based attribute positions and
    /// the Val fields are fixed numbers, and Init needs one of the two for both the start item and
    /// the count.
    /// </summary>
    private Int32 m_nStartItemPos = -1;
    private Int32 m_nTotalCountPos = -1;
    private Int32 m_nStartItemVal = -1;
    private Int32 m_nTotalCountVal = -1;
    /// <summary>
    /// Unlike the other positions, this one is a 0-based index into the attribute values. A value
    /// of -1, or any index outside the array, turns the journal type substitution off.
    /// </summary>
    private Int32 m_nJournalTypePos = -1;

    public DataBlockGrpReqItem(ReqRspCode f_Code)
      : base(f_Code)
    {
    }

    public override void Init(XmlNode f_Node, IAddReqItem f_Retailer)
    {
      m_PrinterCommand = null;
      if (f_Retailer == null)
      {
        throw new FiStoreException(eFiStoreExceptErr.NullArgumentRetailer,
                                      null, eFiStoreExceptOperation.InitRequestNode);
      }
      if (String.IsNullOrEmpty(m_PrinterCommandTemplate))
      {
        throw new FiStoreException(eFiStoreExceptErr.ValueNotDefined, null,
                                      eFiStoreExceptOperation.InitRequestNode,
                                      "CmdTemplate", m_PrinterCommandTemplate);
      }
      // The check passes when the position lies in 1..number of attribute names or, failing that,
      // when a fixed value of at least 1 was configured.
      if ((m_nStartItemPos < 1 || m_nStartItemPos > m_AttrNames.Length) &&
          m_nStartItemVal < 1)
      {
        throw new FiStoreException(eFiStoreExceptErr.InvalidConfigValue, null,
                                      eFiStoreExceptOperation.InitRequestNode,
                                      "StartItemPos", m_nStartItemPos.ToString());
      }
      if ((m_nTotalCountPos < 1 || m_nTotalCountPos > m_AttrNames.Length) &&
          m_nTotalCountVal < 1)
      {
        throw new FiStoreException(eFiStoreExceptErr.InvalidConfigValue, null,
                                      eFiStoreExceptOperation.InitRequestNode,
                                      "TotalCountPos", m_nTotalCountPos.ToString());
      }
      // The checks above use configuration alone and run first. The attribute values read below
      // are used only after the base class has processed the node.
      base.Init(f_Node, f_Retailer);

      UInt32 nStartItem;
      try
      {
        // A configured position wins over a fixed value. Attribute text that is not a UInt32 fails
        // to parse and is reported as invalid input data.
        if (m_nStartItemPos > 0)
        {
          nStartItem = UInt32.Parse(m_AttrValues[m_nStartItemPos - 1]);
        }
        else if (m_nStartItemVal > 0)
        {
          nStartItem = (UInt32)m_nStartItemVal;
        }
        else
        {
          throw new FiStoreException(eFiStoreExceptErr.InvalidConfigValue, null,
                                      eFiStoreExceptOperation.InitRequestNode,
                                      "StartItemVal", m_nStartItemVal.ToString());
        }
      }
      catch
      {
        throw new FiStoreException(eFiStoreExceptErr.InvalidInputData, null,
                                    eFiStoreExceptOperation.InitRequestNode,
                                    m_AttrValues[m_nStartItemPos - 1], m_AttrNames[m_nStartItemPos - 1]);
      }

      UInt32 nItemCount;
      try
      {
        if (m_nTotalCountPos > 0)
        {
          nItemCount = UInt32.Parse(m_AttrValues[m_nTotalCountPos - 1]);
        }
        else if (m_nTotalCountVal > 0)
        {
          nItemCount = (UInt32)m_nTotalCountVal;
        }
        else
        {
          throw new FiStoreException(eFiStoreExceptErr.InvalidConfigValue, null,
                                      eFiStoreExceptOperation.InitRequestNode,
                                      "TotalCountVal", m_nTotalCountVal.ToString());
        }
      }
      catch
      {
        throw new FiStoreException(eFiStoreExceptErr.InvalidInputData, null,
                                    eFiStoreExceptOperation.InitRequestNode,
                                    m_AttrValues[m_nTotalCountPos - 1],
                                    m_AttrNames[m_nTotalCountPos - 1]);
      }
      if (nStartItem < 1)
      {
        throw new FiStoreException(eFiStoreExceptErr.InvalidInputData, null,
                                    eFiStoreExceptOperation.InitRequestNode,
                                    m_AttrValues[m_nStartItemPos - 1], m_AttrNames[m_nStartItemPos - 1]);
      }
      if (nItemCount < 1)
      {
        throw new FiStoreException(eFiStoreExceptErr.InvalidInputData, null,
                                    eFiStoreExceptOperation.InitRequestNode,
                                    m_AttrValues[m_nTotalCountPos - 1],
                                    m_AttrNames[m_nTotalCountPos - 1]);
      }
      // The journal type attribute is swapped for its protocol value only while the commands are
      // built, and is put back in the finally block, also when building fails.
      string sOrigJrnType = null;
      if ((m_nJournalTypePos >= 0) && (m_nJournalTypePos < m_AttrValues.Length))
      {
        sOrigJrnType = m_AttrValues[m_nJournalTypePos];
        ITransformValue jrnTypeTransform = new SubstituteValue("JournalProtocolVal", SubstituteValue.eSubstType.UnknownNull);
        m_AttrValues[m_nJournalTypePos] = jrnTypeTransform.GetProtocolValue(sOrigJrnType, null);
      }
      try
      {
        StringBuilder cmdBuilder = new StringBuilder(250);
        cmdBuilder.Append(m_PrnCmdName);
        cmdBuilder.Append("\t");
        cmdBuilder.Append(c_FiscalPrnRqst);
        cmdBuilder.Append("\t");
        cmdBuilder.Append(m_PrinterCommandTemplate);
        cmdBuilder.Append("\n");
        if (m_AttrValues != null)
        {
          // The loop counts down so that multi-digit markers such as "%12" are replaced before
          // "%1" could match their first two characters.
          for (int i = m_AttrValues.Length; i > 0; --i)
          {
            cmdBuilder.Replace("%" + i.ToString(), m_AttrValues[i - 1]);
          }
        }
        String sPrnCmdTemplate = cmdBuilder.ToString();
        // Example: FirstItemTime 500 and FirstItemTimeIndex 20 with start item 3 give 500 + 20 * 3
        // = 560 for the first item; every later item gets 0.
        Int32 nFirstItemTimeOut = GetFirstItemTimeOut(nStartItem);
        // With start item 3 and count 2, the loop sets the command twice, with "%l" replaced by 3
        // and then by 4, and adds one child request each time.
        while (nItemCount > 0)
        {
          // m_PrinterCommand is set before the child is created from this item and initialised.
          m_PrinterCommand = sPrnCmdTemplate.Replace("%l", nStartItem.ToString());
          ++nStartItem;
          --nItemCount;
          IReqItem reqItem = new DataBlockValReqItem(this, nFirstItemTimeOut);
          nFirstItemTimeOut = 0;
          reqItem.Init(f_Node, f_Retailer);
          if (!f_Retailer.AddNewReqItem(reqItem))
          {
            throw new FiStoreException(eFiStoreExceptErr.RetailerAddError,
                                          null, eFiStoreExceptOperation.InitRequestNode);
          }
        }
      }
      finally
      {
        // Clearing the command here means no item command is left on this object after Init,
        // whether it succeeded or threw.
        m_PrinterCommand = null;
        if (sOrigJrnType != null)
        {
          m_AttrValues[m_nJournalTypePos] = sOrigJrnType;
        }
      }
    }

    public override bool HasChildren
    {
      get { return true; }
    }

    /// <summary>
    /// When the text is not an Int32, this returns false and writes -1. A bad position therefore
    /// falls back to "not configured", and the entry is reported as rejected.
    /// </summary>
    bool DecodeNum(String f_TextVal, out Int32 f_nNumVal)
    {
      try
      {
        f_nNumVal = Int32.Parse(f_TextVal);
      }
      catch
      {
        f_nNumVal = -1;
        return false;
      }
      return true;
    }

    /// <summary>
    /// Only entries with exactly a key and a value are handled here; other shapes and unknown keys
    /// go to the base class.
    /// </summary>
    protected override bool ProcessConfigValue(String[] Data)
    {
      if (Data.Length != 2)
      {
        return base.ProcessConfigValue(Data);
      }
      switch (Data[0])
      {
        case "CmdTemplate":
          m_PrinterCommandTemplate = Data[1];
          return true;
        case "StartItemPos":
          return DecodeNum(Data[1], out m_nStartItemPos);
        case "CountItemPos":
          return DecodeNum(Data[1], out m_nTotalCountPos);
        case "JournalTypePos":
          return DecodeNum(Data[1], out m_nJournalTypePos);
        case "StartItemVal":
          return DecodeNum(Data[1], out m_nStartItemVal);
        case "CountItemVal":
          return DecodeNum(Data[1], out m_nTotalCountVal);
        // FirstItemTime sets the thermal and matrix values together, while FirstItemTimeT and
        // FirstItemTimeM set one each, so a later entry overrides an earlier one.
        case "FirstItemTime":
          try
          {
            FirstItemTime = Int32.Parse(Data[1]);
          }
          catch
          {
            return false;
          }
          break;
        case "FirstItemTimeT":
          return DecodeNum(Data[1], out m_nFirstItemTimeThermo);
        case "FirstItemTimeM":
          return DecodeNum(Data[1], out m_nFirstItemTimeMatrix);
        case "FirstItemTimeIndex":
          try
          {
            FirstItemTimeIndex = Int32.Parse(Data[1]);
          }
          catch
          {
            return false;
          }
          break;
        case "FirstItemTimeIndexT":
          return DecodeNum(Data[1], out m_nFirstItemTimeIndexThermo);
        case "FirstItemTimeIndexM":
          return DecodeNum(Data[1], out m_nFirstItemTimeIndexMatrix);
        default:
          return base.ProcessConfigValue(Data);
      }
      return true;
    }

    /// <summary>
    /// Returns the matrix value when PrinterConfig reports a matrix printer, and the thermal value
    /// for every other printer type.
    /// </summary>
    Int32 FirstItemTime
    {
      get
      {
        if (PrinterConfig.PrinterType == PrinterConfig.ePrinterType.Matrix)
        {
          return m_nFirstItemTimeMatrix;
        }
        return m_nFirstItemTimeThermo;
      }
      set
      {
        m_nFirstItemTimeThermo = value;
        m_nFirstItemTimeMatrix = value;
      }
    }
    Int32 FirstItemTimeIndex
    {
      get
      {
        if (PrinterConfig.PrinterType == PrinterConfig.ePrinterType.Matrix)
        {
          return m_nFirstItemTimeIndexMatrix;
        }
        return m_nFirstItemTimeIndexThermo;
      }
      set
      {
        m_nFirstItemTimeIndexThermo = value;
        m_nFirstItemTimeIndexMatrix = value;
      }
    }
    Int32 GetFirstItemTimeOut(UInt32 f_nFirstItemIndex)
    {
      return FirstItemTime + FirstItemTimeIndex * (Int32)f_nFirstItemIndex;
    }
  }
}
