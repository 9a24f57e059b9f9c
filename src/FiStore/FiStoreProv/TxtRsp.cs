/*
 * Builds response XML text and error elements from templates that the static constructor reads
 * once from definition files. The ResponseXml, StateResponse and GetGrantedResponse definitions
 * are required, while the version-info fragment and the error list are optional and stay null when
 * missing. Each builder copies the response wrapper, fills its %Cmd% and %Dev% placeholders, fills
 * its own fragment's placeholders and inserts the fragment just before the first </Response>.
 * GetXmlErrorDesc builds an error element inside a caller's document, taking element names and
 * description templates from s_ResponseFormat and the texts from GetErrorDescTexts.
 */
using System;
using System.Xml;
using System.Reflection;
using Telbetec.Utils;
using Telbetec.FiStore.FiStoreProv;
using Telbetec.FiStore.FiStoreProv.RequestResponses;

namespace Telbetec.FiStore.FiStoreProv
{
	internal static class TxtRsp
	{
        internal static readonly string XmlRspTemplate;
        internal static readonly string XmlVersionInfo = null;
        internal static readonly string XmlGrantedVal;

		private static readonly string[] s_StateRspTemplate =  null;
		private static string[] s_ErrorDescList = null;
		private static ITransformValue s_ResponseFormat;

        static TxtRsp()
        {
            using (CConfigFile cfgFile = new CConfigFile())
			{
				int nIndex;

				if (cfgFile.OpenFile("Defs\\ResponseXml") != eFileRetVal.AllOk ||
					!cfgFile.ReadWholeStr(out XmlRspTemplate))
                {
                    throw new FiStoreException(eFiStoreExceptErr.InvalidCfg_DefinitionNotFound, null, eFiStoreExceptOperation.InternalDef, "ResponseXml");
                }
                cfgFile.Close();

				if (cfgFile.OpenFile("Defs\\StateResponse") != eFileRetVal.AllOk ||
					!cfgFile.ReadWholeArray(out s_StateRspTemplate))
                {
					throw new FiStoreException(eFiStoreExceptErr.InvalidCfg_DefinitionNotFound, null, eFiStoreExceptOperation.InternalDef, "StateResponse");
                }
				for (nIndex = 0; nIndex < s_StateRspTemplate.Length; nIndex++)
				{
					// Literal backslash-n and backslash-t pairs become real newline and tab
					// characters, so one line of the definition can hold a multi-line fragment.
					s_StateRspTemplate[nIndex] = s_StateRspTemplate[nIndex].Replace("\\n", "\n").Replace("\\t", "\t");
				}
				cfgFile.Close();

				if (cfgFile.OpenFile("Defs\\GetGrantedResponse") != eFileRetVal.AllOk ||
					!cfgFile.ReadWholeStr(out XmlGrantedVal))
                {
                    throw new FiStoreException(eFiStoreExceptErr.InvalidCfg_DefinitionNotFound, null, eFiStoreExceptOperation.InternalDef, "GetGrantedResponse");
                }
                cfgFile.Close();

				// If this definition is absent, XmlVersionInfo stays null and GetVersionInfo
				// returns null.
				if (cfgFile.OpenFile("Defs\\GetVersionInfoResponse") == eFileRetVal.AllOk)
				{
					cfgFile.ReadWholeStr(out XmlVersionInfo);
				}
				cfgFile.Close();

				// If this definition is absent, GetErrorDescTexts skips the lookup by code and
				// falls back to the exception and the enum name.
				if (cfgFile.OpenFile("Defs\\ErrorList") == eFileRetVal.AllOk)
				{
					cfgFile.ReadWholeArray(out s_ErrorDescList);
				}
				cfgFile.Close();

				// GetXmlErrorDesc looks up its element names, XPath templates and description
				// templates through this object by string key.
				s_ResponseFormat = new SubstituteValue("ResponseFormat", SubstituteValue.eSubstType.UnknownNull);
			}
        }

