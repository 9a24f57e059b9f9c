/*
 * Converts hex data between its XML text and its protocol form. Towards the protocol, only hex
 * digits are kept, in upper case. Towards XML, a space is put between character pairs.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
  class TransformRawData : ITransformValue
  {
    public string GetProtocolValue(string f_XmlValue, string f_XmlElementName)
    {
      try
      {
        if (String.IsNullOrEmpty(f_XmlValue))
        {
          return f_XmlValue;
        }
        // The loop walks from the end so that removing a character never shifts one still to be
        // checked; " 0a:1g " becomes "0A1".
        StringBuilder hexDigits = new StringBuilder(f_XmlValue.Trim());
        int i = hexDigits.Length;
        while (i > 0)
        {
          --i;
          switch (hexDigits[i])
          {
            case 'a':
              hexDigits[i] = 'A';
              break;
            case 'b':
              hexDigits[i] = 'B';
              break;
            case 'c':
              hexDigits[i] = 'C';
              break;
            case 'd':
              hexDigits[i] = 'D';
              break;
            case 'e':
              hexDigits[i] = 'E';
              break;
            case 'f':
              hexDigits[i] = 'F';
              break;
            case '0':
            case '1':
            case '2':
            case '3':
            case '4':
            case '5':
            case '6':
            case '7':
            case '8':
            case '9':
            case 'A':
            case 'B':
            case 'C':
            case 'D':
            case 'E':
            case 'F':
              break;
            case ':':
            case ';':
            case '<':
            case '=':
            case '>':
            case '?':
            case '@':
            default:
              hexDigits.Remove(i, 1);
              break;
          }
        }
        return hexDigits.ToString();
      }
      catch
      {
        throw new FiStoreException(eFiStoreExceptErr.WrongValue, null, 
                    eFiStoreExceptOperation.DecodeErrReport, 
                    f_XmlValue, f_XmlElementName, "TransformRawData");
      }
    }

    public string GetXmlValue(string f_ProtocolValue)
    {
      // Insertions run from the last even position down to 2, so earlier positions stay valid.
      // "A1B2C3" becomes "A1 B2 C3", and odd-length "ABCDE" becomes "AB CDE".
      StringBuilder inVal = new StringBuilder(f_ProtocolValue, f_ProtocolValue.Length * 2);
      Int32 nPos = (inVal.Length / 2) * 2;
      while (nPos > 2)
      {
        nPos -= 2;
        inVal.Insert(nPos, ' ');
      }
      return inVal.ToString();
    }
  }
}
