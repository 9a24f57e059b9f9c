/*
 * Reads named entries out of one packed file that sits beside the executing assembly. The file has
 * a 16-byte header (6-byte signature, ushort version, uint CRC, uint total data length), then the
 * entries' data back to back, then a list of 'name|length' lines. The stream, reader and file list
 * are static and opened and checked once, on the first OpenFile. Each instance only records the
 * start offset and length of one entry and seeks the shared stream when reading. Bytes read
 * through ReadBytes are XOR-decoded whenever the header version is nonzero. The '#' entry must
 * begin with a supported FileVersion line.
 */
namespace Telbetec.Utils
{
	using System;
	using System.Text;
	using System.IO;
	using System.Diagnostics;
	using System.Reflection;

	/// <summary>Class to work with Data file.</summary>
	[DebuggerDisplayAttribute("ConfigFile: File = \"{m_FileName}\", \nLast Error = {m_ErrCode}")]
	internal class CConfigFile : CAbstractDataFile
	{
		/// <summary>
		/// Applied by ReadBytes to every byte once the header version is nonzero.
		/// </summary>
		const byte c_ConstXor = 85;

		#region static part - Open Close config


		/// <summary>Static dispose of resources before End.</summary>
		public static void SDispose()	{ CloseCfgFile(); }

		/// <summary>
		/// Error, generated during opening Config Files.
		/// </summary>
		public static eFileRetVal CfgFileError { get { return s_GlobalError; } }


		/// <summary>Inner method for exitting from methods for correct INT value.</summary>
		protected eFileRetVal ExitFnct(eFileRetVal f_ErrCode)
		{
			// Records the code as this instance's last error and returns it.
			m_ErrCode = f_ErrCode;
			return f_ErrCode;
		}
		/// <summary>Inner method for exitting from methods for false bool value.</summary>
		protected bool ExitFnctBool(eFileRetVal f_ErrCode)
		{
			m_ErrCode = f_ErrCode;
			return false;
		}


		/// <summary>
		/// Method to open given file.
		/// </summary>
		/// <remarks>Opening and close config is not supported while file is opened.</remarks>
		/// <param name="f_FileName">File name.</param>
		/// <returns>True - opened OK, False - open failed.</returns>
		public override eFileRetVal OpenFile(string f_FileName)
		{
			// Opening again on the same instance drops the previous entry.
			if (!string.IsNullOrEmpty(this.m_FileName)) Close();

			m_FileName = f_FileName;
			m_CurrentFileStart = 0;
			m_CurrentFileLength = 0;

			// Open Cfg file and Close it immeadiately
			if (s_FileListArray == null)
			{
				// The shared file is opened and checked only once; after a failure s_GlobalError
				// stays set, and every later open returns it without retrying.
				eFileRetVal errCode = SOpenConfigFile();
				if (errCode != eFileRetVal.AllOk) return s_GlobalError;
			}

			try
			{
				// Entry data starts after the 16-byte header, with entries laid out in list order.
				// Example: a list of 'a|100' then 'b|50' gives 'b' a start of 116 and a length of
				// 50.
				m_CurrentFileStart = 16;
				foreach (string strFileInfo in s_FileListArray)
				{
					string[] strFileInfoParts = strFileInfo.Split('|');
					int length = int.Parse(strFileInfoParts[1]);

					// Names compare case-sensitively; a malformed list line lands in the catch and
					// is reported as not found.
					if (strFileInfoParts[0].Equals(f_FileName))
					{
						m_CurrentFileLength = length;
						break;
					}
					else
						m_CurrentFileStart += length;
				}
			}
			catch
			{
				m_CurrentFileStart = 0;
				m_CurrentFileLength = 0;
			}

			// If m_CurrentFileLength stills ZERO => File Not Found
			if (m_CurrentFileLength != 0)
				return this.ExitFnct(eFileRetVal.AllOk);
			else
			{
				m_CurrentFileStart = 0;
				return this.ExitFnct(eFileRetVal.FileNotFound);
			}
		}


		protected static string GetConfigFileName()
		{
			string fileName = Assembly.GetExecutingAssembly().Location;
			// The last three characters of the assembly path are replaced, so X.dll becomes X.bdc.
			fileName = fileName.Substring(0, fileName.Length - 3) + "bdc";
			return fileName;
		}

