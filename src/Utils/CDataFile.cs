namespace Telbetec.Utils
{
	using System.IO;
	using System.Text;


	/// <summary>
	/// Classs for handling non-config files.
	/// </summary>
	internal class CDataFile : CAbstractDataFile
	{
		protected StreamReader m_DataFile;

		/// <summary>
		/// Method to open given file.
		/// </summary>
		/// <param name="f_FileName">File name.</param>
		/// <returns>True - opened OK, False - open failed.</returns>
		public override eFileRetVal OpenFile(string f_FileName)
		{
			try
			{
				// Without an encoding StreamReader detects a byte order mark and falls back to
				// UTF-8.
				m_DataFile = new StreamReader(f_FileName);
				return eFileRetVal.AllOk;
			}
			catch
			{
				return eFileRetVal.ErrorOpeningFile;
			}
		}
		public virtual eFileRetVal OpenFile(string f_FileName, Encoding f_Encoding)
		{
			try
			{
				// false turns off byte order mark detection, so the given encoding is always used.
				m_DataFile = new StreamReader(f_FileName, f_Encoding, false);
				return eFileRetVal.AllOk;
			}
			catch
			{
				return eFileRetVal.ErrorOpeningFile;
			}
		}
		/// <summary>
		/// A null encoding name means the default open; an unknown name makes GetEncoding throw,
		/// and that is not caught here.
		/// </summary>
		public virtual eFileRetVal OpenFile(string f_FileName, string f_Encoding)
		{
			if (f_Encoding == null)
				return this.OpenFile(f_FileName);
			return this.OpenFile(f_FileName, Encoding.GetEncoding(f_Encoding));
		}

		/// <summary>
		/// Read line with data from data file.
		/// </summary>
		/// <param name="f_Line">Line read or null.</param>
		/// <returns>Read OK or not.</returns>
		public virtual bool ReadLine(out string f_Line)
		{
			f_Line = null;
			try
			{
				f_Line = m_DataFile.ReadLine();
				// ReadLine returns null at end of stream, so false means either end of file or a
				// read error.
				return (f_Line != null);
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Read all opened file.
		/// </summary>
		public override bool ReadWholeStr(out string f_Data)
		{
			f_Data = null;
			try
			{
				f_Data = m_DataFile.ReadToEnd();
				return (f_Data != null);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Method to close opened file (if file is opened, else error will be returned).
		/// </summary>
		public override eFileRetVal Close()
		{
			// Calling Close before OpenFile throws on the null reader and comes back as
			// ErrorOpeningFile.
			try
			{
				m_DataFile.Close();
			}
			catch
			{
				return eFileRetVal.ErrorOpeningFile;
			}
			return eFileRetVal.AllOk;
		}
	}
}
