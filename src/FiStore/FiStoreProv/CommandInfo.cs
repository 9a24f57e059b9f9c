/*
 * Loads a command table and naming settings once, in the static constructor, and answers lookups
 * between numeric command codes and the text names used in request XML, responses and printer
 * commands. Each valid Defs row fills the same index in five parallel arrays. Every lookup scans
 * the first s_nCmdsCount entries for a match in one array and returns the value at that index from
 * another. Cfg settings decide whether request and response names carry suffixes; GetRequestCode
 * strips them and GetRequestName appends them. GetRequestParams pulls the Command and Device
 * elements off an incoming Request document and hands back the data elements that follow them.
 */
using System;
using System.Text;
using System.Xml;

namespace Telbetec.FiStore.FiStoreProv
{
    /// <summary> Respond command and device Code.</summary>
    internal static class CommandInfo
    {
        #region Request/Response
        /// <summary>
        /// Command names from the second field of each Defs row, index-aligned with s_rgId and the
        /// other per-row arrays.
        /// </summary>
        private static readonly string[] s_rgCmndName;
        /// <summary>
        /// Command codes from the first field of each row; every reverse lookup matches on this
        /// array.
        /// </summary>
        private static readonly ReqRspCode[] s_rgId; 

        private const string s_Command = "Command";
        private const string s_Device = "Device";
        #endregion //Request/Response

        #region Naming

        /// <summary>
        /// Request element base names from the third field, before the Cfg suffixes are added.
        /// </summary>
        private static readonly string[] s_rgReqName;
        /// <summary>
        /// Printer command names from the fourth field, returned by GetPrnCmdName.
        /// </summary>
        private static readonly string[] s_rgPrnCmd;

        /// <summary>
        /// Request/response type text from the fifth field, returned by GetReqRspType.
        /// </summary>
        private static readonly string[] s_rgReqRspType;

        /// <summary>
        /// Number of rows actually parsed. The arrays are sized to every Defs line, so only entries
        /// below this count hold data.
        /// </summary>
        private static readonly int s_nCmdsCount;

        /// <summary>
        /// Field initializers run before the static constructor body, so these defaults hold only
        /// when Cfg does not override them or cannot be read.
        /// </summary>
        private static readonly bool s_bUseReqRespSufix = true;

        private static readonly string s_ReqSufix = "Req";
        private static readonly string s_RspSufix = "Rsp"; 

        #endregion //Naming

        private static readonly string s_Request = "Request";

        /// <summary>
        /// Stays null unless Cfg gives a codepage setting.
        /// </summary>
        private static readonly Encoding s_DefaultCodePage; 