		/// <summary>Error handling in method <see cref="SOpenConfigFile"/>.</summary>
		protected static eFileRetVal SFileOpeningError(eFileRetVal f_ErrorCode)
		{
			// On failure the shared reader and stream are closed and the file list is cleared; the
			// code is stored as s_GlobalError either way.
			if (f_ErrorCode != eFileRetVal.AllOk)
			{
				if (s_BinaryFile != null)
					try
					{
						s_BinaryFile.Close();
					}
					catch
					{ }
				if (s_FileStream != null)
					try
					{
						s_FileStream.Close();
						s_FileStream.Dispose();
					}
					catch
					{ }

				s_FileListArray = null;
			}

			s_GlobalError = f_ErrorCode;
			return f_ErrorCode;
		}
		/// <summary>Method to open config file.</summary>
		/// <returns>Error error handling - ok or, fail</returns>
		protected static eFileRetVal SOpenConfigFile()
		{
			// Check that config is not corrupted
			if (CConfigFile.CfgFileError != eFileRetVal.AllOk)
				return CConfigFile.CfgFileError;

			// Open file, if needed
			if (s_FileStream == null)
			{
				try
				{
					// Shared read access lets others read the file while it stays open here.
					s_FileStream = new FileStream(GetConfigFileName(), FileMode.Open,
						FileAccess.Read, FileShare.Read);
				}
				catch
				{
					return SFileOpeningError(eFileRetVal.ConfigFileNotFound);
				}
			}

			// Create reader, if needed
			if (s_BinaryFile == null)
			{
				try
				{
					s_BinaryFile = new BinaryReader(s_FileStream);
				}
				catch
				{
					SFileOpeningError(eFileRetVal.ConfigFileNotFound);
				}
			}


			// Test config file
			eFileRetVal retError = TestConfigFile();

			// Not good - report error
			if (retError != eFileRetVal.AllOk) 
				return SFileOpeningError(retError);


			// read config file - file list
			CConfigFile oCf = new CConfigFile();

			// TestConfigFile has already filled s_FileListArray, so this OpenFile skips the static
			// open and only locates the '#' entry.
			retError = oCf.OpenFile("#");
			if (retError != eFileRetVal.AllOk) 
				return SFileOpeningError(eFileRetVal.ConfigFileVersionError_OldVersion);


			string[] strList;
			if (oCf.ReadWholeArray(out strList) == false) 
				return SFileOpeningError(eFileRetVal.ConfigFileVersionError_DataMismatch);


			if (strList == null || strList.Length == 0) 
				return SFileOpeningError(eFileRetVal.ConfigFileVersionError_DataMismatch);


			// check file version
			string strFileVersion;
			int iFileVersion;
			try
			{
				strFileVersion = strList[0];
				if (strFileVersion == null || strFileVersion.StartsWith("FileVersion=") == false)
					return SFileOpeningError(eFileRetVal.ConfigFileVersionError_DataMismatch);


				// Example: 'FileVersion=3' parses to 3; only values from s_MIN_CONFIG_VERSION to
				// s_CUR_CONFIG_VERSION, that is 2 to 3, pass.
				iFileVersion = int.Parse(strFileVersion.Remove(0, "FileVersion=".Length));
				if (iFileVersion > s_CUR_CONFIG_VERSION) return SFileOpeningError(eFileRetVal.ConfigFileVersionError_NewerVersion);
				if (iFileVersion < s_MIN_CONFIG_VERSION) return SFileOpeningError(eFileRetVal.ConfigFileVersionError_OldVersion);
			}
			catch
			{
				return SFileOpeningError(eFileRetVal.ConfigFileVersionError_DataMismatch);
			}

			// if everything is ok
			return SFileOpeningError(retError);
		}

		/// <summary>Class to close opened definition file.</summary>
		public static eFileRetVal CloseCfgFile()
		{
			try
			{
				// If nothing was opened, the null stream throws and ErrorOpeningFile is returned.
				s_FileStream.Close();
				s_BinaryFile.Close();

				s_FileStream = null;
				s_BinaryFile = null;

				s_FileListArray = null;
			}
			catch
			{
				return eFileRetVal.ErrorOpeningFile;
			}

			return eFileRetVal.AllOk;
		}
		/// <summary>Method to close opened file (if file is opened).</summary>
		public override eFileRetVal Close()
		{
			// Only this instance's entry is reset; the shared stream stays open for other
			// instances.
			m_CurrentFileStart = 0;
			m_CurrentFileLength = 0;
			m_FileName = null;

			return this.ExitFnct(eFileRetVal.AllOk);
		}

