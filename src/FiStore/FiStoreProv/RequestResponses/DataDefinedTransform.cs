/*
 * Converts a value between its XML form and its protocol form using a transform that is picked at
 * call time from another piece of the same data. On each call, GetTransformClass reads the entry
 * at a fixed position from the data source and looks it up in a substitution table. The table
 * entry names the transform, and GetProtocolValue or GetXmlValue then hands the value to that
 * transform. Nothing is cached, so each conversion reads the data source and builds a new
 * transform again. When no transform can be chosen, the value passes through unchanged.
 */
using System;
using System.Diagnostics;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
    [DebuggerDisplay("DataDefinedTransform: Pos = {m_nDataDefinedPosition}")]
    class DataDefinedTransform : ITransformValue
    {
        /// <summary>
        /// Supplies the data whose entry at a position selects the transform; a position is
        /// readable only while it is below DataCount.
        /// </summary>
        internal interface IDataSrc
        {
            int DataCount { get; }
            string GetDataStr(int f_nDataPos);
        }

        
        protected SubstituteValue m_TransformDefinition;
        IDataSrc m_DataSourceClass;
        protected int m_nDataDefinedPosition;


        public DataDefinedTransform(string f_DataDefinitionFileName, IDataSrc f_DataSourceClass, int f_nDataDefinedPosition)
        {
            // The table is built with LeaveBoth, so a data value with no table entry comes back
            // unchanged and is then matched against the case names directly.
            m_TransformDefinition = new SubstituteValue(f_DataDefinitionFileName, SubstituteValue.eSubstType.LeaveBoth);
            m_DataSourceClass = f_DataSourceClass;
            m_nDataDefinedPosition = f_nDataDefinedPosition;
        }

        /// <summary>
        /// Returns null, which means pass the value through, when the source is missing, the
        /// position is out of range, the entry is empty or the descriptor is unknown or malformed.
        /// </summary>
        private ITransformValue GetTransformClass()
        {
            if (m_TransformDefinition == null || m_DataSourceClass == null)
                return null;
            // For example, with DataCount 3 a position of 3 or more selects no transform.
            if (m_DataSourceClass.DataCount <= m_nDataDefinedPosition)
                return null;
            string sDataValue = m_DataSourceClass.GetDataStr(m_nDataDefinedPosition);
            if (sDataValue != null && sDataValue != "")
            {
                // Any exception in here makes the method return null. This covers a descriptor
                // that lacks a required field, where sPars[1] is out of range, and a third field
                // that is not a number, where int.Parse fails.
                try
                {
                    string sValue = m_TransformDefinition.GetXmlValue(sDataValue);
                    if(sValue == null)
                        return null;
                    // The table value is a tab-separated descriptor: the first field names the
                    // transform and any further fields are its arguments, so "Subst", a tab, then
                    // a file name gives a SubstituteValue read from that file.
                    string[] sPars = sValue.Split(new char[] { '\t' });
                    switch(sPars[0])
                    {
                        case "RAW":
                            return new TransformRawData();
                        case "Subst":
                            return new SubstituteValue(sPars[1], SubstituteValue.eSubstType.LeaveBoth);
                        case "DataDef":
                            // Nests another data-driven lookup over the same source, reading the
                            // table named in field two and the position given in field three, so a
                            // choice can depend on a second entry.
                            return new DataDefinedTransform(sPars[1], m_DataSourceClass, int.Parse(sPars[2]));
                        case "Date":
                            return new TransformTime(TransformTime.eFormat.DateOnly);
                        case "DateAll":
                            return new TransformTime(TransformTime.eFormat.DateAll);
                        case "TimeShort":
                            return new TransformTime(TransformTime.eFormat.ShortTime);
                        case "TimeLong":
                            return new TransformTime(TransformTime.eFormat.LongTime);

                        case "RawData":
                            return new TransformRawData();
                        case "bool":
                            return new TransformNumStr(TransformNumStr.eType.Bool);
                        case "int":
                        case "currency":
                            return new TransformNumStr(TransformNumStr.eType.Number);
                        case "hash":
                            return new TransformNumStr(TransformNumStr.eType.Hash);
                        case "OptionalStr":
                            return new TransformNumStr(TransformNumStr.eType.OptionalStr);
                        case "DisplayStr":
                            return new TransformNumStr(TransformNumStr.eType.DisplayStr);
                        case "NfPrintStr":
                            return new TransformNumStr(TransformNumStr.eType.NfPrintStr);
                        case "DescString":
                            return new TransformNumStr(TransformNumStr.eType.DescString);
                        case "GroupValue":
                            return new TransformNumStr(TransformNumStr.eType.GroupValue);
						case "string":
                            return new TransformNumStr(TransformNumStr.eType.GroupValue);
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        #region ITransformValue Members

        /// <summary>
        /// Any exception from the chosen transform, including a FiStoreException, is replaced here
        /// by a CANNOT_TRANSFORM error that carries the value and element name.
        /// </summary>
        public virtual string GetProtocolValue(string f_XmlValue, string f_XmlElementName)
        {
            try
            {
                ITransformValue transformClass = GetTransformClass();
                if (transformClass == null)
                    return f_XmlValue;
                return transformClass.GetProtocolValue(f_XmlValue, f_XmlElementName);
            }
            catch
            {
                throw new FiStoreException(
                        eFiStoreExceptErr.FSE_STX_CANNOT_TRANSFORM,
                        null,
                        eFiStoreExceptOperation.FSEO_PROVIDER_TRANSFORM,
                        f_XmlValue, f_XmlElementName, "DataDefinedTransform");
            }
        }

        /// <summary>
        /// Unlike GetProtocolValue, exceptions from the chosen transform reach the caller
        /// unwrapped.
        /// </summary>
        public virtual string GetXmlValue(string f_ProtocolValue)
        {
            ITransformValue transformClass = GetTransformClass();
            if (transformClass == null)
                return f_ProtocolValue;
            return transformClass.GetXmlValue(f_ProtocolValue);
        }

        #endregion
    }
}
