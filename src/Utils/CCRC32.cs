namespace Telbetec.Utils
{
	/// <summary> Class to calculte CRC for files</summary>
	internal class CCRC32
	{
		/// <summary>
		/// Starts with all bits set and is XORed with all bits set again at the end, as standard
		/// CRC-32 does.
		/// </summary>
		private uint m_dwCRC32 = 0xFFFFFFFF;
		// Lookup table array
		private static uint[] s_adwTable;


		public CCRC32()
		{
		}


		/// <summary>Reverse BITs in given Integer.</summary>
		/// <param name="dwInNum">Original integer.</param>
		/// <param name="byReversCount">Number of lower bytes to Revers.</param>
		/// <returns>Integer changed.</returns>
		private static uint ReverseBits(uint dwInNum, byte byReversCount)
		{
			uint dwOutNum = 0;

			for(; byReversCount > 0; byReversCount--)
			{
				dwOutNum = (dwOutNum << 1) | (dwInNum & 1);
				dwInNum = dwInNum >> 1;
			}

			return dwOutNum;
		}


		private static void SInitTable()
		{
			if(s_adwTable != null)
				return;

			// Builds the reflected table for the standard polynomial, so results match the common
			// CRC-32 and not the plain MSB-first variant.
			// Filled in a local array and published whole, so another thread never sees it half-filled.
			uint[] adwTable = new uint[0x100];

			uint dwPolynomial = 0x04C11DB7;		// Polynom for CRC-32

			for(uint dwByteNum = 0; dwByteNum <= 0xFF; dwByteNum++)
			{
				adwTable[dwByteNum] = ReverseBits(dwByteNum, 8) << 24;
				for (byte byBitNum = 0; byBitNum < 8; byBitNum++)
				{
					adwTable[dwByteNum] = (adwTable[dwByteNum] << 1) ^
							( ((adwTable[dwByteNum] & 0x80000000) != 0) ? dwPolynomial : 0 );
				}
				adwTable[dwByteNum] = ReverseBits(adwTable[dwByteNum], 32);
			}
			s_adwTable = adwTable;
		}


		/// <summary>
		/// Start new or continue CRC32 calculation.
		/// </summary>
		/// <param name="BytesArray">New data block.</param>
		public void CalculateDataBlock(byte[] BytesArray)
		{
			// The lazy init is not locked; two threads may both build the table, but the contents
			// are the same either way and each is only published once complete.
			if (s_adwTable == null) SInitTable();

			for (uint i = 0; i < (uint)BytesArray.Length; i++)
				m_dwCRC32 = ((m_dwCRC32 >> 8) ^ (s_adwTable[(m_dwCRC32 & 0xFF) ^ BytesArray[i]]));
		}

		/// <summary>
		/// Generate cCURENT CRC32.
		/// </summary>
		/// <returns>CRC32 of current data block.</returns>
		public uint GetCRC32Value()
		{
			return m_dwCRC32 ^ 0xFFFFFFFF;
		}
	}
}