        static CommandInfo ()
        {
            // Any exception from reading or parsing either file is swallowed, and whatever was
            // assigned up to then stays. If Defs fails, the arrays stay null, which is why every
            // lookup checks them first.
            try
            {
                // Load definitions
                Utils.CConfigFile configFile = new Utils.CConfigFile();
                configFile.OpenFile("Defs\\Defs");
                string [] rgData;
                configFile.ReadWholeArray(out rgData);
                configFile.Close();

                s_rgCmndName = new string[rgData.Length];
                s_rgId = new ReqRspCode[rgData.Length];
                s_rgReqName = new string[rgData.Length];
                s_rgPrnCmd = new string[rgData.Length];
                s_rgReqRspType = new string[rgData.Length];

                string[] rgKeys;
                int nCmdsCount = 0;

                for (int j = 0; j < rgData.Length; j++)
                {
                    rgKeys = rgData[j].Split(new char[] { '|' });
                    // A row needs exactly five '|' separated fields: code, command name, request
                    // name, printer command and type. Other lines, such as blank ones, are skipped
                    // without taking a slot.
                    if (rgKeys.Length != 5)
                    {
                        continue;
                    }
                    // int.Parse runs before any array write, so a non-numeric code drops the row
                    // and nCmdsCount does not advance, which keeps the arrays packed. E.g. rows
                    // 'x|A|B|C|D' then '7|Sale|SaleIt|S|T' put code 7 at index 0.
                    try
                    {
                        s_rgId[nCmdsCount] = (ReqRspCode)int.Parse(rgKeys[0]);
                        s_rgCmndName[nCmdsCount] = rgKeys[1];
                        s_rgReqName[nCmdsCount] = rgKeys[2];
                        s_rgPrnCmd[nCmdsCount] = rgKeys[3];
                        s_rgReqRspType[nCmdsCount] = rgKeys[4];
                        nCmdsCount++;
                    }
                    catch  // Can't convert commnd code to int
                    {
                    }
                }
                s_nCmdsCount = nCmdsCount;

                // Cfg holds key=value lines. Keys are compared case-insensitively, and values are
                // used as written.
                configFile.OpenFile("Defs\\Cfg");
                configFile.ReadWholeArray(out rgData);
                configFile.Close();

                foreach (string kData in rgData)
                {
                    string[] rgKey = kData.Split(new char[] { '=' });

                    switch (rgKey[0].ToLower())
                    {
                        case "usereqrspsufix":
                            // Any positive integer enables suffixes; 0 or a negative value
                            // disables them.
                            s_bUseReqRespSufix = int.Parse(rgKey[1]) > 0;
                            break;
                        case "reqsufix":
                            s_ReqSufix = rgKey[1];
                            break;
                        case "rspsufix":
                            s_RspSufix = rgKey[1];
                            break;
                        case "codepage":
                            // The value is passed to Encoding.GetEncoding as an encoding name.
                            s_DefaultCodePage = Encoding.GetEncoding(rgKey[1]);
                            break;
                    }
                }
            }
            catch
            {
            }
        }

        #region Properties
        /// <summary>
        /// Encoding named by the Cfg codepage setting, or null when none was configured.
        /// </summary>
        public static Encoding FLayerEnc
        {
            get { return CommandInfo.s_DefaultCodePage; }
        }
        #endregion //Properties

        /// <summary> Convert command string to internal code.</summary>
        /// <param name="f_StrCommand">Command text.</param>
        /// <returns>This Command Code.</returns>
        public static ReqRspCode GetCommandCode(string f_StrCommand)
        {
            if (s_rgCmndName == null || s_rgId == null)
                return ReqRspCode.None;
            if (f_StrCommand == null || f_StrCommand == "")
                return ReqRspCode.None;
            // A linear, case-sensitive scan in which the first row with this name wins if names
            // repeat.
            for (int nCount = 0; nCount < CommandInfo.s_nCmdsCount; nCount++)
            {
                if (f_StrCommand.Equals(s_rgCmndName[nCount]))
                {
                    if (s_rgId.Length <= nCount)
                    {
                        break;
                    }
                    return s_rgId[nCount];
                }
            }
            return ReqRspCode.None;
        }

        /// <summary> Convert device string to internal code.</summary>
        /// <param name="f_StrDevice">Device text.</param>
        /// <returns>This Device Code.</returns>
        public static DeviceCode GetDeviceCode(string f_StrDevice)
        {
            if (f_StrDevice == null || f_StrDevice == "")
                return DeviceCode.Unknown;
            
            // Matching is exact and case-sensitive, so e.g. 'fiscalprinter' gives Unknown.
            switch (f_StrDevice)
            {
                case "Controller":
                    return DeviceCode.Controller;
                case "FiscalPrinter":
                    return DeviceCode.FiscalPrinter;
                case "ActivityLog":
                    return DeviceCode.ActivityLog;
                case "CustomerLineDisplay":
                    return DeviceCode.CustomerLineDisplay;
                case "ElectronicJournal":
                    return DeviceCode.ElectronicJournal;
                case "FiscalMemory":
                    return DeviceCode.FiscalMemory;
                default:
                    return DeviceCode.Unknown;
            }
        }

