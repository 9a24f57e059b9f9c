namespace Telbetec.Utils
{
	/// <summary>
	/// Results of config and data file operations; 0 means success and every other value is a
	/// specific failure.
	/// </summary>
	internal enum eFileRetVal
	{
		AllOk = 0, //All was successfull
		ErrorOpeningFile = 1, //Opening of the file with right directives failed
		ConfigFileNotFound = 2, //Config file cannot be found
		ConfigDataError = 3, //Some data in the config file cannot be read correctly
		ConfigFileVersionError_OldVersion = 4, //The version of the file is improper
		/// <summary>
		/// A newer config version means the file is newer than this code can read.
		/// </summary>
		ConfigFileVersionError_NewerVersion = 5, //The version of config file is newer, implementation must be done correctly
		ConfigFileVersionError_DataMismatch = 6, //The data does not match as specified by the version
		
		FileNotFound = 7, //Data file cannot be found
		FileNotOpen = 8, //Data file is not opened and file operation requested
		NoData = 9, //Request read operation when no data was loaded
		EndOfFile = 10 //End of file reached
	}
}
