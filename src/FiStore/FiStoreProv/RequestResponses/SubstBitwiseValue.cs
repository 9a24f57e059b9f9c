/*
 * Turns a numeric flag value from the protocol into a semicolon-separated list of XML names, using
 * the substitution table loaded by SubstituteValue. Only the protocol-to-XML direction is changed
 * here; GetProtocolValue is inherited unchanged.
 */
using System;
using System.Diagnostics;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
    [DebuggerDisplay("SubstBitwiseValue: Type = {m_TransformType}")]
    class SubstBitwiseValue : SubstituteValue
    {
        public SubstBitwiseValue(string f_FileName)
            : base(f_FileName, eSubstType.UnknownNull)
        { 
        }

        #region ITransformValue Members


        public override string GetXmlValue(string f_ProtocolValue)
        {
            if (m_ProtocolValues == null || m_XmlValues == null)
                return null;
            if (f_ProtocolValue == null)
                f_ProtocolValue = "";
            string sValueBuilder = "";
            // A null value becomes "", and an empty or non-numeric value makes int.Parse throw
            // here, with no catch around it.
            int nBitwise = int.Parse(f_ProtocolValue);
            for (int i = 0; i < m_ProtocolValues.Length; i++)
            {
                // A zero value can only be named by a key written exactly as the input; when one
                // matches, its name is the whole result.
                if (nBitwise == 0 && f_ProtocolValue == m_ProtocolValues[i])
                {
                  sValueBuilder = m_XmlValues[i];
                  break;
                }
                // Every table key must parse as an integer; e.g. keys 1, 2, 4 and value 5 give
                // "A;C". Lines that held no key are skipped.
                if (m_ProtocolValues[i] == null) continue;
                if ((nBitwise & int.Parse(m_ProtocolValues[i])) != 0)
                    sValueBuilder += m_XmlValues[i] + ';';
            }
            // For example, "A;C;" becomes "A;C", and a value that sets no key's bits gives "".
            return sValueBuilder.TrimEnd(';');
        }

        #endregion
    }
}
