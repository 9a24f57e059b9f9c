/*
 * Builds error messages for FiStore exceptions from a tab-separated text table that the static
 * constructor loads once, and carries the error code, request code, device and operation that
 * chose the message. The static constructor reads the error-text entry and an optional
 * operation-name entry through CConfigFile into two jagged arrays. Every GetExeptMsg overload
 * passes its arguments on to the six-argument form, which scans the table for the first matching
 * row. Each constructor runs that lookup twice: once to give the base Exception its message and
 * once to capture the display name into m_ErrorName. SetFiscalPrinterStatus later changes only the
 * stored codes, not the message.
 */
namespace Telbetec.FiStore.FiStoreProv
{
	using System;
	using System.Xml.XPath;
	using Telbetec.FiStore.FiStoreProv.RequestResponses;
	using Telbetec.Utils;


	#region internal class FiStoreException : Exception


	/// <summary>
	/// Class for FiStore exceptions. 
	/// </summary>
	internal sealed class FiStoreException : Exception
	{
		/// <summary>
		/// Class constructor. Reads all error texts from file.
		/// </summary>
		static FiStoreException()
		{
			// The entries come from the packed configuration file; a missing error-text entry
			// throws here, which surfaces as a TypeInitializationException on the first use of the
			// class.
			CConfigFile oCfgFile = new CConfigFile();
			string[] rec;

			try
			{
				if (oCfgFile.OpenFile("Defs\\MyErrorTexts") != eFileRetVal.AllOk) throw new NullReferenceException("ErrorText file not found.");
				if (oCfgFile.ReadWholeArray(out rec) == false) throw new NullReferenceException("ErrorText file not found.");
			}
			finally
			{
				// Dispose on CConfigFile only resets this instance's entry fields, so the same
				// object can open the second entry below.
				oCfgFile.Close();
				oCfgFile.Dispose();
			}

			s_nErrorTextCount = 0;
			// Sized for every line so no resize is needed; only the first s_nErrorTextCount rows
			// are filled and the rest stay null.
			s_ErrorMessages = new string[rec.Length][];

			for (int i = 0; i < rec.Length; i++)
			{
				// Lines shorter than 10 characters, and lines starting with ';', '#' or a tab, are
				// skipped as blank or comment lines.
				if (rec[i].Length < 10) continue;
				if (rec[i].StartsWith(";") || rec[i].StartsWith("\t") || rec[i].StartsWith("#")) continue;

				string[] strParts = rec[i].Split('\t');
				// Only rows with exactly six tab-separated fields are kept, so a message text that
				// itself contains a tab splits into seven fields and the row is dropped without
				// notice.
				if (strParts.Length != 6) continue;

				// A literal backslash followed by n in the file text becomes a real line break in
				// the message.
				strParts[5] = strParts[5].Replace("\\n", "\n");
				s_ErrorMessages[s_nErrorTextCount] = strParts;
				s_nErrorTextCount++;
			}

			// read operation texts

			try
			{
				// Operation names are optional; if this file is missing, s_nErrorOperationCount
				// stays zero and {Operation} is replaced with null, which leaves empty text.
				if (oCfgFile.OpenFile("Defs\\MyErrorFunctions") != eFileRetVal.AllOk) return;
				if (oCfgFile.ReadWholeArray(out rec) == false) return;
			}
			finally
			{
				oCfgFile.Close();
				oCfgFile.Dispose();
			}

			s_nErrorOperationCount = 0;
			s_OperationList = new string[rec.Length][];

			for (int i = 0; i < rec.Length; i++)
			{
				// Same filtering as the error table, but with a five-character minimum and no '#'
				// comment marker.
				if (rec[i].Length < 5) continue;
				if (rec[i].StartsWith(";") || rec[i].StartsWith("\t")) continue;

				string[] strParts = rec[i].Split('\t');
				// Each kept row is a pair: the operation enum name at eOperationList.Enum and its
				// display text at eOperationList.Text.
				if (strParts.Length != 2) continue;

				s_OperationList[s_nErrorOperationCount] = strParts;
				s_nErrorOperationCount++;
			}
		}

