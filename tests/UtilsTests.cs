/*
 * Checks the CRC-32 accumulator and the reading of named files from the configuration bundle.
 */
using System.Text;
using Telbetec.Utils;
using Xunit;

namespace Telbetec.FiStore.Tests
{
    /// <summary>The bundle reading that every request rests on.</summary>
    public class UtilsTests
    {
        [Fact]
        public void Crc32GivesTheStandardCheckValue()
        {
            CCRC32 crc = new CCRC32();
            // The data is fed in two parts, and the result matches the CRC-32 check value of
            // "123456789", so the state carries across calls.
            crc.CalculateDataBlock(Encoding.ASCII.GetBytes("12345"));
            crc.CalculateDataBlock(Encoding.ASCII.GetBytes("6789"));
            Assert.Equal(0xCBF43926u, crc.GetCRC32Value());
        }

        [Fact]
        public void BundleFilesAreFoundByTheirNames()
        {
            using (CConfigFile file = new CConfigFile())
            {
                // "#" opens the bundle's index file. Names use backslashes, and after a failed
                // open, reads return false.
                Assert.Equal(eFileRetVal.AllOk, file.OpenFile("#"));
                Assert.True(file.ReadWholeArray(out string[] lines));
                Assert.Equal("FileVersion=3", lines[0]);
                Assert.Equal(eFileRetVal.AllOk, file.OpenFile("Subst\\VatTypes"));
                Assert.True(file.ReadWholeStr(out string text));
                Assert.Equal("P=Percent\nA=Amount\n", text);
                Assert.Equal(eFileRetVal.FileNotFound, file.OpenFile("Defs/Defs"));
                Assert.False(file.ReadWholeStr(out text));
            }
        }
    }
}