        /// <summary> Covert command code to string description.</summary>
        /// <param name="f_Command">Command code value.</param>
        /// <returns>This command name.</returns>
        public static string GetCommandName(ReqRspCode f_Command)
        {
            if (s_rgCmndName == null || s_rgId == null)
                return null;
            // Returns the name from the first row that carries this code, or null when the code is
            // absent or Defs was not loaded.
            for (int nCount = 0; nCount < CommandInfo.s_nCmdsCount; nCount++)
            {
                if (s_rgId[nCount] == f_Command)
                {
                    if (s_rgCmndName.Length <= nCount)
                        break;
                    return s_rgCmndName[nCount];
                }
            }
            return null;
        }

        /// <summary>
        /// Same scan as GetCommandName, but it returns the row's fifth field.
        /// </summary>
        public static string GetReqRspType(ReqRspCode f_Command)
        {
            if (s_rgReqRspType == null || s_rgId == null)
                return null;
            for (int nCount = 0; nCount < CommandInfo.s_nCmdsCount; nCount++)
            {
                if (s_rgId[nCount] == f_Command)
                {
                    if (s_rgReqRspType.Length <= nCount)
                        break;
                    return s_rgReqRspType[nCount];
                }
            }
            return null;
        }

        /// <summary> Convert request string to internal code.</summary>
        /// <param name="f_Name">Request text.</param>
        /// <param name="f_Type">Request type: "Request", "Response"</param>
        /// <returns>These Request Code.</returns>
        public static ReqRspCode GetRequestCode(string f_Name, eReqRspQstType f_Type)
        {
            if (s_rgReqName == null || s_rgId == null)
                return ReqRspCode.None;
            if (f_Name == null || f_Name == "")
                return ReqRspCode.None;
            // Types other than Request and Response match the name as given, with no suffix
            // handling.
            switch (f_Type)
            {
                case eReqRspQstType.Request:
                    // While suffixes are used, a non-empty one is mandatory: e.g. with "Req",
                    // "PrintReq" matches "Print" and "Print" alone returns None.
                    if (s_bUseReqRespSufix && s_ReqSufix != null && s_ReqSufix != "")
                    {
                        if (!(f_Name.EndsWith(s_ReqSufix)))
                            return ReqRspCode.None;
                        f_Name = f_Name.Substring(0, f_Name.Length - s_ReqSufix.Length);
                    }
                    break;
                case eReqRspQstType.Response:
                    if (s_bUseReqRespSufix && s_RspSufix != null && s_RspSufix != "")
                    {
                        if (!(f_Name.EndsWith(s_RspSufix)))
                            return ReqRspCode.None;
                        f_Name = f_Name.Substring(0, f_Name.Length - s_RspSufix.Length);
                    }
                    break;
            }
            // The base name, stripped of any suffix, is matched exactly against the third Defs
            // field.
            for (int nCount = 0; nCount < CommandInfo.s_nCmdsCount; nCount++)
            {
                if (f_Name.Equals(s_rgReqName[nCount]))
                {
                    if (s_rgId.Length <= nCount)
                        break;
                    return s_rgId[nCount];
                }
            }
            return ReqRspCode.None;
        } // GetRequestCode()

        public static string GetRequestName(ReqRspCode f_Code, eReqRspQstType f_Type)
        {
            if (s_rgReqName == null || s_rgId == null || f_Code == ReqRspCode.None)
                return null;

            for (int nCount = 0; nCount < CommandInfo.s_nCmdsCount; nCount++)
            {
                if (s_rgId[nCount] == f_Code)
                {
                    if (s_rgReqName.Length <= nCount)
                        break;
                    // Suffixes are appended only when enabled, and GetRequestCode strips them only
                    // then, so names round trip either way.
                    if (s_bUseReqRespSufix)
                    {
                        // A type other than Request or Response falls through to the bare name.
                        switch (f_Type)
                        {
                            case eReqRspQstType.Request:
                                return s_rgReqName[nCount] + s_ReqSufix;
                            case eReqRspQstType.Response:
                                return s_rgReqName[nCount] + s_RspSufix;
                        }
                    }
                    return s_rgReqName[nCount];
                }
            }
            return null;
        } // GetRequestName()

