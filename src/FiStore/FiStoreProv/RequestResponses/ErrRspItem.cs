/*
 * Turns a device's tab-separated reply into an XML element, with an error-only variant for
 * exceptions. SimpleDataRspItem's constructors go through ConfigurableRspItem, which reads a text
 * file under "Rsp\" line by line into ProcessConfigLine. That fixes Head, transforms, splitters
 * and the error-code lists before any reply arrives. Init, inherited from SimpleRspItem, checks
 * the reply header and hands the data fields to ProcessData, which fills m_AttrValues and applies
 * any configured transform per column; FillXml then builds the element from those values.
 * ErrRspItem instead carries an exception and its error code, and throws from Init, ProcessData
 * and FillXml.
 */
using System;
using System.Text;
using System.Xml;

using Telbetec.Utils;
using System.Diagnostics;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
  /// <summary>
  /// IRspItem implementer, it will not be inherited from IRspItem!!
  /// </summary>
  [DebuggerDisplay("ErrRspItem: Exception ({m_ErrorException.Message})")]
  internal class ErrRspItem : SimpleRspItem, Telbetec.FiStore.FiStoreProv.IRspItem
  {
    System.Exception m_ErrorException;

    /// <summary>
    /// The -5 passed to the base is always replaced below: 0 for a null exception, the
    /// FiStoreException's own request and error codes, or a code chosen by the exception's exact
    /// type.
    /// </summary>
    public ErrRspItem(System.Exception f_ErrorException): base(ReqRspCode.None, -5)
    {
      m_ErrorException = f_ErrorException;

      if (f_ErrorException == null)
        m_nErrorCode = 0;
      else
      {
        FiStoreException FiStoreExcept = f_ErrorException as FiStoreException;
        if (FiStoreExcept != null)
        {
          m_RspCode = FiStoreExcept.ReqCode;
          m_nErrorCode = (int)FiStoreExcept.ErrCode;
        }
        else
        {
          // Matching on FullName compares the exact type, so a class derived from XmlException
          // falls to Unexpected.
          switch (f_ErrorException.GetType().FullName)
          {
            case "System.Xml.XmlException":
              m_nErrorCode = (int)eFiStoreExceptErr.XmlParse;
              break;
            default:
              m_nErrorCode = (int)eFiStoreExceptErr.Unexpected;
              break;
          }
        }
      }
    }

    public override System.Exception ErrorExcept
    { get { return m_ErrorException; } }

    /// <summary>
    /// True for a nonzero code or any stored exception; a null exception gives code 0 and so no
    /// error.
    /// </summary>
    public override bool IsError
    { get { return (m_nErrorCode != 0 || m_ErrorException != null); } }

    public virtual void FillXml(XmlDocument f_SrcDoc, out XmlNode Node)
    {
      throw new System.InvalidOperationException("FillXml() function is for ErrRspItem class is not supported.");
    }

    public virtual bool ContainsData
    { get{ return false; } }

    /// <summary>
    /// Init and ProcessData both always throw, so an ErrRspItem cannot be filled from reply text.
    /// </summary>
    public override void Init(string f_Message, IReqItem f_ReqItem)
    {
      ThrowResponseError(eFiStoreExceptErr.InitRspError, f_Message);
    }

    protected override void ProcessData(string[] f_RspValues, int f_nProcessed)
    {
      ThrowResponseError(eFiStoreExceptErr.ProcessRspErr);
    }

    public virtual bool BreakGroup
    { get { return IsError; } }

    public virtual int GetChildErrorPos()
    { return -1; }
  }

  /// <summary>
  /// Base for response items whose root name, field layout and error handling come from a
  /// configuration file; subclasses interpret each line through ProcessConfigLine.
  /// </summary>
  internal abstract class ConfigurableRspItem: SimpleRspItem
  {
    protected string m_RootXmlName;
    /// <summary>
    /// Error codes that IsError and BreakGroup treat as success; null when no NoErrorList line was
    /// read.
    /// </summary>
    protected ErrorNumList m_NoErrorList;
    /// <summary>
    /// Error codes for which BreakGroup reports true even if NoErrorList also lists them.
    /// </summary>
    protected ErrorNumList m_BreakRspList;
    protected IReqItem     m_ReqItem;


    /// <summary>
    /// Root name and file name both come from CommandInfo for the code; the file read is "Rsp\"
    /// followed by that name.
    /// </summary>
    protected ConfigurableRspItem(ReqRspCode f_Code, int f_nErrorCode)
      : base(f_Code, f_nErrorCode)
    {
      m_RootXmlName = CommandInfo.GetRequestName(f_Code, eReqRspQstType.Response);
      string DataFileName = CommandInfo.GetRequestName(f_Code, eReqRspQstType.None);
      ProcessDataFile(@"Rsp\" + DataFileName);
    }
    /// <summary>
    /// The descriptor is "Root:Code[:File]". "Item:649" reads "Rsp\&lt;request name&gt;\Item". A
    /// non-empty third part replaces the whole file name, as in "Rsp\Dily\Item". An empty third
    /// part, as in "Item:649:", leaves just "Rsp\&lt;request name&gt;".
    /// </summary>
    protected ConfigurableRspItem(string f_ReqDescriptor, int f_nErrorCode): base(ReqRspCode.None, f_nErrorCode)
    {
      // split to "RootName:ReqRspCode:ConfigFileDir\ConfigFileName"
      // f_ReqDescriptor = "Item:649:Dily\Item"
      string[] saData = f_ReqDescriptor.Split(':');

      m_RspCode = (ReqRspCode)Int32.Parse(saData[1]);
      // The base was given ReqRspCode.None, so the command name is looked up again for the parsed
      // code; Init compares the reply's first field with it.
      m_PrnCmdName = CommandInfo.GetPrnCmdName(m_RspCode);

      m_RootXmlName = saData[0];

      string DataFileName = CommandInfo.GetRequestName(m_RspCode, eReqRspQstType.None);
      // add optional part
      if (saData.Length > 2)
      {
        // OPTIONAL ADDITIONAL PART (must have same structure as request to allow 'adoption')
        if (saData[2].Length > 0)
        {
          DataFileName = saData[2];
        }
      }
      else
      {
        DataFileName = DataFileName + @"\" + saData[0];
      }

      ProcessDataFile(@"Rsp\" + DataFileName);
    }

    /// <summary>
    /// If the file cannot be opened, the item keeps its defaults (no Head, no lists); the finally
    /// block closes and disposes the file on every path, that early return included.
    /// </summary>
    protected virtual void ProcessDataFile(string f_FileName)
    {
      CConfigFile ConfigFile = new CConfigFile();
      try
      {
        if (ConfigFile.OpenFile(f_FileName) !=  eFileRetVal.AllOk)
          return;

        string[] sConfigData;
        ConfigFile.ReadWholeArray(out sConfigData);

        // Return values are ignored, so a rejected line does not stop the remaining lines from
        // being applied.
        foreach (string Line in sConfigData)
          ProcessConfigLine(Line);
      }
      finally
      {
        ConfigFile.Close();
        ConfigFile.Dispose();
      }
    }

    /// <summary>
    /// Handles the keys shared by all configurable items; Data must be exactly a key and a value,
    /// and ErrorNumList parses the value.
    /// </summary>
    protected virtual bool ProcessConfigValue(string[] Data)
    {
      if (Data.Length != 2) return false;

      switch (Data[0])
      {
        case "NoErrorList":
          m_NoErrorList = new ErrorNumList(Data[1]);
          return true;
        case "BreakRspList":
          m_BreakRspList = new ErrorNumList(Data[1]);
          return true;
      }
      return false;
    }

    protected abstract bool ProcessConfigLine(string f_ConfigLine);

    /// <summary>
    /// A code listed in NoErrorList is not an error; otherwise any nonzero code is.
    /// </summary>
    public override bool IsError
    { get { return (m_NoErrorList != null && m_NoErrorList.Contains(m_nErrorCode)) ? false : (m_nErrorCode != 0); } }

    /// <summary>
    /// BreakRspList takes precedence over NoErrorList: with code 5 in both lists, IsError is false
    /// but BreakGroup is true.
    /// </summary>
    public virtual bool BreakGroup
    { get { return (m_BreakRspList != null && m_BreakRspList.Contains(m_nErrorCode)) ? true : ((m_NoErrorList != null && m_NoErrorList.Contains(m_nErrorCode)) ? false : (m_nErrorCode != 0)); } }
  }

  /// <summary>
  /// IRspItem implementer, it will not be inherited from IRspItem!!
  /// </summary>
  [DebuggerDisplay("SimpleDataRspItem: Type = {RspCode}")]
  internal class SimpleDataRspItem : ConfigurableRspItem, Telbetec.FiStore.FiStoreProv.IRspItem, DataDefinedTransform.IDataSrc
  {
    /// <summary>
    /// Reply text used as the element's inner text when no Head is configured.
    /// </summary>
    protected string             m_RootValue;
    protected string[]           m_AttrNames;
    protected string[]           m_AttrValues;
    /// <summary>
    /// Per-column transforms and splitters, created on first use and sized to the Head column count
    /// at that moment.
    /// </summary>
    protected ITransformValue[]  m_TransformValues;
    protected ISplitRcvData[]    m_SplitValues;
    protected bool               m_bMergeParamList;
    protected bool               m_bRemoveEmptyData;
    protected string             m_RequestIdentMode;
    /// <summary>
    /// Three parts, "name;first;second", from a MergeDateTime line: the name given to the merged
    /// column, then two column indices counted from the first data field.
    /// </summary>
    protected string[]           m_MergeDateTime;

    /// <summary>
    /// Until Init parses a reply, the nonzero starting code makes IsError true, unless a
    /// NoErrorList contains it.
    /// </summary>
    public SimpleDataRspItem(ReqRspCode f_Code)
      : base(f_Code, -2)
    {
    }
    public SimpleDataRspItem(string f_ReqDescriptor)
      : base(f_ReqDescriptor, -3)
    {
    }

    protected bool SetTransformation(int f_nPos, ITransformValue f_TransformClass)
    {
      if (m_TransformValues == null)
        m_TransformValues = new ITransformValue[m_AttrNames.Length];
      m_TransformValues[f_nPos] = f_TransformClass;
      return true;
    }

    protected bool SetSplitter(int f_nPos, ISplitRcvData f_SplitterClass)
    {
      if (m_SplitValues == null)
        m_SplitValues = new ISplitRcvData[m_AttrNames.Length];
      m_SplitValues[f_nPos] = f_SplitterClass;
      return true;
    }

    protected override bool ProcessConfigLine(string f_ConfigLine)
    {
      // split to "MessageComponent = Value" pair
      string[] saData = f_ConfigLine.Split('=');

      // A line without exactly one '=' goes to ProcessConfigValue, which needs two parts and so
      // returns false.
      if (saData.Length != 2)
        return ProcessConfigValue(saData);

      int nPos = -1;
      // SubstBit is tested first because it also starts with "Subst". For example, "Subst3" gives
      // position 3 and key "Subst", while "SubstBit3" gives position 3 and key "SubstBit".
      if (saData[0].StartsWith("SubstBit"))
      {
        try
        {
          nPos = int.Parse(saData[0].Substring("SubstBit".Length));
        }
        catch
        {
          return false;
        }
        saData[0] = "SubstBit";
      }
      else if (saData[0].StartsWith("Subst"))
      {
        try
        {
          nPos = int.Parse(saData[0].Substring(5));
        }
        catch
        {
          return false;
        }
        saData[0] = "Subst";
      }

      switch (saData[0])
      {
        case "Parent":
          m_RootXmlName = saData[1];
          return true;

        case "Head":
          if (saData[1].Length > 0)
            m_AttrNames = saData[1].Split('\t');
          else
            m_AttrNames = null;
          return true;

        case "ReqIdentMode":
          m_RequestIdentMode = saData[1];
          return true;

        case "Subst":
          // Subst, SubstBit and DataDef need an earlier Head line to have set m_AttrNames, since
          // positions are checked against its length.
          if (nPos < 0 || nPos >= m_AttrNames.Length) return false;
          return SetTransformation(nPos, new SubstituteValue(saData[1], SubstituteValue.eSubstType.LeaveProt));

        case "SubstBit":
          if (nPos < 0 || nPos >= m_AttrNames.Length) return false;
          // A bit substitution also puts a FisMemSplitData splitter on the same column; only the
          // splitter call's result is returned.
          SetTransformation(nPos, new SubstBitwiseValue(saData[1]));
          return SetSplitter(nPos, new FisMemSplitData());

        case "MergeData":
          // Any integer above zero enables merging of surplus fields in ProcessData; zero or a
          // negative value disables it.
          try
          {
            nPos = int.Parse(saData[1]);
          }
          catch
          {
            return false;
          }
          m_bMergeParamList = (nPos > 0);
          return true;

        case "MergeDateTime":
          if (saData[1].Length > 0)
            m_MergeDateTime = saData[1].Split(';');
          else
            m_MergeDateTime = null;
          return true;

        case "RemoveEmptyData":
          try
          {
            nPos = int.Parse(saData[1]);
          }
          catch
          {
            return false;
          }
          m_bRemoveEmptyData = (nPos > 0);
          return true;

        case "DataDef":
          // The value is "attrIdx<TAB>definition<TAB>memberIdx"; the bare catch also turns a value
          // with fewer than three parts into false, because DefC[2] then throws.
          string[] DefC = saData[1].Split('\t');
          int AttrIdx,
              MemberIdx;
          try
          {
            AttrIdx   = int.Parse(DefC[0]);
            MemberIdx = int.Parse(DefC[2]);
          }
          catch
          {
            return false;
          }
          if (AttrIdx < 0 || AttrIdx >= m_AttrNames.Length) return false;
          // The item passes itself as the data source, so the transform can read other columns
          // through IDataSrc.
          return SetTransformation(AttrIdx, new DataDefinedTransform(DefC[1], this, MemberIdx));

        case "Time":
        case "Date":
        case "DateAll":
        case "SplitFM":
        case "SplitJrn":
          // get the component name for this value - shall be NUMBER of attribute value
          if (m_AttrNames == null) return false;
          try
          {
            // The value is a column index. For example, "Date=2" puts a DateOnly TransformTime on
            // column 2, and "SplitJrn=4" puts a JournalSplitData on column 4.
            nPos = int.Parse(saData[1]);
          }
          catch
          {
            return false;
          }
          if (nPos < 0 || nPos >= m_AttrNames.Length) return false;

          switch(saData[0])
          {
            case "Date":
              return SetTransformation(nPos, new TransformTime(TransformTime.eFormat.DateOnly));
            case "DateAll":
              return SetTransformation(nPos, new TransformTime(TransformTime.eFormat.DateAll));
            case "Time":
              return SetTransformation(nPos, new TransformTime(TransformTime.eFormat.LongTime));
            case "SplitFM":
              return SetSplitter(nPos, new FisMemSplitData());
            case "SplitJrn":
              return SetSplitter(nPos, new JournalSplitData());
          }
          break;
      }

      // Keys not handled above, such as NoErrorList and BreakRspList, fall through to the shared
      // handler.
      return ProcessConfigValue(saData);
    }

    public override void Dispose()
    {
      m_TransformValues = null;
      m_RootXmlName = null; 
      m_AttrValues = null;
      m_AttrNames = null; 
      m_ReqItem = null;
      base.Dispose();
    }

    public override void Init(string f_Message, IReqItem f_ReqItem)
    {
      // Clears the previous reply's values before parsing; the request is kept for
      // AddResponseIdent and for resetting splitters in FillXml.
      m_AttrValues = null;
      m_ReqItem = f_ReqItem;
      base.Init (f_Message, f_ReqItem);
    }

    protected override void ProcessData(string[] f_RspValues, int f_nProcessed)
    {
      // if no data values are defined, accept one root data value
      m_RootValue = null;
      // With no Head, exactly one data field becomes the root element text; any other count is
      // a reply error.
      if (m_AttrNames == null && f_nProcessed + 1 == f_RspValues.Length)
      {
        m_RootValue = f_RspValues[f_nProcessed];
        return;
      }
      // ThrowResponseError always throws, so from here on m_AttrNames is non-null and gives the
      // column count.
      if (m_AttrNames == null)
        ThrowResponseError(eFiStoreExceptErr.BadRspDataCount, "1");

      // redefine last item as merging all remainning values
      if (f_nProcessed + m_AttrNames.Length != f_RspValues.Length)
      {
        // Merge keeps leading fields one per column; extra fields end up tab-joined in the final
        // slot, and columns past the last field stay empty.
        if (m_bMergeParamList)
        {
          StringBuilder Builder = new StringBuilder(150);
          int nCnt = 0;
          int nLast = Math.Min(f_nProcessed + m_AttrNames.Length, f_RspValues.Length) - 1; // last field kept
          for (int nMerged = nLast; nMerged < f_RspValues.Length; nMerged++)
          {
            if (Builder.Length > 0) Builder.Append(c_ItemSeparator);
            Builder.Append(f_RspValues[nMerged]);
            nCnt ++; // increase counter
          }
          // Example: three columns and five fields at offset 3 keep the first two fields, and
          // the last slot holds the other three joined.
          Array.Resize(ref f_RspValues, nLast + 1); // the joined fields end here
          f_RspValues[nLast] = Builder.ToString();
        }
        // else throw exception about wrong parameter count
        else
          ThrowResponseError(eFiStoreExceptErr.BadRspDataCount, m_AttrNames.Length.ToString());
      }


      // merging two date and time values
      if (m_MergeDateTime != null && m_MergeDateTime.Length == 3)
      {
        // Example: "DateTime;0;1" appends the second data field to the first, nulls the second,
        // renames column 0 to "DateTime" and clears column 1's name so FillXml skips it. A Time
        // transform on column 0 would then see date and time as one string, such as 8 plus 6
        // digits making 14.
        f_RspValues[f_nProcessed + int.Parse(m_MergeDateTime[1])] = f_RspValues[f_nProcessed + int.Parse(m_MergeDateTime[1])]
            + f_RspValues[f_nProcessed + int.Parse(m_MergeDateTime[2])];
        Array.Clear(f_RspValues, f_nProcessed + int.Parse(m_MergeDateTime[2]), 1);
        // The rename is written into m_AttrNames itself, so it stays in place for every later
        // reply to this item.
        m_AttrNames[int.Parse(m_MergeDateTime[1])] = m_MergeDateTime[0];
        Array.Clear(m_AttrNames, int.Parse(m_MergeDateTime[2]), 1);
      }
      // now the processing itself
      m_AttrValues = new string[m_AttrNames.Length];
      int nPos = 0;
      while (f_nProcessed < f_RspValues.Length)
      {
        if (m_TransformValues==null || m_TransformValues[nPos] == null)
          m_AttrValues[nPos] = f_RspValues[f_nProcessed];
        else
          m_AttrValues[nPos] = m_TransformValues[nPos].GetXmlValue(f_RspValues[f_nProcessed]);
        f_nProcessed ++; // move to next index
        nPos ++;
      }
    }

    public virtual void FillXml(XmlDocument f_SrcDoc, out XmlNode f_Node)
    {
      f_Node = null;

      // Nothing is built, and f_Node stays null, until ProcessData has produced either column
      // values or a root value.
      if ((m_AttrNames == null || m_AttrValues == null) && m_RootValue == null)
        return;

      // The namespace comes from the document's second child node, so a document with fewer than
      // two children yields no node.
      if (f_SrcDoc == null || f_SrcDoc.ChildNodes.Count < 2)
        return;

      String sNSpace = f_SrcDoc.ChildNodes[1].NamespaceURI;

      // create element with root XML name
      f_Node = f_SrcDoc.CreateElement(m_RootXmlName, sNSpace);

      // if root value is specified, store it into InnerText
      if (m_RootValue != null && ! (m_RootValue == "" && m_bRemoveEmptyData))
        f_Node.InnerText = m_RootValue;

      // add xml:id element
      if (!string.IsNullOrEmpty(m_RequestIdentMode))
        m_ReqItem.AddResponseIdent(f_Node, sNSpace, m_RequestIdentMode);

      // if data values are not specified, do nothing more
      if (m_AttrNames == null)
        return;

      for (int j = 0; j < m_AttrNames.Length; j++)
      {
        // A column is written only when it has a value and a non-empty name, and, when
        // RemoveEmptyData is on, only when the value is non-empty.
        if (m_AttrValues[j] != null && (string.IsNullOrEmpty(m_AttrNames[j]) == false) && 
          (m_bRemoveEmptyData == false || m_AttrValues[j] != ""))
        {
          // special parsing of data if requested
          if (m_SplitValues != null && m_SplitValues[j] != null)
          {
            // The splitter yields name and text pairs from the value. Each pair becomes a child
            // element, except that with a single column and an empty name the text goes into the
            // root element itself.
            m_SplitValues[j].ResetState(m_ReqItem, m_AttrNames[j]);

            string  AttrValue = m_AttrValues[j],
                    AttrName,
                    InnerTextValue;
            while (m_SplitValues[j].SplitData(ref AttrValue, out AttrName, out InnerTextValue))
            {
              XmlNode AttrNode;
              if (!string.IsNullOrEmpty(AttrName) || m_AttrNames.Length>1) 
              {
                AttrNode = f_SrcDoc.CreateElement(AttrName, sNSpace);
                f_Node.AppendChild(AttrNode);
              }
              else
                AttrNode = f_Node;

              AttrNode.InnerText = InnerTextValue;

							// generate attributes, if any
							while (m_SplitValues[j].GetDataAttributes(out AttrName, out InnerTextValue))
							{
								XmlAttribute Attribute = f_SrcDoc.CreateAttribute(AttrName);
								Attribute.Value = InnerTextValue;
								AttrNode.Attributes.Append(Attribute);
							}
            }
            // Called after all pairs are written; it receives the root node by ref, so it may
            // change or replace it.
            m_SplitValues[j].ModifyXmlNode(f_SrcDoc, ref f_Node);
          }
          // insert Atribute
          else if (m_AttrNames[j].StartsWith("@"))
          {
            XmlAttribute Attribute = f_SrcDoc.CreateAttribute(m_AttrNames[j].Substring(1));
            Attribute.Value = m_AttrValues[j];
            f_Node.Attributes.Append(Attribute);
          }
          else
          {
            XmlNode AttrNode;
            // A "#text" column adds its value as plain text inside the root; other names become
            // child elements in the document's namespace.
            if (m_AttrNames[j] == "#text" || m_AttrNames[j] == "")
              AttrNode = f_SrcDoc.CreateTextNode(sNSpace);
            else
              AttrNode = f_SrcDoc.CreateElement(m_AttrNames[j], sNSpace);
            AttrNode.InnerText = m_AttrValues[j];
            f_Node.AppendChild(AttrNode);
          }
        }
      }
    }

    public virtual bool ContainsData
    { get { return m_AttrValues != null || m_RootValue != null; } }
    public virtual int GetChildErrorPos()
    { return 0; }

    /// <summary>
    /// Lets a DataDefinedTransform read other columns; if called while ProcessData fills
    /// m_AttrValues, only columns before the current one hold values yet.
    /// </summary>
    string DataDefinedTransform.IDataSrc.GetDataStr(int f_nDataPos)
    {
      return m_AttrValues[f_nDataPos];
    }
    int DataDefinedTransform.IDataSrc.DataCount
    {
      get
      {
        return m_AttrValues == null ? 0 : m_AttrValues.Length;
      }
    }
  }
}
