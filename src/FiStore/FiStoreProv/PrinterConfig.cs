using System;

namespace Telbetec.FiStore.FiStoreProv
{
	/// <summary>
	/// Ovaj .Net COM server (FiscalPrinter), omogucava koriscenje nekih funkcija fiskalnih stampaca.
	/// Classa: PrinterConfig
	/// Ova classa cuva konfiguracione parametre stampaca.
	/// </summary>
	public static class PrinterConfig
	{
		#region LOCAL DECLARATIONS

		/// <summary>
		/// Set globally and shared by all devices in the process.
		/// </summary>
		public enum ePrinterType { Thermo, Matrix };

		#endregion

		#region INITIALIZATION

		static PrinterConfig()
		{
		}

		#endregion

		#region INTERNAL INTERFACE

		internal static PrinterConfig.ePrinterType PrinterType { get { return s_PrinterType; } }

		#endregion


		#region COM INTERFACE

		/// <summary>
		/// The name is not case-sensitive; an unknown name or value returns false and changes
		/// nothing. A null name or value throws.
		/// </summary>
		public static bool SetConfigValue(String f_Name, String f_Value)
		{
			switch(f_Name.ToUpper())
			{
				case "PRINTER_TYPE": return SetPrinterType(f_Value);
			}
			return false;
		}
		#endregion


		#region LOCALS

		/// <summary>
		/// Thermo unless SetConfigValue sets otherwise.
		/// </summary>
		private static ePrinterType s_PrinterType = ePrinterType.Thermo;	// Mogući tipovi su Thermo i Matrix

		#endregion
		#region LOCALS

		private static bool SetPrinterType(String f_Value)
		{
			switch(f_Value.ToUpper())
			{
				// "TERMO" is also accepted as a spelling of thermo.
				case "T":
				case "TERMO":
				case "THERMO":
					s_PrinterType = ePrinterType.Thermo;
					return true;
				case "M":
				case "MATRIX":
					s_PrinterType = ePrinterType.Matrix;
					return true;
			}
			return false;
		}
		#endregion
	}
}
