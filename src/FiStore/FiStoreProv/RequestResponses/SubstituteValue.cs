/*
 * Maps values between protocol and XML forms through a two-column table read from a file under the
 * Subst folder. The constructor fills parallel arrays from the table's "protocol=xml" lines. The
 * two lookup methods search those arrays in opposite directions. When a value is not found,
 * eSubstType decides whether it passes through unchanged or becomes null.
 */
using Telbetec.Utils;
using System;
using System.Diagnostics;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
    [DebuggerDisplay("SubstituteValue: Type = {m_TransformType}")]
    class SubstituteValue : ITransformValue
    {
        /// <summary>
        /// Parallel arrays indexed by table line; a line that held no pair leaves both slots null.
        /// </summary>
        protected string[] m_ProtocolValues;
        protected string[] m_XmlValues;

        /// <summary>
        /// Each flag says which direction passes an unmatched value through: LeaveProt for
        /// GetXmlValue, LeaveXml for GetProtocolValue, LeaveBoth for both, and UnknownNull for
        /// neither.
        /// </summary>
        internal enum eSubstType
        {
            UnknownNull = 0,
            LeaveProt = 1,
            LeaveXml = 2,
            LeaveBoth = 3,
        };

        protected eSubstType m_TransformType;

        public SubstituteValue(string f_FileName, eSubstType f_TransformType)
        {
            m_TransformType = f_TransformType;
            CConfigFile fileCfg = new CConfigFile();
            try
            {
                // If the file cannot be opened, both arrays stay null and every lookup returns
                // null whatever the mode.
                if (fileCfg.OpenFile("Subst\\" + f_FileName) != eFileRetVal.AllOk)
                    return;
                string[] saLines;
                fileCfg.ReadWholeArray(out saLines);
                int nLength = saLines.Length;
                m_ProtocolValues = new string[nLength];
                m_XmlValues = new string[nLength];
                for (int i = 0; i < nLength; i++)
                {
                    // For example, "1=Yes" maps protocol "1" to XML "Yes", while a line with no
                    // '=' or with two '=' signs is skipped.
                    string[] split = saLines[i].Split(new Char[] {'='});
                    if (split[0].StartsWith("\t"))
                    {
                        // Added tabulator meaning
                        int nTemp;
                        try
                        {
                            nTemp = int.Parse(split[0].Substring(1));
                        }
                        catch
                        {
                            nTemp = -1;
                        }
                        // A table line made of a tab and a number overrides the mode passed to the
                        // constructor.
                        if (nTemp>= 0 && nTemp<5)
                            m_TransformType = (eSubstType)nTemp;      // It is add omitted tabulator ove into default value
                    }
                    else if(split.Length == 2)
                    {
                        m_ProtocolValues[i] = split[0];
                        m_XmlValues[i] = split[1];
                    }
                }
            }
            catch
            {
            }
            finally
            {
                fileCfg.Close();
                fileCfg.Dispose();
            }
        }


        #region ITransformValue Members

        public virtual string GetProtocolValue(string f_XmlValue, string f_XmlElementName)
        {
            try
            {
                if (m_ProtocolValues == null || m_XmlValues == null)
                    return null;
                string s = f_XmlValue;
                if (s == null)
                    s = "";
                else
                    s = s.Trim();
                // The first matching line wins, so with duplicate XML names the earlier line's
                // protocol value is used.
                for (int i = 0; i < m_XmlValues.Length; i++)
                {
                    if (s == m_XmlValues[i])
                        return m_ProtocolValues[i];
                }
                // The trimmed value is returned here, not the original input.
                switch (m_TransformType)
                {
                    case eSubstType.LeaveXml:
                    case eSubstType.LeaveBoth:
                        return s;
                    default:
                        return null;
                }
            }
            catch
            {
                throw new FiStoreException(
                        eFiStoreExceptErr.FSE_STX_CANNOT_TRANSFORM,
                        null,
                        eFiStoreExceptOperation.FSEO_PROVIDER_TRANSFORM,
                        f_XmlValue, f_XmlElementName, "SubstituteValue");
            }
        }

        /// <summary>
        /// Matching here is exact and untrimmed, so " 1" does not match the key "1".
        /// </summary>
        public virtual string GetXmlValue(string f_ProtocolValue)
        {
            if (m_ProtocolValues == null || m_XmlValues == null)
                return null;
            if (f_ProtocolValue == null)
                f_ProtocolValue = "";
            for (int i = 0; i < m_ProtocolValues.Length; i++)
            {
                if (f_ProtocolValue == m_ProtocolValues[i])
                    return m_XmlValues[i];
            }
            // A null input passes through as "", not as null.
            switch (m_TransformType)
            {
                case eSubstType.LeaveProt:
                case eSubstType.LeaveBoth:
                    return f_ProtocolValue;
                case eSubstType.LeaveXml:
                default:
                    return null;
            }
        }

        #endregion
    }
}
