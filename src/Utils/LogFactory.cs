namespace Telbetec.Utils
{
	using System;
	using System.IO;
	using System.Reflection;

	/// <summary>Log of the traffic on one data link (stations or printer port).</summary>
	internal interface IDataCommLogMsg
	{
		void Connect(object f_Source);
		void Disconnect(object f_Source);
		void ConnectionError(object f_Source, Exception f_Error);
		void ConnectionError(object f_Source, string f_Error);
		void ConnectionError(object f_Source, string f_Format, params object[] f_Args);
		/// <param name="f_bFlush">true writes the line to the file at once.</param>
		void ReadedData(object f_Source, string f_Data, bool f_bFlush);
		void ReadError(object f_Source, string f_Error);
		void SendStart(object f_Source);
		void SendEnd(object f_Source);
		/// <param name="f_bFlush">true writes the line to the file at once, else SendEnd does.</param>
		void SendData(object f_Source, string f_Data, bool f_bFlush);
		void SendError(object f_Source, Exception f_Error);
		void SendError(object f_Source, string f_Error);
	}

	/// <summary>Creates the traffic logs.</summary>
	internal static class LogFactory
	{
		/// <summary>
		/// The log is the text file "&lt;f_LogName&gt;.log" beside the assembly; lines are appended.
		/// </summary>
		public static IDataCommLogMsg CreateDataCommLog(string f_LogName)
		{
			string strDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			return new CDataCommLog(Path.Combine(strDir, f_LogName + ".log"));
		}

		/// <summary>Writes each event as one timestamped, tab-separated line.</summary>
		private sealed class CDataCommLog : IDataCommLogMsg, IDisposable
		{
			private readonly object m_Lock = new object();
			private StreamWriter m_Writer;

			public CDataCommLog(string f_FileName)
			{
				// Others may read the file while it is written.
				m_Writer = new StreamWriter(new FileStream(f_FileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
			}

			public void Dispose()
			{
				lock (m_Lock)
				{
					if (m_Writer != null) m_Writer.Dispose();
					m_Writer = null;
				}
			}

			private void Write(object f_Source, string f_Event, string f_Text, bool f_bFlush)
			{
				lock (m_Lock)
				{
					if (m_Writer == null) return;
					// Line breaks inside the data are written as "\n" so one event stays one line.
					m_Writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + f_Event + "\t" + f_Source
						+ (f_Text == null ? "" : "\t" + f_Text.Replace("\r", "\\r").Replace("\n", "\\n")));
					if (f_bFlush) m_Writer.Flush();
				}
			}

			public void Connect(object f_Source) { Write(f_Source, "Connect", null, true); }
			public void Disconnect(object f_Source) { Write(f_Source, "Disconnect", null, true); }
			public void ConnectionError(object f_Source, Exception f_Error) { Write(f_Source, "ConnectionError", f_Error.ToString(), true); }
			public void ConnectionError(object f_Source, string f_Error) { Write(f_Source, "ConnectionError", f_Error, true); }
			public void ConnectionError(object f_Source, string f_Format, params object[] f_Args) { Write(f_Source, "ConnectionError", string.Format(f_Format, f_Args), true); }
			public void ReadedData(object f_Source, string f_Data, bool f_bFlush) { Write(f_Source, "Read", f_Data, f_bFlush); }
			public void ReadError(object f_Source, string f_Error) { Write(f_Source, "ReadError", f_Error, false); }
			public void SendStart(object f_Source) { }
			public void SendEnd(object f_Source) { lock (m_Lock) { if (m_Writer != null) m_Writer.Flush(); } }
			public void SendData(object f_Source, string f_Data, bool f_bFlush) { Write(f_Source, "Send", f_Data, f_bFlush); }
			public void SendError(object f_Source, Exception f_Error) { Write(f_Source, "SendError", f_Error.ToString(), true); }
			public void SendError(object f_Source, string f_Error) { Write(f_Source, "SendError", f_Error, true); }
		}
	}
}