		internal static XmlNode GetXmlErrorDesc(
			int f_nErrorCode,
			Exception f_Except,
			int f_nErrorRootPos,
			int f_nErrorChildPos,
			XmlDocument f_SrcDocument)
		{
			string strNs;
			XmlNode node;
			XmlNode nodeChild;

			// The new elements take the namespace of the document's second child node, so the
			// document needs at least two child nodes.
			strNs = f_SrcDocument.ChildNodes[1].NamespaceURI;
			node = f_SrcDocument.CreateElement(s_ResponseFormat.GetXmlValue("RspRoot"), strNs);
			nodeChild = f_SrcDocument.CreateElement(s_ResponseFormat.GetXmlValue("ErrCode"), strNs);
			nodeChild.InnerText = f_nErrorCode.ToString();
			node.AppendChild(nodeChild);
			// Code 0 yields an element that holds only the code, with no description.
			if (f_nErrorCode == 0)
			{
				return node;
			}

			string strErrName;	string strErrExcpt;
			GetErrorDescTexts(f_nErrorCode, f_Except, out strErrName, out strErrExcpt);

			// Positions above 1 are clamped to 2 to form the lookup key, so root 3 with child 0
			// gives "2,0" and root 1 with child 5 gives "1,2". The actual positions are then put
			// into %1 and %2 of the template found.
			string strPath = f_nErrorRootPos.ToString();
			if (f_nErrorRootPos > 1)
				strPath = "2";
			if (f_nErrorChildPos > 1)
				strPath += ",2";
			else
				strPath += "," + f_nErrorChildPos.ToString();

			string errXpath = s_ResponseFormat.GetXmlValue(strPath);
			if (errXpath != null)
				errXpath = errXpath.Replace("%1", f_nErrorRootPos.ToString()).Replace("%2", f_nErrorChildPos.ToString());

			// The key has one letter per available part: N or - for the name, P or - for the path,
			// and T or - for the text. For example, a name and text without a path gives "N-T".
			string strPathDesc = "N";
			if (strErrName == null || strErrName.Length == 0)
				strPathDesc = "-";
			if (errXpath == null || errXpath.Length == 0)
				strPathDesc += "-";
			else
				strPathDesc += "P";
			if (strErrExcpt == null || strErrExcpt.Length == 0)
				strPathDesc += "-";
			else
				strPathDesc += "T";

			string strDescTmpl = s_ResponseFormat.GetXmlValue(strPathDesc);
			// A null part makes Replace drop its placeholder, and the ErrDesc element is added
			// only when the filled template is non-empty.
			if (strDescTmpl != null)
				strDescTmpl = strDescTmpl.Replace("%1", strErrName).Replace("%2", errXpath).Replace("%3", strErrExcpt);
			if (strDescTmpl != null && strDescTmpl.Length > 0)
			{
				nodeChild = f_SrcDocument.CreateElement(s_ResponseFormat.GetXmlValue("ErrDesc"), strNs);
				nodeChild.InnerText = strDescTmpl;
				node.AppendChild(nodeChild);
			}

			return node;
		}

		/// <summary>
		/// A FiStoreException supplies its own name and message. Otherwise the error list line
		/// whose first tab field equals the code padded to three digits is used (7 becomes "007");
		/// its second field is the name, and the text is the exception message or the third field.
		/// A matching line with fewer than two fields stops the search.
		/// </summary>
		private static bool GetErrorDescTexts(int f_nErrorCode, Exception f_Except, out string f_ErrorName, out string f_ErrorDesc)
		{
			string strCode;
			string[] lineItems;
			eFiStoreExceptErr eErrCode;

			FiStoreException excpt = f_Except as FiStoreException;
			if (excpt != null)
			{
				f_ErrorName = excpt.ErrorName;
				f_ErrorDesc = excpt.Message;
				return true;
			}

			if (s_ErrorDescList != null)
			{
				strCode = f_nErrorCode.ToString("D3");
				foreach (string errdef in s_ErrorDescList)
				{
					lineItems = errdef.Split('\t');
					if (lineItems[0].Equals(strCode))
					{
						if (lineItems.Length < 2)
							break;

						f_ErrorName = lineItems[1];

						if (f_Except != null)
						{
							f_ErrorDesc = f_Except.Message;
							if (excpt == null && f_Except.InnerException != null)
								f_ErrorDesc += "\n{" + f_Except.InnerException.Message + "}";
						}
						else if (lineItems.Length > 2)
						{
							f_ErrorDesc = lineItems[2].Replace("\\n", "\n");
						}
						else
							f_ErrorDesc = null;

						return true;
					}
				}
			}

			if (f_nErrorCode > 0)
			{
				eErrCode = (eFiStoreExceptErr)f_nErrorCode;
				// Enum ToString returns plain digits for an undefined value, so a differing string
				// means the code has a named member.
				if (!eErrCode.ToString().Equals(f_nErrorCode.ToString()))
					f_ErrorName = eErrCode.ToString();
				else if (f_Except != null)
					f_ErrorName = f_Except.GetType().FullName;
				else
					f_ErrorName = null;

				if (f_Except != null)
				{
					f_ErrorDesc = f_Except.Message;
					if (excpt == null && f_Except.InnerException != null)
						f_ErrorDesc += "\n{" + f_Except.InnerException.Message + "}";
				}
				else
					f_ErrorDesc = null;

				if (f_ErrorDesc != null || f_ErrorName != null)
				{
					return true;
				}
			}

			// When nothing yields a name or a text, both outputs are null and the method returns
			// false.
			f_ErrorName = null;
			f_ErrorDesc = null;
			return false;
		}