        /// <summary>
        /// Looks up the fourth Defs field by code; None and unknown codes give null.
        /// </summary>
        public static string GetPrnCmdName(ReqRspCode f_Code)
        {
            if (s_rgPrnCmd == null || s_rgId == null || f_Code == ReqRspCode.None)
                return null;

            for (int nCount = 0; nCount < CommandInfo.s_nCmdsCount; nCount++)
            {
                if (s_rgId[nCount] == f_Code)
                {
                    if (s_rgPrnCmd.Length <= nCount)
                        break;
                    return s_rgPrnCmd[nCount];
                }
            }
            return null;
        } // GetPrnCmdName()


        public static void GetRequestParams(XmlDocument f_ReqXml, out string f_Command, out string f_Device, out XmlNodeList f_NodeList)
        {
            // The out values are cleared first so they are defined on every path, including the
            // throws below.
            f_Command = null;
            f_Device = null;
            f_NodeList = null;


            XmlNode ndeElements = f_ReqXml.DocumentElement;

            if (ndeElements == null)
            {
                throw new FiStoreException(eFiStoreExceptErr.User_MissingBasicElements, null,
                    eFiStoreExceptOperation.ProcessInputXml);
            }

            // The root must be named Request and must have at least two child nodes, room for
            // Command and Device.
            if (ndeElements.Name != s_Request)
            {
                throw new FiStoreException(eFiStoreExceptErr.User_RequestParamNameUnknown, null,
                    eFiStoreExceptOperation.ProcessInputXml, ndeElements.Name);
            }

            XmlNodeList objChildNList = ndeElements.ChildNodes;

            if (objChildNList == null || objChildNList.Count < 2)
            {
                throw new FiStoreException(eFiStoreExceptErr.User_MissingBasicElements, null,
                    eFiStoreExceptOperation.ProcessInputXml);
            }

            // ChildNodes is a live list, so removing the first child moves the next one to index
            // 0. The loop therefore consumes leading Command and Device elements in any order and
            // stops at the first other node. The caller's document is changed, because those
            // elements are removed, and a repeated Command or Device overwrites the earlier value.
            bool bDataFound = false;
            while (!bDataFound && objChildNList.Count > 0)
            {
                switch (objChildNList[0].Name)
	            {
    	            case s_Command:
                        f_Command = objChildNList[0].InnerText.Trim();
                        objChildNList[0].ParentNode.RemoveChild(objChildNList[0]);
                        break;
    	            case s_Device:
                        f_Device = objChildNList[0].InnerText.Trim();
                        objChildNList[0].ParentNode.RemoveChild(objChildNList[0]);
                        break;
    	            default:
                        // The remaining children, starting at this node, are returned as the data
                        // list. If only Command and Device were present, the list stays null.
                        f_NodeList = objChildNList;
                        bDataFound = true;
                        break;
                }
            }

            // When both are missing, the basic-elements error is raised. Otherwise the missing
            // element is named, with Device checked before Command.
            if (f_Device == null)
            {
                if (f_Command == null)
                    throw new FiStoreException(eFiStoreExceptErr.User_MissingBasicElements, null,
                        eFiStoreExceptOperation.ProcessInputXml);
                throw new FiStoreException(eFiStoreExceptErr.User_MissingDeviceElement, null,
                    eFiStoreExceptOperation.ProcessInputXml);
            }

            if (f_Command == null)
                throw new FiStoreException(eFiStoreExceptErr.User_MissingCommandElement, null,
                    eFiStoreExceptOperation.ProcessInputXml);

        } // GetRequestParams()
	}

}
