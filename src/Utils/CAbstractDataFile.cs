namespace Telbetec.Utils
{
	using System;

	/// <summary> Class to open data file. </summary>
	internal abstract class CAbstractDataFile : IDisposable
	{
		protected const int s_CUR_CONFIG_VERSION = 3;
		protected const int s_MIN_CONFIG_VERSION = 2;


		// basic Open/Close functionality

		public abstract eFileRetVal OpenFile(string f_FileName);


		// read functions

		public abstract bool ReadWholeStr(out string f_Data);

		/// <summary>
		/// Returns false both when reading fails and when splitting throws; f_DataLines is null in
		/// both cases.
		/// </summary>
		public virtual bool ReadWholeArray(out string[] f_DataLines)
		{
			f_DataLines = null;

			string strAllData;
			if (this.ReadWholeStr(out strAllData) == false)
				return false;

			try
			{
				f_DataLines = SplitStringToLines(strAllData);

				return true;
			}
			catch
			{
				return false;
			}
		}


		// close dataFile

		public abstract eFileRetVal Close();


		/// <summary>
		/// Split string to lines using '\n' character as separator.
		/// Replace '\r\n' and '\r' with '\n' before separation.
		/// </summary>
		/// <param name="f_InputString">String to split.</param>
		/// <returns>Splitted lines.</returns>
		public static string[] SplitStringToLines(string f_InputString)
		{
			// Empty lines are removed completely, so line numbers in the result do not match the
			// source, e.g. "a\r\n\r\nb\n" gives {"a","b"}.
			f_InputString = f_InputString.Replace("\r\n", "\n");
			f_InputString = f_InputString.Replace('\r', '\n');
			for (; f_InputString.IndexOf("\n\n") >= 0; f_InputString = f_InputString.Replace("\n\n", "\n")) ;
			for (; f_InputString.EndsWith("\n"); f_InputString = f_InputString.Substring(0, f_InputString.Length - 1)) ;

			// An empty input gives one empty string, not an empty array.
			return f_InputString.Split('\n');
		}


		#region IDisposable Members
		public virtual void Dispose()
		{
			Close();
		}

		#endregion
	}
}