		/// <summary>
		/// Convenience overload that discards the resolved error name.
		/// </summary>
		internal static string GetExeptMsg(eFiStoreExceptErr f_ExcptType, 
			ReqRspCode f_RequestError, DeviceCode f_Device, eFiStoreExceptOperation f_Operation, 
			params string[] f_Params)
		{
			string strErrorName;
			return GetExeptMsg(f_ExcptType, f_RequestError, f_Device, f_Operation, out strErrorName, f_Params);
		}
		internal static string GetExeptMsg(eFiStoreExceptErr f_ExcptType, 
			ReqRspCode f_RequestError, DeviceCode f_Device, eFiStoreExceptOperation f_Operation, 
			Exception f_InnerExcept)
		{
			string strErrorName;
			// The inner exception's message becomes the single format argument, so a matching text
			// can show it with {0}.
			if (f_InnerExcept == null) return GetExeptMsg(f_ExcptType, f_RequestError, f_Device, f_Operation, out strErrorName);
			else return GetExeptMsg(f_ExcptType, f_RequestError, f_Device, f_Operation, out strErrorName, f_InnerExcept.Message);
		}

		internal static string GetExeptMsg(eFiStoreExceptErr f_ExcptType, FiscalPrinterStatus f_PrnStatus, eFiStoreExceptOperation f_Operation, params string[] f_Params)
		{
			string strErrorName;
			// A null status falls back to ReqRspCode.None and DeviceCode.Unknown, so only rows
			// with '*' or those values in the request and device columns can match.
			if (f_PrnStatus == null) return GetExeptMsg(f_ExcptType, ReqRspCode.None, DeviceCode.Unknown, f_Operation, out strErrorName, f_Params);
			else return GetExeptMsg(f_ExcptType, f_PrnStatus.ReqCode, f_PrnStatus.DeviceType, f_Operation, out strErrorName, f_Params);
		}
		internal static string GetExeptMsg(eFiStoreExceptErr f_ExcptType, FiscalPrinterStatus f_PrnStatus, eFiStoreExceptOperation f_Operation, Exception f_InnerExcept)
		{
			string strErrorName;
			string strInnerExceptMsg = null;
			if (f_InnerExcept != null) strInnerExceptMsg = f_InnerExcept.Message;

			if (f_PrnStatus == null) return GetExeptMsg(f_ExcptType, ReqRspCode.None, DeviceCode.Unknown, f_Operation, out strErrorName, strInnerExceptMsg);
			else return GetExeptMsg(f_ExcptType, f_PrnStatus.ReqCode, f_PrnStatus.DeviceType, f_Operation, out strErrorName, strInnerExceptMsg);
		}

		internal static string GetExeptMsg(eFiStoreExceptErr f_ExcptType, FiscalPrinterStatus f_PrnStatus, eFiStoreExceptOperation f_Operation, out string f_ErrorName, params string[] f_Params)
		{
			if (f_PrnStatus == null) return GetExeptMsg(f_ExcptType, ReqRspCode.None, DeviceCode.Unknown, f_Operation, out f_ErrorName, f_Params);
			else return GetExeptMsg(f_ExcptType, f_PrnStatus.ReqCode, f_PrnStatus.DeviceType, f_Operation, out f_ErrorName, f_Params);
		}

