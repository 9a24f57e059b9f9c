namespace Telbetec.Utils
{
	using System;
	
	
	/// <summary> Utilites class. </summary>
	internal static class CUtil
	{
		public static bool IsTextBinary(string f_Text)
		{
			// Any control character except tab counts as binary, including CR and LF.
			if (f_Text == null) return false;

			foreach (char chr in f_Text)
				if (chr < ' ' && chr != '\t')
					return true;

			return false;
		}


		/// <summary>
		/// Separates string until character 'f_Separator'. 
		/// </summary>
		/// <param name="f_Separator">Character to search.</param>
		/// <param name="f_InStr">Start string, to long shorten after method.</param>
		/// <remarks>Method cuts of the part of the string, with separator.</remarks>
		/// <returns>The part of the string before separator.</returns>
		public static string SeparateStr(ref string f_InStr, char f_Separator)
		{
			if(f_InStr == null) return null;

			int pos = f_InStr.IndexOf(f_Separator);
			string strRes;
			if(pos < 0)
			{
				strRes = f_InStr;
				f_InStr = null;
			}
			else if(pos > 0)
			{
				strRes = f_InStr.Substring(0, pos);
				f_InStr = f_InStr.Remove(0, pos+1);
			}
			else
			{
				strRes = "";
				f_InStr = f_InStr.Remove(0, 1);
			}

			return strRes;
		}
	}
}
