using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using Telbetec.Utils;
using Telbetec.FiStore.FiStoreProv.RequestResponses;


namespace Telbetec.FiStore.FiStoreProv
{
	/// <summary>
	/// Validates xml with XSD.
	/// </summary>
	internal class XmlValidator
	{
		/// <summary>Implements XML validation.</summary>
		private sealed class XmlValidateError
		{
			private string m_ErrMsg;
			private int m_nErrorCount;
			private int m_nWarningCount;
			private bool m_bSchemaValidity = true;

			/// <summary>	Handles XML Schema validation events.</summary>
			///
			/// <param name="f_Sender"> The sender. </param>
			/// <param name="f_Args">	The args. </param>
			public void EventHandler(object f_Sender, ValidationEventArgs f_Args)
			{
				m_bSchemaValidity = false;

				string strErrEx = f_Args.Message;
				switch (f_Args.Severity)
				{
					case XmlSeverityType.Error:
						m_nErrorCount++;
						break;
					case XmlSeverityType.Warning:
						m_nWarningCount++;
						strErrEx += " (W)";
						break;
				}
				XmlSchemaValidationException xmlEx = f_Args.Exception as XmlSchemaValidationException;
				if (xmlEx != null &&
					xmlEx.LineNumber > 0 &&
					xmlEx.LinePosition > 0)
				{
					strErrEx += String.Format(" (Riadok {0}, pozícia {1})", xmlEx.LineNumber, xmlEx.LinePosition);
				}
				if (m_ErrMsg == null)
				{
					m_ErrMsg = strErrEx;
				}
				else
				{
					m_ErrMsg += "\n" + strErrEx;
				}
			}

			/// <summary>	Gets a value indicating whether this object is valid. </summary>
			///
			/// <value> true if this object is valid, false if not. </value>
			public bool IsValid { get { return m_bSchemaValidity; } }

			/// <summary>	Gets the message. </summary>
			///
			/// <value> The message. </value>
			public string Message { get { return m_ErrMsg; } }

			/// <summary>	Gets the error count. </summary>
			///
			/// <value> The error count. </value>
			public int ErrorCount { get { return m_nErrorCount; } }

			/// <summary>	Gets the warning count. </summary>
			///
			/// <value> The warning count. </value>
			public int WarningCount { get { return m_nWarningCount; } }
		}

		/// <summary>
		/// Parallel arrays indexed by slot. Slot 0 is the default schema FisRetail.xsd with version
		/// 0.
		/// </summary>
		private static readonly XmlSchema[] s_SchemaList;
		private static readonly XmlSchemaSet[] s_SchemaSetList;
		private static readonly string[] s_SchemaStrList;
		private static readonly int[] s_SchemaVersionList;
		private static readonly string[] s_SchemaFileNamesList;

		/// <summary>
		/// SchemaDefinition may hold "list=version:file" entries separated by tabs, and listed
		/// schemas occupy slots 1 and up. An entry that does not parse keeps version 0 in its slot
		/// and the entries after it are still read. The final GetSchemaSet(0) loads the default
		/// schema at once, so a missing default file fails type initialization.
		/// </summary>
		static XmlValidator()
		{			
			CConfigFile cfg = new CConfigFile();
			try
			{
				if (cfg.OpenFile("Defs\\SchemaDefinition") == eFileRetVal.AllOk)
				{
					string[] lineItems;
					cfg.ReadWholeArray(out lineItems);
					foreach (string line in lineItems)
					{
						string[] words = line.Split('=');
						switch (words[0].ToLower())
						{
							case "list":
								try
								{
									string[] schemaList = words[1].Split('\t');
									int nLen = schemaList.Length + 1;									
									s_SchemaVersionList = new int[nLen];
									s_SchemaFileNamesList = new string[nLen];
									s_SchemaStrList = new string[nLen];
									s_SchemaSetList = new XmlSchemaSet[nLen];
									s_SchemaList = new XmlSchema[nLen];

									s_SchemaVersionList[0] = 0;
									for (int i = 0; i < schemaList.Length; )
									{
										if (String.IsNullOrEmpty(schemaList[i]))
										{
											i++;
											continue;
										}

										string[] verdef = schemaList[i].Split(':');
										// i is advanced before storing, so entry k goes to slot
										// k+1. A skipped empty entry leaves its slot at version 0,
										// which GetPosFromVersion ignores.
										i++;

										try
										{
											s_SchemaFileNamesList[i] = verdef[1];
											s_SchemaVersionList[i] = Int32.Parse(verdef[0]);
										}
										catch (Exception)
										{
										}
									}
								}
								catch (Exception)
								{
								}
								break;							
						}
					}
				}

				// Without a list line only slot 0 exists and s_SchemaVersionList stays null, so
				// every version maps to slot 0.
				if (s_SchemaStrList == null)
				{
					s_SchemaStrList = new string[1];
 					s_SchemaSetList = new XmlSchemaSet[1];
 					s_SchemaList = new XmlSchema[1];
 					s_SchemaFileNamesList = new string[1];
				}
				s_SchemaFileNamesList[0] = "FisRetail.xsd";
			}
			finally
			{
				cfg.Close();
				cfg.Dispose();
			}
            GetSchemaSet(0);
        }