		internal static string GetExeptMsg(eFiStoreExceptErr f_ExcptType, 
			ReqRspCode f_RequestError, DeviceCode f_Device, eFiStoreExceptOperation f_Operation, 
			out string f_ErrorName, params string[] f_Params)
		{
			// All four keys are compared as enum names, case-insensitively, against the table's
			// text columns.
			string strErrCode = f_ExcptType.ToString();
			string strRetCode = f_RequestError.ToString();
			string strRetDevice = f_Device.ToString();
			string strOperation = f_Operation.ToString();

			// Rows are tried in file order and the first match wins. A row for an error code with
			// '*' in every other column therefore shadows any later, more specific row for the
			// same code, so specific rows must come first.
			for (int i = 0; i < s_nErrorTextCount; i++)
			{
				if (s_ErrorMessages[i][(int)eErrCompPlace.ErrCode].Equals(strErrCode, StringComparison.InvariantCultureIgnoreCase) == false) continue;
				if (s_ErrorMessages[i][(int)eErrCompPlace.ReqCode] != "*" && s_ErrorMessages[i][(int)eErrCompPlace.ReqCode].Equals(strRetCode, StringComparison.InvariantCultureIgnoreCase) == false) continue;
				if (s_ErrorMessages[i][(int)eErrCompPlace.DeviceCode] != "*" && s_ErrorMessages[i][(int)eErrCompPlace.DeviceCode].Equals(strRetDevice, StringComparison.InvariantCultureIgnoreCase) == false) continue;
				if (s_ErrorMessages[i][(int)eErrCompPlace.Operation] != "*" && s_ErrorMessages[i][(int)eErrCompPlace.Operation].Equals(strOperation, StringComparison.InvariantCultureIgnoreCase) == false) continue;

				// found

				if (s_ErrorMessages[i][(int)eErrCompPlace.Name] == null || s_ErrorMessages[i][(int)eErrCompPlace.Name] == "")
					f_ErrorName = strErrCode;
				else f_ErrorName = s_ErrorMessages[i][(int)eErrCompPlace.Name];

				// An empty name column has already fallen back to the enum name of the error code
				// above.
				string strMessages = s_ErrorMessages[i][(int)eErrCompPlace.Message];

				// replace all {} markers with their real meaning for names only
				if (strMessages.Contains("{"))
				{
					// The named markers are replaced first, and positional ones are filled by
					// string.Format only when parameters were passed. A text with no '{' ignores
					// the parameters, and any brace marker other than these three or {n} makes
					// string.Format throw. Example: 'Bad {0} in {Operation}' with params
					// ['nIndex'] yields 'Bad nIndex in ' followed by the operation text.
					strMessages = strMessages.Replace("{Operation}", FindOperationName(strOperation));
					strMessages = strMessages.Replace("{Device}", FindDeviceName(strRetDevice));
					strMessages = strMessages.Replace("{Request}", FindRequestName(f_RequestError));
					if (f_Params != null && f_Params.Length > 0)
						strMessages = string.Format(strMessages, f_Params);
				}

				return strMessages;
			}

			//no match
			f_ErrorName = strErrCode;

			// With no matching row, the message is the three codes in parentheses followed by each
			// parameter on its own line, for example '(None, Unknown, GetReqItem)\nnIndex\n5'.
			System.Text.StringBuilder oBuilder = new System.Text.StringBuilder(150);
			oBuilder.Append('(');
			oBuilder.Append(strRetCode);
			oBuilder.Append(", ");
			oBuilder.Append(strRetDevice);
			oBuilder.Append(", ");
			oBuilder.Append(strOperation);
			oBuilder.Append(')');
			if (f_Params != null && f_Params.Length > 0)
				foreach (string strParam in f_Params)
				{
					oBuilder.Append('\n');
					oBuilder.Append(strParam);
				}

			return oBuilder.ToString();
		}

		/// <summary>
		/// Search in list of operation for texts for given operation.
		/// </summary>
		/// <param name="f_Operation">Operation to search for.</param>
		/// <returns>Text for given operation.</returns>
		private static string FindOperationName(string f_Operation)
		{
			// Linear, case-insensitive scan; it returns null when the operation has no text or the
			// operation entry was not loaded.
			for (int i=0; i< s_nErrorOperationCount; i++)
				if (s_OperationList[i][(int)eOperationList.Enum].Equals(f_Operation, StringComparison.InvariantCultureIgnoreCase))
					return s_OperationList[i][(int)eOperationList.Text];
			return null;
		}

		private static string FindDeviceName(string f_Device)
		{
			// Returns the device enum name unchanged.
			return f_Device; // just one more step of error checking, may be message will be changed
		}
		private static string FindRequestName(ReqRspCode f_RequestError)
		{
			// Looks up the request's name in CommandInfo for the Request direction.
			return CommandInfo.GetRequestName(f_RequestError, eReqRspQstType.Request);
		}