		/// <summary>
		/// The state's integer value indexes the state fragments, so a state without its own line
		/// in StateResponse throws. Only Busy fills %CurItem% and %ItemCount%.
		/// </summary>
		internal static string GetStateResponse(eStateResponse f_State, int f_nCurrentItem, int f_nItemCount, DeviceCode f_DevCode)
		{
			int nStateIndex = (int)f_State;

			string sendStr = XmlRspTemplate;
			string xmlItem = s_StateRspTemplate[nStateIndex];
			sendStr = sendStr.Replace("%Cmd%",CommandInfo.GetCommandName(ReqRspCode.PrinterState));
			sendStr = sendStr.Replace("%Dev%", f_DevCode.ToString());
			if (f_State == eStateResponse.Busy)
			{
				xmlItem = xmlItem.Replace("%CurItem%", f_nCurrentItem.ToString());
				xmlItem = xmlItem.Replace("%ItemCount%", f_nItemCount.ToString());
			}

			//insert template in xml string
			nStateIndex = sendStr.IndexOf(@"</Response>");
			// A wrapper without </Response> makes the method return null.
			if (nStateIndex < 0)
				return null;
			sendStr = sendStr.Insert(nStateIndex, xmlItem + "\n");

			return sendStr;
		}

		/// <summary>
		/// Fills %PosId% and %OperatorId% in the granted fragment and inserts it into the wrapper
		/// like GetStateResponse does.
		/// </summary>
		internal static string GetGrantedResponse(string f_PosId, string f_OperatorId, DeviceCode f_DevCode)
		{
			string sendStr = XmlRspTemplate;
			string xmlItem = XmlGrantedVal;
			sendStr = sendStr.Replace("%Cmd%", CommandInfo.GetCommandName(ReqRspCode.GetGranted));
			sendStr = sendStr.Replace("%Dev%", f_DevCode.ToString());
			xmlItem = xmlItem.Replace("%PosId%", f_PosId);
			xmlItem = xmlItem.Replace("%OperatorId%", f_OperatorId);

			//insert template in xml string
			int nStateIndex = sendStr.IndexOf(@"</Response>");
			if (nStateIndex < 0)
				return null;
			sendStr = sendStr.Insert(nStateIndex, xmlItem + "\n");

			return sendStr;
		}

		/// <summary>
		/// Reads key=value lines from the "#" file, and each known key fills its %Key% placeholder.
		/// Lines that do not split into exactly two parts are skipped, as are unknown keys.
		/// </summary>
		internal static string GetVersionInfo()
		{
			using CConfigFile fileCert = new CConfigFile();
			if (fileCert.OpenFile("#") != eFileRetVal.AllOk)
				return null;

			string[] certLines;
			if (!fileCert.ReadWholeArray(out certLines))
				return null;

			string sendStr = XmlRspTemplate;
			string xmlItem = XmlVersionInfo;

			if (xmlItem == null)
				return null;

			sendStr = sendStr.Replace("%Cmd%", CommandInfo.GetCommandName(ReqRspCode.GetVersionInfo));
			sendStr = sendStr.Replace("%Dev%", DeviceCode.Controller.ToString());
			foreach (string certStr in certLines)
			{
				if (certStr == null || certStr == "")
					continue;

				string[] certInfo = certStr.Split('=');
				if (certInfo.Length != 2)
					continue;

				switch (certInfo[0])
				{
					case "Version":
						certInfo[1] = certInfo[1].Replace('_', '.');
						break;
					case "Date":
						// A three-part day.month.year value with its spaces removed is padded to
						// two, two and four digits and reordered as year-month-day. Any other
						// value is used as written.
						string[] dateVal = certInfo[1].Replace(" ", "").Split('.');
						if (dateVal.Length != 3)
							break;

						while (dateVal[0].Length < 2)
							dateVal[0] = "0" + dateVal[0];
						while (dateVal[1].Length < 2)
							dateVal[1] = "0" + dateVal[1];
						while (dateVal[2].Length < 4)
							dateVal[2] = "0" + dateVal[2];
						certInfo[1] = dateVal[2] + "-" + dateVal[1] + "-" + dateVal[0];
						break;
					case "Time":
						break;
					case "Type":
						break;
					default:
						continue;
				}

				xmlItem = xmlItem.Replace("%" + certInfo[0] + "%", certInfo[1]);
			}
			// %DllVer% receives the version of the executing assembly.
			xmlItem = xmlItem.Replace("%DllVer%", Assembly.GetExecutingAssembly().GetName().Version.ToString());

			//insert template in xml string
			int nStateIndex = sendStr.IndexOf(@"</Response>");
			if (nStateIndex < 0)
				return null;
			sendStr = sendStr.Insert(nStateIndex, xmlItem + "\n");
		
			// Any % still left means a placeholder was not filled, for example when the file has
			// no Time line, so the whole result is discarded as null.
			nStateIndex = sendStr.IndexOf("%");
			if (nStateIndex >= 0)
				return null;

			return sendStr;
		}
    }
}