		/// <summary>
		/// Loads and caches the schema text for a slot. A missing or empty file throws
		/// NullReferenceException on every call until a read succeeds.
		/// </summary>
		private static string GetSchemaStr(int f_nPosition)
		{
			if (String.IsNullOrEmpty(s_SchemaStrList[f_nPosition]))
			{
				using (CConfigFile cfg = new CConfigFile())
				{
					if (cfg.OpenFile(@"Defs\" + s_SchemaFileNamesList[f_nPosition]) == eFileRetVal.AllOk)
						cfg.ReadWholeStr(out s_SchemaStrList[f_nPosition]);
					cfg.Close();

					if (String.IsNullOrEmpty(s_SchemaStrList[f_nPosition]))
						throw new NullReferenceException("Schema file not found.");
				}
			}
			return s_SchemaStrList[f_nPosition];
		}

		private static XmlSchema GetSchema(int f_nPosition)
		{
			if (s_SchemaList[f_nPosition] == null)
			{
				XmlValidator.XmlValidateError validator = new XmlValidator.XmlValidateError();
				s_SchemaList[f_nPosition] = XmlSchema.Read(new StringReader(GetSchemaStr(f_nPosition)), new ValidationEventHandler(validator.EventHandler));
			}
			return s_SchemaList[f_nPosition];
		}

		private static XmlSchemaSet GetSchemaSet(int f_nVersion)
		{
			int nPosition = GetPosFromVersion(f_nVersion);
			// Schema sets are built and compiled once per slot and then reused.
			if (s_SchemaSetList[nPosition] == null)
			{
				s_SchemaSetList[nPosition] = new XmlSchemaSet();
				s_SchemaSetList[nPosition].Add(GetSchema(nPosition));

				s_SchemaSetList[nPosition].Compile();
			}
			return s_SchemaSetList[nPosition];
		}

		/// <summary>
		/// Returns the first slot, in list order, whose version is not above f_nVersion, so order
		/// matters. With a list of 3 then 2, version 5 picks the slot for 3. If 2 is listed first,
		/// version 5 picks 2. Returns 0 when no slot fits.
		/// </summary>
		private static int GetPosFromVersion(int f_nVersion)
		{
			if (s_SchemaVersionList == null)
				return 0;

			for (int i = 1; i < s_SchemaVersionList.Length; i++)
			{
				if (s_SchemaVersionList[i] <= 0)
					continue;

				if (f_nVersion >= s_SchemaVersionList[i])
					return i;
			}

			return 0;
		}

		/// <summary>
		/// True only for a sole child made of spaces. Trim(' ') leaves tabs and line breaks, so
		/// those count as content.
		/// </summary>
		internal static bool IsTextWhiteSpace(XmlNode node)
		{
			if (node.NextSibling == null && node.PreviousSibling == null)
			{
				return String.IsNullOrEmpty(node.Value.Trim(' '));
			}
			return false;
		}

		internal static void RemoveWhiteSpace(XmlNode rootNode)
		{			
			//for each node
			for (int i = 0; i < rootNode.ChildNodes.Count; )
			{
				XmlNode node = rootNode.ChildNodes[i];

				XmlNodeType nType = node.NodeType;
				if (nType == XmlNodeType.Whitespace)
				{
					if (IsTextWhiteSpace(node))
					{
						// preserve whitespace in text
						rootNode.InnerText = node.Value;
					}
					else
					{
						//remove whitespace
						rootNode.RemoveChild(node);
					}
				}
				else
				{
					//if node has child nodes - recursive call
					if (node.HasChildNodes)
					{
						RemoveWhiteSpace(node);
					}
					++i;
				}
			}
		}

		internal static XmlDocument GetValidDocument(string f_ReqXmlStr, ServiceStatus f_ServiceStatus)
		{
			XmlDocument xmlDoc = new XmlDocument();
			// With no resolver, external entities and DTDs are not fetched.
			xmlDoc.XmlResolver = null;
			xmlDoc.PreserveWhitespace = true;
            xmlDoc.LoadXml(f_ReqXmlStr);

			// Searched in the raw string, not in the parsed document.
			int nPos = f_ReqXmlStr.IndexOf("<Request");
            if (nPos < 0)
            {
                throw new FiStoreException(eFiStoreExceptErr.User_MissingRequestElement, null, eFiStoreExceptOperation.ProcessingXml);
            }

			// First chars must be "<" and last chars must be ">" !
			int nPosClosing = f_ReqXmlStr.IndexOf('>', nPos);
			int nLength = nPosClosing - nPos + 1;
            if (nPosClosing < 0)
            {
                throw new FiStoreException(eFiStoreExceptErr.User_MissingRequestElement, null, eFiStoreExceptOperation.ProcessingXml);
            }

            //get wanted substring
			string startTag = f_ReqXmlStr.Substring(nPos, nLength);
			string toinsert = "";

			{
				// The rewritten start tag is followed by as many line breaks as the original
				// contained, so line numbers in the text stay aligned.
				int nnl = 0; // number of new lines

				while (startTag.Contains("\r") || startTag.Contains("\n"))
				{
					nnl++;
					int tmppos = startTag.IndexOf("\r\n");
					if (tmppos > 0)
					{
						startTag = startTag.Remove(tmppos, 2);
					}
					else if ((tmppos = startTag.IndexOf("\n")) > 0 || (tmppos = startTag.IndexOf("\r")) > 0)
						startTag = startTag.Remove(tmppos, 1);
				}

				toinsert = new string('\n', nnl);
			}

            //remove substring from string on valid position
			f_ReqXmlStr = f_ReqXmlStr.Remove(nPos, nLength);

			//insert valid substring
			f_ReqXmlStr = f_ReqXmlStr.Insert(nPos, @"<Request xmlns=""http://www.telbetec.sk/retail/namespace"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:schemaLocation=""http://www.telbetec.sk/retail/namespace FisRetail.xsd"">"+ toinsert);
			// The rewritten text is the document that is cleaned, validated and returned.
            xmlDoc.LoadXml(f_ReqXmlStr);

            // Remove whitespace
			RemoveWhiteSpace(xmlDoc);

			//Remove comments
			XmlNodeList comments = xmlDoc.SelectNodes("//comment()");
			foreach (XmlNode node in comments)
			{
				node.ParentNode.RemoveChild(node);
			} 

			XmlSchemaSet schemaSet;
			// Without a service status the default schema is used.
			if (f_ServiceStatus == null)
				schemaSet = GetSchemaSet(0);
			else
				schemaSet = GetSchemaSet(f_ServiceStatus.SchemaVersion);

			XmlValidator.XmlValidateError validator = new XmlValidator.XmlValidateError();
            //setting schema and validating
			xmlDoc.Schemas.Add(schemaSet);
            // The handler marks the document invalid on warnings as well as errors, so any event
            // leads to the exception.
            xmlDoc.Validate(new ValidationEventHandler(validator.EventHandler));
            //Return Document if valid
            if (validator.IsValid == true)
            {
                return xmlDoc;
            }
			throw new FiStoreException(eFiStoreExceptErr.User_SchemaError, null, eFiStoreExceptOperation.ProcessingXml, validator.Message, validator.ErrorCount.ToString(), validator.WarningCount.ToString());
		}
	}
}