		/// <summary>Checking configFile version and check sum.</summary>
		protected static eFileRetVal TestConfigFile()
		{
			// retVal escalates: ErrorOpeningFile if positioning fails, ConfigDataError for any
			// later check, and AllOk only when the listed lengths add up to the header's data
			// length.
			eFileRetVal retVal = eFileRetVal.ErrorOpeningFile;

			try
			{
				s_FileStream.Seek(0, SeekOrigin.Begin);
				s_FileStream.Position = 0;
				retVal = eFileRetVal.ConfigDataError;

				// Zeroed first so the 6-byte signature is read without the XOR; the version, CRC
				// and length fields come straight from the reader.
				s_FileVersion = 0;

				byte[] bytesSign = ReadBytes(6);
				s_FileVersion = s_BinaryFile.ReadUInt16();

				uint crc32Exp = s_BinaryFile.ReadUInt32();
				uint filesLen = s_BinaryFile.ReadUInt32();
				// The CRC covers everything from offset 16 to the end, data and file list, read
				// through ReadBytes and so decoded.
				uint crc32Act = CalculateCRC32();

				if (crc32Act != crc32Exp)
					return retVal;

				Encoding enc = Encoding.ASCII;
				string signValue = enc.GetString(bytesSign);
				if (!signValue.Equals("E50cfg"))
					return retVal;

				if(s_FileVersion != 1) return eFileRetVal.ConfigFileVersionError_NewerVersion;

				// The file list follows the data at offset 16 + filesLen, so the data length must
				// leave room for it.
				if (filesLen >= s_FileStream.Length)
					return retVal;

				s_FileStream.Position = 16 + filesLen;
				bytesSign = ReadBytes((int)(s_FileStream.Length - 16 - filesLen));
				s_FileListArray = SplitStringToLines(enc.GetString(bytesSign));

				int calcLen = 0;
				foreach (string str in s_FileListArray)
				{
					string[] strParts = str.Split('|');
					calcLen += int.Parse(strParts[1]);
				}

				if (calcLen == filesLen)
					retVal = eFileRetVal.AllOk;
			}
			catch
			{ }

			return retVal;
		}
		/// <summary>
		/// Calculate CRC32 of file (10 K blocks)
		/// </summary>
		/// <returns>CRC32 calculated.</returns>
		protected static uint CalculateCRC32()
		{
			CCRC32 crc32 = new CCRC32();

			// Reads 10 KB blocks until one comes back short; when the remaining data is an exact
			// multiple, the loop ends with an empty read, which leaves the CRC unchanged.
			int iConstBlokLen = 10 * 0x400;

			s_FileStream.Position = 16;
			byte[] DataBlock;
			do
			{
				DataBlock = ReadBytes(iConstBlokLen);
				crc32.CalculateDataBlock(DataBlock);
			}
			while (DataBlock.Length == iConstBlokLen);

			return crc32.GetCRC32Value();
		}
		#endregion


		#region inner fields and properties

		/// <summary>
		/// One stream and reader serve every instance, so each read seeks to its own entry start
		/// first.
		/// </summary>
		protected static BinaryReader s_BinaryFile;
		protected static FileStream s_FileStream;


		protected static string[] s_FileListArray;
		protected static ushort s_FileVersion;
		protected static eFileRetVal s_GlobalError;


		/// <summary>
		/// A start of zero means no entry is open, since real entries begin at offset 16 or later.
		/// </summary>
		protected int m_CurrentFileStart;
		protected int m_CurrentFileLength;
		protected string m_FileName;
		protected eFileRetVal m_ErrCode;

		#endregion


		#region file config access methods

		/// <summary>
		/// Read all opened file.
		/// </summary>
		public override bool ReadWholeStr(out string f_Data)
		{
			f_Data = null;
			if(this.m_CurrentFileStart == 0)
				return this.ExitFnctBool(eFileRetVal.FileNotOpen);

			if(this.m_CurrentFileLength == 0)
				return this.ExitFnctBool(eFileRetVal.NoData);

			try
			{
				s_FileStream.Position = m_CurrentFileStart;
				// The entry's bytes are XOR-decoded by ReadBytes and then read as UTF-8.
				f_Data = Encoding.UTF8.GetString(ReadBytes(m_CurrentFileLength));

				if (f_Data == null)
					return this.ExitFnctBool(eFileRetVal.NoData);

				m_ErrCode = eFileRetVal.AllOk;
				return true;
			}
			catch
			{
				return false;
			}
		}

		protected static byte[] ReadBytes(int f_BytesToRead)
		{
			// May return fewer bytes than asked for at the end of the stream.
			byte[] ret = s_BinaryFile.ReadBytes(f_BytesToRead);

			switch(s_FileVersion)
			{
				case 0:
					break;
				default:
					for(int i=0; i<ret.Length; i++)
					{
						ret[i] ^= CConfigFile.c_ConstXor;
					}
					break;
			}

			return ret;
		}

		#endregion


		#region Exception class

		/// <summary>
		/// Maps file error codes to user messages. The parameterless form reports the global open
		/// error, and AllOk yields a null message, so Exception falls back to its default text.
		/// </summary>
		public sealed class DataException : Exception
		{
			public DataException()	: base(MakeMessage(CConfigFile.CfgFileError)) {}
			public DataException(eFileRetVal f_Error) : base (MakeMessage(f_Error)) {}

			private static string MakeMessage(eFileRetVal f_Error)
			{
				switch(f_Error)
				{
					case eFileRetVal.AllOk:						return null;
					case eFileRetVal.ConfigDataError:			return "Configuration file contains wrong data.";
					case eFileRetVal.ConfigFileNotFound:		return "Configuration file not found.";
					case eFileRetVal.ConfigFileVersionError_DataMismatch:	return "Configuration file data are not correct.";
					case eFileRetVal.ConfigFileVersionError_NewerVersion:	return "Newer configuration file. Please update FiStore.";
					case eFileRetVal.ConfigFileVersionError_OldVersion:		return "Old configuration file found. This version is no longer supported. Update server package.";
					case eFileRetVal.ErrorOpeningFile:
					case eFileRetVal.FileNotFound:
					case eFileRetVal.FileNotOpen:
					case eFileRetVal.NoData:
					case eFileRetVal.EndOfFile:					return "Configuration file is wrong or incomplette. Missing neccessary data definitions";
					default:									return "Unknown configuration file error: " + f_Error.ToString();
								
				}
			}
		}

		#endregion
	}
}
