/*
 * Base for request items that turn an XML request into one tab-separated printer command line. A
 * constructor reads the item's config file under "Req\\", which sets the value positions (Head),
 * counts, defaults, transformations and timeouts. Init checks the root element name, resets values
 * to their defaults, and walks attributes and child nodes, storing each through SetValue at its
 * Head position. FillMessage joins the stored values after the command name and "REQ",
 * AddResponseIdent writes them back into a response node, and ReqTimeOut gives the wait time.
 * Config is read before Init, and Init fills the values FillMessage sends.
 */
using System;
using System.Xml;
using System.Text;
using System.Diagnostics;
using Telbetec.FiStore.PrinterChannel;
using Telbetec.Utils;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
    [DebuggerDisplay("SimpleReqItemRoot: Type = {ReqCode}")]
    abstract class SimpleReqItemRoot : IReqItem, IDisposable, DataDefinedTransform.IDataSrc
    {
        /// <summary>
        /// A message is the command name, a tab, REQ, then a tab before each value, ending in a
        /// newline.
        /// </summary>
        protected const string c_ItemSeparator = "\t";
        protected const string c_PacketTrailer = "\n";
        protected const string c_FiscalPrnRqst = "REQ";
        const int c_PacketTimeOut = 1000;	// 1 SEC

        /// <summary>
        /// Element name that Init requires for the request node.
        /// </summary>
        protected string m_RootXmlName;
        protected string m_PrnCmdName;
        protected string[] m_AttrNames;
        protected string[] m_DefaultAttrValues;
        /// <summary>
        /// Current values indexed by position; the length is MaxCount, or the Head count when no
        /// MaxCount line came first.
        /// </summary>
        protected string[] m_AttrValues;
        protected ITransformValue[] m_TransformValues;
        /// <summary>
        /// Marks positions whose repeated values are combined with a bitwise OR instead of
        /// replaced.
        /// </summary>
        protected bool[] m_OrValues;
        protected ReqRspCode m_Code;
        protected int m_MinDataCount = -1;	// No minimun
        protected int m_MaxDataCount = -1;	// No maximum
        protected int m_TimeOutThermo;
        protected int m_TimeOutMatrix;
        protected string m_ItemTimeOutThermoDef;
        protected string m_ItemTimeOutMatrixDef;
        /// <summary>
        /// Minimum number of value fields in the message; positions not filled are sent as empty
        /// fields.
        /// </summary>
        protected int m_SendDataCount;
        /// <summary>
        /// Number of values FillMessage writes; Init sets it to at least MinCount.
        /// </summary>
        protected int m_CurDataCount;
        /// <summary>
        /// True for items built from a request code and false for items built from a descriptor
        /// string.
        /// </summary>
        protected readonly bool m_bRootRequest;
        /// <summary>
        /// Values from a parent item, copied in through the GetRootValue map in ClearValues.
        /// </summary>
        protected string[] m_RootDataValues;
        protected string m_GetRootValuesMap;

        /// <summary>
        /// Reads pick the matrix or thermal value by the configured printer type; writes set both.
        /// </summary>
        protected int TimeOut
        {
            get
            {
                if (PrinterConfig.PrinterType == PrinterConfig.ePrinterType.Matrix)
                    return m_TimeOutMatrix;
                return m_TimeOutThermo;
            }
            set
            {
                m_TimeOutMatrix = value;
                m_TimeOutThermo = value;
            }
        }

        protected string ItemTimeOutDef
        {
            get
            {
                if (PrinterConfig.PrinterType == PrinterConfig.ePrinterType.Matrix)
                    return m_ItemTimeOutMatrixDef;
                return m_ItemTimeOutThermoDef;
            }
            set
            {
                m_ItemTimeOutMatrixDef = value;
                m_ItemTimeOutThermoDef = value;
            }
        }

        public SimpleReqItemRoot(ReqRspCode f_Code)
        {
            m_Code = f_Code;
            m_PrnCmdName = CommandInfo.GetPrnCmdName(f_Code);
            m_RootXmlName = CommandInfo.GetRequestName(f_Code, eReqRspQstType.Request);
            // The default is set before the config file is read, so TimeOut lines can replace it.
            TimeOut = c_PacketTimeOut;
            m_AttrNames = null;
            m_AttrValues = null;
            m_bRootRequest = true;
            m_DefaultAttrValues = null;
            m_ItemTimeOutThermoDef = null;
            m_ItemTimeOutMatrixDef = null;
            ProcessDataFile(CommandInfo.GetRequestName(f_Code, eReqRspQstType.None));
        }

        /// <summary>
        /// The descriptor is "xmlName:code" or "xmlName:code:file". Example: "Line:12" reads the
        /// file named by GetRequestName for code 12 plus "\Line", "Line:12:Other" reads Other, and
        /// "Line:12:" reads the GetRequestName file alone. A missing or non-numeric code makes the
        /// index or int.Parse throw.
        /// </summary>
        protected SimpleReqItemRoot(string f_ReqDescriptor, string[] f_RootData)
        {
            m_RootDataValues = f_RootData;
            string[] ary = f_ReqDescriptor.Split(':');
            m_Code = (ReqRspCode)int.Parse(ary[1]);
            m_PrnCmdName = CommandInfo.GetPrnCmdName(m_Code);
            m_RootXmlName = ary[0];
            TimeOut = c_PacketTimeOut;
            m_AttrNames = null;
            m_AttrValues = null;
            m_bRootRequest = false;
            m_DefaultAttrValues = null;
            m_ItemTimeOutThermoDef = null;
            m_ItemTimeOutMatrixDef = null;
            string strFileName = CommandInfo.GetRequestName(m_Code, eReqRspQstType.None);
            if (ary.Length > 2)
            {
                if(ary[2].Length > 0) strFileName = ary[2];
            }
            else
            {
                strFileName = strFileName + "\\" + ary[0];
            }
            ProcessDataFile(strFileName);
        }

        private void ProcessDataFile(string f_FileName)
        {
            CConfigFile configFile = new CConfigFile();
            try
            {
                // If the file does not open, no line is applied and the item keeps its constructor
                // defaults, including no Head names.
                if (configFile.OpenFile("Req\\" + f_FileName) == eFileRetVal.AllOk)
                {
                    string[] aryConfigLines;
                    configFile.ReadWholeArray(out aryConfigLines);
                    // Lines are applied in file order, and later lines rely on state set by
                    // earlier ones; each line's result is ignored here.
                    foreach (string strLine in aryConfigLines)
                        ProcessConfigLine(strLine);
                }
            }
            finally
            {
                configFile.Close();
                configFile.Dispose();
            }
        }

        /// <summary>
        /// Sized from m_AttrNames and MaxCount, whichever is larger, so the "Head" line must come
        /// before any transformation line.
        /// </summary>
        protected bool SetTransformation(int f_nPos, ITransformValue f_TransformClass)
        {
            if (m_TransformValues == null)
                m_TransformValues = new ITransformValue[Math.Max(m_AttrNames.Length, m_MaxDataCount)];
            // The array is created once, on the first transformation line, so later MaxCount or
            // Head lines do not resize it.
            m_TransformValues[f_nPos] = f_TransformClass;
            return true;
        }

        protected virtual bool ProcessConfigLine(string f_ConfigLine)
        {
            // Lines are key=value; a line with no '=' or with more than one goes whole to
            // ProcessConfigValue.
            string[] Data = f_ConfigLine.Split('=');
            if (Data.Length != 2)
                return ProcessConfigValue(Data);
            int nPos = -1;
            // Keys like "Subst3" carry the position in the key itself, so "Subst3=..." sets a
            // substitution at position 3; a non-numeric suffix rejects the line.
            if(Data[0].StartsWith("Subst"))
            {
                try {nPos = int.Parse(Data[0].Substring(5));}
                catch { return false; }
                Data[0] = "Subst";
            }
            string[] subData;
            int nSubPos, nKey;
            switch (Data[0])
            {
                case "MinCount":
                    try {m_MinDataCount = int.Parse(Data[1]);}
                    catch { m_MinDataCount = -1; return false; }
                    break;

                case "MaxCount":
                    try
                    {
                        m_MaxDataCount = int.Parse(Data[1]);
                        // MaxCount also allocates a new value array, replacing any array made by
                        // an earlier Head line.
                        m_AttrValues = new string[m_MaxDataCount];
                    }
                    catch { m_MaxDataCount = -1; return false; }
                    break;

                case "SendCount":
                    try {m_SendDataCount = int.Parse(Data[1]);}
                    catch { m_SendDataCount = -1; return false; }
                    break;

                case "Head":
                    m_AttrNames = Data[1].Split('\t');
                    // Counts not yet set default to the number of Head names. Example:
                    // Head=A\tB\tC alone gives MinCount 3, MaxCount 3 and three value slots.
                    if(m_MinDataCount < 0) m_MinDataCount = m_AttrNames.Length;
                    if(m_MaxDataCount < 0) m_MaxDataCount = m_AttrNames.Length;
					if(m_AttrValues == null) m_AttrValues = new string[m_MaxDataCount];
                    break;

                case "Default":
                    m_DefaultAttrValues = Data[1].Split('\t');
                    break;
					
				case "TimeOut":
					// TimeOut sets both printer types, while TimeOutT and TimeOutM set one each; a
					// bad number restores the one-second default.
					try {TimeOut = int.Parse(Data[1]);}
                    catch { TimeOut = c_PacketTimeOut; return false; }
                    break;
					
				case "TimeOutT":
					try {m_TimeOutThermo = int.Parse(Data[1]);}
                    catch { m_TimeOutThermo = c_PacketTimeOut; return false; }
                    break;
					
				case "TimeOutM":
					try {m_TimeOutMatrix = int.Parse(Data[1]);}
                    catch { m_TimeOutMatrix = c_PacketTimeOut; return false; }
                    break;
					
                case "ItemTimeOut":
					// Holds the form "a-b:k", which ReqTimeOut reads.
					ItemTimeOutDef = Data[1];
                    break;
					
                case "ItemTimeOutT":
					m_ItemTimeOutThermoDef = Data[1];
                    break;
					
                case "ItemTimeOutM":
					m_ItemTimeOutMatrixDef = Data[1];
                    break;

                case "Subst":
                    // Substitution positions may reach up to MaxCount, beyond the Head names.
                    if (nPos < 0 || nPos >= m_MaxDataCount) return false;
                    return SetTransformation(nPos,
                        new SubstituteValue(Data[1], SubstituteValue.eSubstType.UnknownNull));

                case "GetRootValue":
                    m_GetRootValuesMap = Data[1];
                    break;

                case "DataDef":
                    subData = Data[1].Split('\t');
                    try
                    {
                        // The DataDef value is a position, a tab, a string for
                        // DataDefinedTransform, a tab and a numeric key; the transform reads other
                        // values back through this object as its IDataSrc.
                        nSubPos = int.Parse(subData[0]);
                        nKey = int.Parse(subData[2]);
                    }
                    catch
                    {
                        return false;
                    }
                    if (nSubPos < 0 || nSubPos >= m_AttrNames.Length) return false;
                    return SetTransformation(nSubPos, new DataDefinedTransform(subData[1], this, nKey));

                case "Date":
                case "DateAll":
                case "TimeLong":
                case "RawData":
                case "TimeShort":
                case "bool":
                case "int":
                case "hash":
                case "currency":
                case "string":
                case "OptionalStr":
                case "DisplayStr":
                case "NfPrintStr":
                case "DescString":
                case "GroupValue":
                case "Or":
                    // For these type keys the value is the position, which must name an existing
                    // Head entry.
                    try { nPos = int.Parse(Data[1]); }
                    catch { nPos = -1; return false; }
                    if (nPos < 0 || nPos >= m_AttrNames.Length) return false;
                    switch (Data[0])
                    {
                        case "Date":
                            return SetTransformation(nPos, new TransformTime(TransformTime.eFormat.DateOnly));

                        case "DateAll":
                            return SetTransformation(nPos, new TransformTime(TransformTime.eFormat.DateAll));

                        case "TimeLong":
                            return SetTransformation(nPos, new TransformTime(TransformTime.eFormat.LongTime));

                        case "TimeShort":
                            return SetTransformation(nPos, new TransformTime(TransformTime.eFormat.ShortTime));

                        case "RawData":
                            return SetTransformation(nPos, new TransformRawData());

                        case "Or":
                            if (m_OrValues == null)
                            {
                                // Created on the first Or line with MaxCount entries, all false.
                                m_OrValues = new bool[m_MaxDataCount];
                                for (int i = 0; i < m_MaxDataCount; i++)
                                    m_OrValues[i] = false;
                            }
                            m_OrValues[nPos] = true;
                            break;

                        case "bool":
                            return SetTransformation(nPos, new TransformNumStr(TransformNumStr.eType.Bool));

                        case "int":
                        case "currency":
                            return SetTransformation(nPos, new TransformNumStr(TransformNumStr.eType.Number));
                        case "hash":
                            return SetTransformation(nPos, new TransformNumStr(TransformNumStr.eType.Hash));
                        case "OptionalStr":
                            return SetTransformation(nPos, new TransformNumStr(TransformNumStr.eType.OptionalStr));
                        case "DisplayStr":
                            return SetTransformation(nPos, new TransformNumStr(TransformNumStr.eType.DisplayStr));
                        case "NfPrintStr":
                            return SetTransformation(nPos, new TransformNumStr(TransformNumStr.eType.NfPrintStr));
                        case "DescString":
                            return SetTransformation(nPos, new TransformNumStr(TransformNumStr.eType.DescString));
                        case "GroupValue":
                            return SetTransformation(nPos, new TransformNumStr(TransformNumStr.eType.GroupValue));
                        case "string":
                            return SetTransformation(nPos, new TransformNumStr(TransformNumStr.eType.GroupValue));
                        default:
                            return ProcessConfigValue(Data);
                    }
                    // Only Or reaches here, and the line counts as handled.
                    break;

                default:
                    return ProcessConfigValue(Data);
            }
            return true;
        }

        protected virtual bool ProcessConfigValue(string[] Data)
        {
            // Hook for subclass keys; returning false marks the line as unknown.
            return false;
        }

        public virtual void Dispose()
        {
            // Drops the values and definitions and resets the code to None; m_OrValues and the
            // timeout definitions are left as they are.
            m_Code = ReqRspCode.None;
            m_RootXmlName = null;
            m_AttrValues = null;
            m_PrnCmdName = null;
            m_AttrNames = null;
            m_TransformValues = null;
            m_DefaultAttrValues = null;
        }

        public virtual bool HasChildren
        {
            get {return false;}
        }

        public virtual bool RootRequest
        {
            get { return m_bRootRequest; }
        }

        public virtual bool FillMessage(out string Message)
        {
            StringBuilder sBuilder = new StringBuilder(250);
            sBuilder.Append(m_PrnCmdName);
            sBuilder.Append(c_ItemSeparator);
            sBuilder.Append(c_FiscalPrnRqst);
            int i = 0;
            // Values are written up to m_CurDataCount, then empty fields pad the line to
            // SendCount. Example: command X, values 1 and 2, m_CurDataCount 2 and SendCount 4 give
            // "X\tREQ\t1\t2\t\t\n". A null value appends as an empty field.
            if (m_AttrValues != null && m_CurDataCount > 0)
            {
                for (; i < m_CurDataCount; i++)
                {
                    sBuilder.Append(c_ItemSeparator);
					sBuilder.Append(m_AttrValues[i]);
                }
            }
            for (; i < m_SendDataCount; i++)
                sBuilder.Append(c_ItemSeparator);
            sBuilder.Append(c_PacketTrailer);
            Message = sBuilder.ToString();
            return true;
        }

        public virtual ReqRspCode ReqCode
        {
            get { return m_Code; }
        }

        public virtual int ReqTimeOut
        {
            get
            {
                try
                {
					// ItemTimeOut "a-b:k" adds k times (value[a] - value[b] + 1) to TimeOut.
					// Example: "3-5:200" with 10 at position 3 and 7 at position 5 gives 200 * 4 =
					// 800 plus TimeOut. Any parse or index failure falls back to plain TimeOut.
					if (this.ItemTimeOutDef != null)
					{
						string[] sitoarr = this.ItemTimeOutDef.Split(':');
						string[] arr = sitoarr[0].Split('-');
						int max = int.Parse(arr[1]);
						int min = int.Parse(arr[0]);
						int x1 = int.Parse(m_AttrValues[max]);
						int x2 = int.Parse(m_AttrValues[min]);
						int k = int.Parse(sitoarr[1]);
						int ret = k * (x2 - x1 + 1);
						return ret + this.TimeOut;
					}
				}
                catch { }
                return TimeOut;
            }
        }

        protected virtual int FindItemName(string f_ItemName)
        {
            // Returns the first matching Head position, or -1 when the name is unknown or no Head
            // line was read.
            if (m_AttrNames == null) return -1;
            for (int i = 0; i < m_AttrNames.Length; i++)
                if (m_AttrNames[i].Equals(f_ItemName))
                    return i;
            return -1;
        }

        protected virtual void ClearValues()
        {
            if (m_AttrValues == null) return;
            int i = 0;
            // Defaults fill positions by index; an empty default means null, and positions past
            // the defaults are set to null.
            if (m_DefaultAttrValues != null)
            {
                int nMax = m_AttrValues.Length;
                if (m_DefaultAttrValues.Length < nMax)
                    nMax = m_DefaultAttrValues.Length;
                for (; i < nMax; i++)
                {
                    if (m_DefaultAttrValues[i] == "")
                        m_AttrValues[i] = null;
                    else
                        m_AttrValues[i] = m_DefaultAttrValues[i];
                }
            }
            for (; i < m_AttrValues.Length; i++)
                m_AttrValues[i] = null;
            // GetRootValue holds tab-separated "root,data" pairs, so "0,2\t1,4" copies root values
            // 0 and 1 into positions 2 and 4. Pairs that fail to parse or index are skipped
            // silently.
            if ((m_GetRootValuesMap != null) && (m_GetRootValuesMap != ""))
            {
                string[] rvmArr = m_GetRootValuesMap.Split('\t');
                foreach (string strMap in rvmArr)
                {
                    try
                    {
                        string[] map = strMap.Split(',');
                        int nRoot = int.Parse(map[0]);
                        int nData = int.Parse(map[1]);
                        m_AttrValues[nData] = m_RootDataValues[nRoot];
                    }
                    catch { }
                }    
            }
        }
      
        public virtual string GetDataValue(string f_ValueName)
        {
			if (m_AttrValues == null) return null;
            int nKey = FindItemName(f_ValueName);
            if(nKey < 0) return null;
            return m_AttrValues[nKey];
        }

        protected virtual void SetValue(int f_Pos, string f_Value, string f_XmlElementName)
        {
            if (f_Pos < 0)
                return;
            int nIndex;
            // Positions past the last Head name reuse that name's transformation and Or flag, so a
            // repeated last element shares one definition.
            if (f_Pos < m_AttrNames.Length)
                nIndex = f_Pos;
            else
                nIndex = m_AttrNames.Length - 1;
            // The transformation turns the XML text into its protocol form before it is stored.
            if (m_TransformValues != null && m_TransformValues[nIndex] != null)
                f_Value = m_TransformValues[nIndex].GetProtocolValue(f_Value, f_XmlElementName);

            try
            {
                // For an Or position that already holds a value, both values are parsed as
                // integers and ORed, so "3" then "4" stores "7". If either fails to parse, the new
                // value replaces the old one.
                if (m_OrValues != null && m_OrValues[nIndex] == true && m_AttrValues[f_Pos] != null)
                    f_Value = (int.Parse(m_AttrValues[f_Pos]) | int.Parse(f_Value)).ToString();
            }
            catch { }
            // The check runs after transformation, so it tests the text actually sent.
            TransformNumStr.TestIllegalCharacters(f_Value, f_XmlElementName);
            m_AttrValues[f_Pos] = f_Value;
        }

        public virtual void Init(XmlNode f_Node, IAddReqItem f_Retailer)
        {
            // The count and values are reset before the name check, so even a rejected node leaves
            // the item cleared.
            m_CurDataCount = m_MinDataCount;
            ClearValues();
            if (f_Node.Name != m_RootXmlName)
                throw new FiStoreException(
                    eFiStoreExceptErr.InvalidXmlRequest,
                    m_Code,
                    DeviceCode.FiscalPrinter,
                    eFiStoreExceptOperation.CheckRequestXmlElement,
                    f_Node.Name, m_RootXmlName);
            ProcessRootNode(f_Node, f_Retailer);
        }

        protected virtual void ProcessRootNode(XmlNode f_Node, IAddReqItem f_Retailer)
        {
            // Tracks the highest position filled so far; starting at -1 keeps the count at
            // MinCount for an empty request.
            int nLastItem = -1;
            foreach (XmlAttribute xAttr in f_Node.Attributes)
                ProcessRootAttr(xAttr, ref nLastItem);
            // Attributes are read before child nodes. With no children, a null node is passed so a
            // "#text" Head entry can be set to empty.
            if (f_Node.HasChildNodes)
                foreach (XmlNode xNode in f_Node)
                    ProcessChildNode(xNode, ref nLastItem, f_Retailer);
            else
                ProcessChildNode(null, ref nLastItem, f_Retailer);
			// The count becomes the highest filled position plus one when that exceeds MinCount.
			// Example: MinCount 2 and last position 4 give 5 values sent.
			nLastItem++;
			if (nLastItem > m_CurDataCount)
				m_CurDataCount = nLastItem;
        }

        protected abstract bool ProcessRootAttr(XmlNode f_Node, ref int f_nLastItem);

        protected abstract bool ProcessChildNode(XmlNode f_Node, ref int f_nLastItem, IAddReqItem f_Retailer);

        protected virtual bool ProcessDataNode(XmlNode f_Node, ref int f_nLastItem)
        {
            if (f_Node == null)
            {
                int nTextPos = FindItemName(@"#text");
                if (nTextPos < 0) return false;
                SetValue(nTextPos, "", @"#text");
                return true;
            }
			if (f_Node.Attributes != null)
			{// Know element nil, omited parameter
				// An xsi:nil="true" element is accepted but stores nothing, so its position keeps
				// its default. Attributes have no Attributes collection and skip this check.
				XmlAttribute nilAr = f_Node.Attributes["xsi:nil"];
				if (nilAr != null && nilAr.Value == "true")
					return true;
			}
            string nodeValue;
            int nPos = FindItemName(f_Node.Name);
			int cLastItem = f_nLastItem;
			// Only the last Head name may repeat, and each further occurrence takes the next slot.
			// Example: with Head A, B, Item, after B the first Item goes to slot 2 and the next
			// ones to slots 3 and 4, until the value array is full. If Item is an Or position,
			// repeats stay in its slot and are ORed.
			if (nPos + 1 == m_AttrNames.Length)
			{
				if (f_nLastItem >= nPos && (m_OrValues == null || m_OrValues[nPos] == false))
					nPos = f_nLastItem = f_nLastItem + 1;
				else
					f_nLastItem = nPos;
			}
			else if (nPos > f_nLastItem)
				f_nLastItem = nPos;
			
            if (GetNodeValue(nPos, f_nLastItem, f_Node, out nodeValue))
            {
                // Positions at or past the value array length are refused, which caps repeats at
                // the array size.
                if (m_AttrValues.Length > nPos && nPos >=0)
                {
                    SetValue(nPos, nodeValue, f_Node.Name);
                    return true;
                }
            }
			// We have problem, restore Last Items counts, dont change item counts
            f_nLastItem = cLastItem;
            return false;
        }

        protected abstract bool GetNodeValue(int f_nHederPos, int f_nDataPos, XmlNode f_Node, out string f_NodeValue);

        /// <summary>
        /// The ident string is tab-separated. Its first part is a mode number: 1 writes attributes,
        /// 2 writes elements, and any other value writes nothing. Optional "Head:a;b" parts rename
        /// the positions, and "Encapsule:X" wraps them in a new element. Without Head, the config's
        /// Head names are used.
        /// </summary>
        public virtual void AddResponseIdent(XmlNode f_Node, string f_Namespace, string f_IdentType)
        {
            if (m_AttrNames == null || m_AttrValues == null || f_IdentType == null) return;
            string[] IdentArray = f_IdentType.Split('\t');
            int[] Values = new int[IdentArray.Length];
            string[] Head = null;
            string Encapsule = null;
            for (int i = 0; i < Values.Length; i++)
            {
                try { Values[i] = int.Parse(IdentArray[i]); }
                catch { Values[i] = 0; }
                string[] ary = IdentArray[i].Split(':');
                if (ary.Length == 2)
                {
                    switch (ary[0])
                    {
                        case "Head":
                            Head = ary[1].Split(';');
                            break;
                        case "Encapsule":
                            Encapsule = ary[1];
                            break;
                    }
                }
            }
            if (Head == null) Head = m_AttrNames;
            if (Encapsule != null)
            {
                XmlNode newNode = f_Node.OwnerDocument.CreateElement(Encapsule, f_Namespace);
                f_Node.AppendChild(newNode);
                f_Node = newNode;
            }
            for (int i = 0; i < m_AttrValues.Length; i++)
            {
                int nHeadPos;
                // Only positions that hold a value and have a non-empty name are written. Example:
                // "1\tHead:;Total" skips position 0 and writes position 1 as the attribute Total.
                if (Head.Length > i && m_AttrValues[i] != null && Head[i] != null && Head[i] != "")
                {
                    nHeadPos = i;
                    // The clamp applies only when a Head override is longer than the config names.
                    if (i >= m_AttrNames.Length)
                        nHeadPos = m_AttrNames.Length - 1;
                    if (Values[0] == 1)
                    {
                        XmlAttribute newAttr = f_Node.OwnerDocument.CreateAttribute(Head[nHeadPos]);
                        // Output uses the transformation's XML form rather than the stored
                        // protocol text.
                        newAttr.Value = GetMyDataStr(i);
                        f_Node.Attributes.Append(newAttr);
                    }
                    else if (Values[0] == 2)
                    {
                        XmlNode newNode = f_Node.OwnerDocument.CreateElement(Head[nHeadPos], f_Namespace);
                        string strVal = GetMyDataStr(i);
                        if (strVal != null)
                            newNode.InnerText = strVal;
                        f_Node.AppendChild(newNode);
                    }
                }
            }
        }

        private string GetMyDataStr(int f_nDataPos)
        {
            // Without a transformation at that position, the stored text is returned unchanged.
            if (m_TransformValues == null || m_TransformValues[f_nDataPos] == null)
                return m_AttrValues[f_nDataPos];
            return m_TransformValues[f_nDataPos].GetXmlValue(m_AttrValues[f_nDataPos]);
        }

        /// <summary>
        /// Lets DataDefinedTransform read other positions of this item in their XML form; DataCount
        /// is 0 before any value array exists.
        /// </summary>
        string DataDefinedTransform.IDataSrc.GetDataStr(int f_nDataPos)
        {
            return GetMyDataStr(f_nDataPos);
        }

        int DataDefinedTransform.IDataSrc.DataCount
        {
            get { return m_AttrValues == null ? 0 : m_AttrValues.Length; }
        }
    }
}
