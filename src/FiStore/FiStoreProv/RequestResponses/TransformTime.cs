/*
 * Converts between XML date and time text and the device's packed digit strings, in both
 * directions. GetProtocolValue turns "yyyy-MM-dd" or "yyyy-MM-ddTHH:mm:ss" into day, month and
 * year digits, followed by hour, minute and, unless ShortTime, second digits; GetXmlValue does the
 * reverse. Text without the expected length or separators passes through unchanged, so only
 * well-formed values are converted.
 */
using System;
using System.Text;
using System.Diagnostics;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
  [DebuggerDisplay("TransformTime ({m_DateFormat})")]
  internal class TransformTime: ITransformValue
  {
    internal enum eFormat
    {
      Autodetect, ShortTime, LongTime, DateOnly, DateAll
    }

    eFormat m_DateFormat;

    public TransformTime(eFormat f_Format)
    { 
      m_DateFormat = f_Format; 
    }

    /// <summary>
    /// Example: "2021-03-15T10:30:45" gives "15032021103045" for LongTime and "150320211030" for
    /// ShortTime; DateOnly takes only the 10-character "2021-03-15", giving "15032021".
    /// </summary>
    public string GetProtocolValue(string f_XmlValue, string f_XmlElementName)
    {
      try
      {
        if (f_XmlValue == null)
          return null;

        // Trimming first means surrounding spaces do not make the length checks fail.
        f_XmlValue = f_XmlValue.Trim();
        eFormat Format = m_DateFormat;
        switch(m_DateFormat)
        {
          case eFormat.DateOnly:
            if (f_XmlValue.Length != 10) return f_XmlValue;
            break;
          // DateAll accepts either length, but even a full timestamp returns only the eight date
          // digits, because the return below covers DateAll too.
          case eFormat.DateAll: // length misspecification - but not failure
            if (f_XmlValue.Length == 10) Format = eFormat.DateOnly;
            else if (f_XmlValue.Length != 19) return f_XmlValue;
            break;
          // Autodetect also takes this branch and is then handled like LongTime.
          default: // only time  => ShortTime or LongTime
            if (f_XmlValue.Length != 19) return f_XmlValue;
            break;
        }

        if (f_XmlValue[4] != '-' || f_XmlValue[7] != '-') return f_XmlValue;

        if (Format != eFormat.DateOnly)
        {
          if (f_XmlValue[10] != 'T') return f_XmlValue;
          if (f_XmlValue[13] != ':' || f_XmlValue[16] != ':') return f_XmlValue;
        }

        StringBuilder Builder = new StringBuilder(20);
        Builder.Append(f_XmlValue[8]);
        Builder.Append(f_XmlValue[9]);
        Builder.Append(f_XmlValue[5]);
        Builder.Append(f_XmlValue[6]);
        Builder.Append(f_XmlValue.Substring(0, 4));
        if (Format == eFormat.DateOnly || Format == eFormat.DateAll) return Builder.ToString();

        Builder.Append(f_XmlValue[11]);
        Builder.Append(f_XmlValue[12]);
        Builder.Append(f_XmlValue[14]);
        Builder.Append(f_XmlValue[15]);
        if (Format != eFormat.ShortTime)
        {
          Builder.Append(f_XmlValue[17]);
          Builder.Append(f_XmlValue[18]);
        }
        return Builder.ToString();
      }
      catch
      {
        // Any failure here is rethrown as a FiStoreException naming the value, the element and
        // this transform.
        throw new FiStoreException(eFiStoreExceptErr.TransformXmlValueError, null, eFiStoreExceptOperation.TransformXmlValue,
          f_XmlValue, f_XmlElementName, "TransformTime");
      }
    }

    public string GetXmlValue(string f_ProtocolValue)
    {
      if (m_DateFormat == eFormat.DateOnly ||
          m_DateFormat == eFormat.DateAll ) //length misspecification - failure
      {
        // DateAll here only accepts 8-digit dates and, unlike DateOnly, goes on to add a time part
        // after them: midnight, e.g. "15032021" becomes "2021-03-15T00:00:00".
        if (f_ProtocolValue.Length != 8) return f_ProtocolValue;
        if (f_ProtocolValue == "00000000") return ""; //if no date is set
      }
      else
      {
        // Times come as 12 digits (no seconds) or 14 digits; all zeros in either length means no
        // value and gives an empty string.
        if (f_ProtocolValue.Length != 12 && f_ProtocolValue.Length != 14) return f_ProtocolValue;
        if (f_ProtocolValue == "000000000000" || f_ProtocolValue == "00000000000000") 
          return ""; //if no date and no time is set
      }

      StringBuilder Builder = new StringBuilder(20);
      Builder.Append(f_ProtocolValue.Substring(4, 4));
      Builder.Append('-');
      Builder.Append(f_ProtocolValue[2]);
      Builder.Append(f_ProtocolValue[3]);
      Builder.Append('-');
      Builder.Append(f_ProtocolValue[0]);
      Builder.Append(f_ProtocolValue[1]);
      if (m_DateFormat == eFormat.DateOnly) return Builder.ToString();
      
      Builder.Append('T');
			// Example: "150320211030" builds "2021-03-15T1030". The colon inserted at index 13
			// gives "2021-03-15T10:30", and ":00" is appended. With 14 digits, a second colon goes
			// in at index 16 instead, giving "2021-03-15T10:30:45".
			Builder.Append(f_ProtocolValue.Length == 8 ? "0000" : f_ProtocolValue.Substring(8));
			Builder.Insert(13, ':');
      if (f_ProtocolValue.Length == 14)
				Builder.Insert(16, ':');
			else
				Builder.Append(":00");
      return Builder.ToString();
    }
  }//class
}