		/// <summary>
		/// The base message is built in the initializer, where an out argument cannot reach a
		/// field, so the body repeats the same lookup only to fill m_ErrorName.
		/// </summary>
		internal FiStoreException(eFiStoreExceptErr f_ExcptType, 
			ReqRspCode f_RequestError, DeviceCode f_Device, eFiStoreExceptOperation f_Operation, 
			params string[] f_Params)
			: base(GetExeptMsg(f_ExcptType, f_RequestError, f_Device, f_Operation, f_Params))
		{
			GetExeptMsg(f_ExcptType, f_RequestError, f_Device, f_Operation, out m_ErrorName, f_Params);

			m_ExcptType = f_ExcptType;
			m_RequestError = f_RequestError;
			m_Operation = f_Operation;
			m_Device = f_Device;
		}
		internal FiStoreException(eFiStoreExceptErr f_ExcptType,
			ReqRspCode f_RequestError, DeviceCode f_Device, eFiStoreExceptOperation f_Operation,
			Exception f_InnerExcept)
			: base(GetExeptMsg(f_ExcptType, f_RequestError, f_Device, f_Operation, f_InnerExcept), f_InnerExcept)
		{
			// This lookup omits the inner message, but the name depends only on the matching row
			// and not on parameters, so the result is the same.
			GetExeptMsg(f_ExcptType, f_RequestError, f_Device, f_Operation, out m_ErrorName);

			m_ExcptType = f_ExcptType;
			m_RequestError = f_RequestError;
			m_Operation = f_Operation;
			m_Device = f_Device;
		}


		internal FiStoreException(eFiStoreExceptErr f_ExcptType, FiscalPrinterStatus f_PrnStatus, eFiStoreExceptOperation f_Operation, params string[] f_Params)
			: base(GetExeptMsg(f_ExcptType, f_PrnStatus, f_Operation, f_Params))
		{
			GetExeptMsg(f_ExcptType, f_PrnStatus, f_Operation, out m_ErrorName, f_Params);

			m_ExcptType = f_ExcptType;

			// Without a status the stored device defaults to Controller, while the message lookup
			// used DeviceCode.Unknown.
			m_RequestError = ReqRspCode.None;
			m_Operation = f_Operation;
			m_Device = DeviceCode.Controller;
			if (f_PrnStatus != null)
			{
				m_RequestError = f_PrnStatus.ReqCode;
				m_Device = f_PrnStatus.DeviceType;
			}
		}
		internal FiStoreException(eFiStoreExceptErr f_ExcptType, FiscalPrinterStatus f_PrnStatus, eFiStoreExceptOperation f_Operation, Exception f_InnerExcept)
			: base(GetExeptMsg(f_ExcptType, f_PrnStatus, f_Operation, f_InnerExcept), f_InnerExcept)
		{
			GetExeptMsg(f_ExcptType, f_PrnStatus, f_Operation, out m_ErrorName);

			m_ExcptType = f_ExcptType;

			m_RequestError = ReqRspCode.None;
			m_Operation = f_Operation;
			m_Device = DeviceCode.Controller;
			if (f_PrnStatus != null)
			{
				m_RequestError = f_PrnStatus.ReqCode;
				m_Device = f_PrnStatus.DeviceType;
			}
		}


		internal ReqRspCode ReqCode { get { return m_RequestError; } }
		internal eFiStoreExceptErr ErrCode { get { return m_ExcptType; } }
		internal eFiStoreExceptOperation Operation { get { return m_Operation; } }
		internal DeviceCode Device { get { return m_Device; } }
		internal string ErrorName { get { return m_ErrorName; } }

		/// <summary>
		/// Updates only the stored codes; Message was fixed by the base constructor and keeps the
		/// codes used at construction. A null status is ignored.
		/// </summary>
		internal void SetFiscalPrinterStatus(FiscalPrinterStatus f_PrnStatus)
		{
			if (f_PrnStatus == null)	return;
			m_RequestError = f_PrnStatus.ReqCode;
			m_Device = f_PrnStatus.DeviceType;
		}
		internal void SetFiscalPrinterStatus(ReqRspCode f_RequestError, DeviceCode f_Device)
		{
			m_RequestError = f_RequestError;
			m_Device = f_Device;
		}



		//<<<error1 reqcode devicecode operationcode
		// for exaple
		// 10.1.0	CancelReq	Controller	Close	Cashier presses CANCEL on his screen during <OPERATION> operation.
		// <<<

		static int s_nErrorTextCount;
		private static string[][] s_ErrorMessages;

		static int s_nErrorOperationCount;
		private static string[][] s_OperationList;

		/// <summary>
		/// Per-instance copies of the codes that chose the message; ReqCode and Device can change
		/// later through SetFiscalPrinterStatus.
		/// </summary>
		eFiStoreExceptErr m_ExcptType;
		ReqRspCode m_RequestError;
		eFiStoreExceptOperation m_Operation;
		DeviceCode m_Device;
		private string m_ErrorName;
	}
	#endregion
}
