/*
 * Parses a semicolon-separated list of decimal or 0x-prefixed hex error numbers into a list of
 * distinct integers. A null or empty config gives an empty list.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
	[DebuggerDisplay("ErrorNumList: Count = {this.Count}")]
	internal class ErrorNumList: List<int>
	{
		internal ErrorNumList(string f_Config): base(31)
		{
			if (f_Config == null || f_Config == "")
				return ;
			
			string[] aNums = f_Config.Split(';');
			// Entries that fail to parse are skipped silently, and so is an uppercase 0X prefix,
			// which reaches int.Parse.
			foreach (string strNum in aNums)
			{
				try
				{
					int num;
					if (strNum.StartsWith("0x"))
						num = System.Convert.ToInt32(strNum.Substring(2), 16);
					else
						num = int.Parse(strNum);
					if(!this.Contains(num))
						Add(num);
				}
				catch{}
			}
		}
	}
}
