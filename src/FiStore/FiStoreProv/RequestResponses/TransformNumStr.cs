/*
 * Converts an XML string to its protocol form according to one of several value types fixed at
 * construction. Depending on the type, it trims, maps true and false to 1 and 0, or checks that
 * the value is not blank. Every converted value is then checked for control characters. Conversion
 * back to XML only turns empty into null.
 */
using System;
using System.Diagnostics;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
    [DebuggerDisplay("TransformNumStr: IsString = {m_bIsString}")]
    class TransformNumStr : ITransformValue
    {
        public enum eType
        {
            Number = 0,
            Bool = 1,
            Hash = 2,
            GroupValue = 3,
            DescString = 4,
            DisplayStr = 5,
            NfPrintStr = 6,
            OptionalStr = 7,
        }
        eType m_Type;

        internal TransformNumStr(eType f_Type)
        {
           m_Type = f_Type;
        }

        /// <summary>
        /// Throws User_InvalidChar for any character below 0x20 and reports its decimal code, so
        /// "a", a tab, then "b" reports "9". Null is accepted.
        /// </summary>
        internal static void TestIllegalCharacters(string f_XmlValue, string f_XmlElementName)
        {
            if (f_XmlValue == null)
                return;
            foreach (char ch in f_XmlValue)
            {
                if (ch < 0x20)
                    throw new FiStoreException(
                        eFiStoreExceptErr.User_InvalidChar,
                        null,
                        eFiStoreExceptOperation.FSEO_PROVIDER_TRANSFORM,
                        ((int)ch).ToString(), f_XmlElementName);
            }
        }

        #region ITransformValue Members

        public virtual string GetProtocolValue(string f_XmlValue, string f_XmlElementName)
        {
            string strRES;
            try
            {
                switch (m_Type)
                {
                    // The match ignores case: " TRUE " gives "1" and "false" gives "0", while any
                    // other text, such as "yes", passes through trimmed. A null value throws
                    // NullReferenceException, which the outer catch wraps.
                    case eType.Bool:
                        {
                            string strValue = f_XmlValue.Trim();
                            string strLower = strValue.ToLower();
                            if (strLower == "false")
                                strRES = "0";
                            else if (strLower == "true")
                                strRES = "1";
                            else
                                strRES = strValue;
                            break;
                        }
                    // Number, Hash and GroupValue only trim whitespace from both ends; the content
                    // itself is not validated.
                    case eType.Number:
                        {
                            strRES = f_XmlValue.Trim();
                            break;
                        }
                    case eType.Hash:
                        {
                            strRES = f_XmlValue.Trim();
                            break;
                        }
                    case eType.GroupValue:
                        strRES = f_XmlValue.Trim();
                        break;
                    // Only newlines, tabs and carriage returns are trimmed, so inner and outer
                    // spaces stay. A value that is empty or only whitespace, including
                    // non-breaking spaces, is rejected as an invalid description.
                    case eType.DescString:
                        {
                            string strValue = f_XmlValue.Trim(new char[] {'\n', '\t', '\r' } );
                            char[] chNBS = new char[] { '\u00A0' };  // č.32 mezera, č.160 non-breaking space
                            if(string.IsNullOrEmpty(strValue.Trim().Trim(chNBS)))
                                throw new FiStoreException(
                                    eFiStoreExceptErr.User_InvalidDescription,
                                    null,
                                    eFiStoreExceptOperation.FSEO_PROVIDER_TRANSFORM,
                                    f_XmlElementName, "TransformDescStr");
                            strRES = strValue;
                            break;
                        }
                    case eType.DisplayStr:
                        {
                            string strValue = f_XmlValue.Trim(new char[] { '\n', '\t', '\r' });
                            strRES = strValue;
                            break;
                        }
                    // Null, empty or blank input becomes a single space, so this type never yields
                    // an empty value.
                    case eType.NfPrintStr:
                        {
                            if(string.IsNullOrEmpty(f_XmlValue))
                            {
                                strRES = " ";
                                break;
                            }
                            string strValue = f_XmlValue.Trim(new char[] { '\n', '\t', '\r' });
                            if (string.IsNullOrEmpty(strValue.Trim()))
                            {
                                strRES = " ";
                                break;
                            }
                            strRES = strValue;
                            break;
                        }
                    case eType.OptionalStr:
                        {
                            string strValue = f_XmlValue.Trim(new char[] { '\n', '\t', '\r' });
                            strRES = strValue;
                            break;
                        }
                    default:
                        throw new FiStoreException(
                            eFiStoreExceptErr.FSE_STX_TRANSF_UNSUPP_TYPE2,
                            null,
                            eFiStoreExceptOperation.FSEO_PROVIDER_TRANSFORM,
                            m_Type.ToString());
                }
                // Runs after trimming, so a tab or newline at the edges is allowed but one inside
                // the value, such as "a", a newline, then "b", throws.
                TestIllegalCharacters(strRES, f_XmlElementName);
            }
            catch(FiStoreException)
            {
                // Errors raised on purpose above, such as an invalid description or character,
                // keep their own code.
                throw;
            }
            catch
            {
                // Any other failure, for example a null value for a type that trims it, becomes
                // CANNOT_TRANSFORM.
                throw new FiStoreException(
                        eFiStoreExceptErr.FSE_STX_CANNOT_TRANSFORM,
                        null,
                        eFiStoreExceptOperation.FSEO_PROVIDER_TRANSFORM,
                        f_XmlValue, f_XmlElementName, "TransformNumStr");
            }
            return strRES;
        }

        /// <summary>
        /// Null or empty protocol values become null, and anything else is returned unchanged.
        /// </summary>
        public virtual string GetXmlValue(string f_ProtocolValue)
        {
            if (string.IsNullOrEmpty(f_ProtocolValue))
                return null;
            return f_ProtocolValue;
        }

        #endregion
    }
}
