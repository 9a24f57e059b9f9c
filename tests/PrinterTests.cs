/*
 * Drives printer requests end to end through TestHost. Each test connects a station object, claims
 * the printer for it, sends requests with Print, then checks the XML reply and the tab-separated
 * lines the printer received. Lines drops the first received line, which belongs to the claim, so
 * index 0 is the first request after it. Every test builds its own host on a fresh port, and
 * parallel runs are disabled for the assembly, so tests share no printer state.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static Telbetec.FiStore.Tests.TestHost;

namespace Telbetec.FiStore.Tests
{
    /// <summary>Printer requests of the station that holds the claim.</summary>
    public class PrinterTests
    {
        /// <summary>The printer lines after the claim.</summary>
        static string[] Lines(TestHost f_Host)
        {
            // Skip(1) drops the claim's line, so a test that sent nothing after claiming gets an
            // empty array.
            return f_Host.Printer.Received.Skip(1).ToArray();
        }

        [Fact]
        public void FiscalReceipt()
        {
            using (TestHost host = new TestHost())
            {
                // A plain object works as the station because the host keys queued requests and
                // sent replies by reference.
                object till = new object();
                host.ConnectAndClaim(till);
                // A fresh host starts at receipt number 1, and EndFiscalReceipt below reports the
                // same number.
                Assert.Equal("1", Value(host.Print(till, "BeginFiscalReceipt"), "ReceiptNumber"));
                // The description keeps its surrounding spaces on the wire (" Bread " in the
                // expected lines), while price and quantity pass through as written.
                Assert.Equal(0, ErrorCode(host.Print(till, "PrintRecItem",
                    "<Description> Bread </Description><Price>2.50</Price><Quantity>2</Quantity><VatInfo>1</VatInfo>")));
                // No Quantity is given here, and the expected line carries 1 in its place.
                host.Print(till, "PrintRecItem", "<Description>Milk</Description><Price>1.20</Price><VatInfo>2</VatInfo>");
                // The subtotal is 2.50 × 2 + 1.20 × 1 = 5.00 + 1.20 = 6.20.
                Assert.Equal("6.20", Value(host.Print(till, "PrintRecSubtotal"), "Subtotal"));
                XElement total = host.Print(till, "PrintRecTotal", "<Total>6.20</Total><Payment>10.00</Payment>");
                // The change is payment minus total: 10.00 − 6.20 = 3.80.
                Assert.Equal("3.80", Value(total, "Change"));
                Assert.Equal("1", Value(host.Print(till, "EndFiscalReceipt"), "ReceiptNumber"));
                // Each line holds the command, the REQ marker and the fields, all joined by tabs.
                // Item and total lines end with a trailing tab, as the expected strings show.
                Assert.Equal(new[] { "BeginFiscalReceipt\tREQ", "PrintRecItem\tREQ\t Bread \t2.50\t2\t1\t",
                                     "PrintRecItem\tREQ\tMilk\t1.20\t1\t2\t", "PrintRecSubtotal\tREQ",
                                     "PrintRecTotal\tREQ\t6.20\t10.00\t1\t", "EndFiscalReceipt\tREQ" }, Lines(host));

                // A second receipt on the same claim, voided instead of ended.
                host.Print(till, "BeginFiscalReceipt");
                host.Print(till, "PrintRecItem", "<Description>Tea</Description><Price>3</Price><VatInfo>1</VatInfo>");
                // Voiding with a reason gives no error, and the transaction state then reads Idle.
                Assert.Equal(0, ErrorCode(host.Print(till, "PrintRecVoid", "<Description>customer left</Description>")));
                Assert.Equal("Idle", Value(host.Print(till, "GetTransactionStatus"), "State"));
            }
        }

        [Fact]
        public void ReportsSettingsAndReads()
        {
            using (TestHost host = new TestHost())
            {
                object till = new object();
                host.ConnectAndClaim(till);
                // The ISO date-time goes to the printer as day, month, year, hours, minutes and
                // seconds with no separators: 15032026102030.
                host.Print(till, "SetDate", "<DateTime>2026-03-15T10:20:30</DateTime>");
                // Only the text up to the tens of minutes is compared, so time passing on the
                // printer clock between set and get does not fail the check.
                Assert.StartsWith("2026-03-15T10:2", Value(host.Print(till, "GetDate"), "DateTime"));
                // Index 0 after the claim is the SetDate request itself.
                Assert.Equal("SetDate\tREQ\t15032026102030", Lines(host)[0]);

                host.Print(till, "SetProperty", "<Name>Logo</Name><Value>on</Value>");
                Assert.Equal("on", Value(host.Print(till, "GetProperty", "<Name>Logo</Name>"), "Value"));
                host.Print(till, "SetFontAttribute", "<Font>2</Font><Height>24</Height><Bold>true</Bold>");
                // Bold was sent as true and reads back as 1, the form booleans take on the wire.
                Assert.Equal("1", Value(host.Print(till, "GetFontAttribute", "<Font>2</Font>"), "Bold"));

                // The first day report on this host gets number 1, and the DayReport counter then
                // reads 1.
                XElement z = host.Print(till, "MakeDayReport");
                Assert.Equal("1", Value(z, "ReportNumber"));
                Assert.Equal("1", Value(host.Print(till, "GetCounter", "<Counter>DayReport</Counter>"), "Value"));
                // Data item 4 comes back in date form, giving the date set at the start of this
                // test.
                Assert.Equal("2026-03-15", Value(host.Print(till, "GetData", "<DataItem>4</DataItem>"), "Value"));
                // No receipt was totalled in this test, so the grand total is 0.00.
                Assert.Equal("0.00", Value(host.Print(till, "GetAcumulators"), "GrandTotal"));

                host.Print(till, "AffirmInspectionRequest");
                Assert.Equal("1", Value(host.Print(till, "GetInspectionRequest"), "Pending"));
                // The first log record is the claim. It has no Data element, so Value returns
                // null.
                XElement log = host.Print(till, "GetNextLogRecord");
                Assert.Equal("Claim", Value(log, "Event"));
                Assert.Null(Value(log, "Data"));
            }
        }

        [Fact]
        public void GroupRequestSendsALinePerChild()
        {
            using (TestHost host = new TestHost())
            {
                object till = new object();
                host.ConnectAndClaim(till);
                // In a group request each Line child becomes its own printer line carrying its
                // Index. The empty second line goes out as a single space.
                XElement set = host.Print(till, "SetHeader", "<Line Index=\"1\">Corner Shop</Line><Line Index=\"2\"></Line>");
                Assert.Equal(0, ErrorCode(set));
                Assert.Equal(new[] { "SetHeader\tREQ\t1\tCorner Shop", "SetHeader\tREQ\t2\t " }, Lines(host));
                XElement line = host.Print(till, "GetHeaderLines", "<Index>1</Index>");
                Assert.Equal("Corner Shop", Value(line, "Text"));
            }
        }

        [Fact]
        public void BitmapSendsTheHeaderThenTheData()
        {
            using (TestHost host = new TestHost())
            {
                object till = new object();
                host.ConnectAndClaim(till);
                // A bitmap sends one H line with index, width and height, then one D line per Data
                // child. Hex text loses its separators and is upper-cased: "ff 00" becomes FF00
                // and "0a:ff" becomes 0AFF.
                XElement set = host.Print(till, "SetBitmap",
                    "<Index>1</Index><Width>16</Width><Height>2</Height><Data>ff 00</Data><Data>0a:ff</Data>");
                Assert.Equal(0, ErrorCode(set));
                Assert.Equal(new[] { "SetBitmap\tREQ\tH\t1\t16\t2", "SetBitmap\tREQ\tD\tFF00", "SetBitmap\tREQ\tD\t0AFF" }, Lines(host));
            }
        }

        [Fact]
        public void PackageAdjustmentJoinsTheVatBlocks()
        {
            using (TestHost host = new TestHost())
            {
                object till = new object();
                host.ConnectAndClaim(till);
                host.Print(till, "BeginFiscalReceipt");
                host.Print(till, "PrintRecItem", "<Description>Box</Description><Price>10.00</Price><VatInfo>1</VatInfo>");
                // Two VatAdjustment blocks whose children come in different orders. The wire
                // carries each block as code,amount, with blocks joined by semicolons.
                XElement adjust = host.Print(till, "PrintRecPackageAdjustment",
                    "<AdjustmentType>1</AdjustmentType><Description>Pack</Description>" +
                    "<VatAdjustment><VatInfo>1</VatInfo><Amount>0.50</Amount></VatAdjustment>" +
                    "<VatAdjustment><Amount>0.30</Amount><VatInfo>2</VatInfo></VatAdjustment>");
                Assert.Equal(0, ErrorCode(adjust));
                // Index 2 follows BeginFiscalReceipt (0) and PrintRecItem (1).
                Assert.Equal("PrintRecPackageAdjustment\tREQ\t1\tPack\t1,0.50;2,0.30", Lines(host)[2]);
                // The adjustment lowers the subtotal by both amounts: 10.00 − 0.50 − 0.30 = 9.20.
                Assert.Equal("9.20", Value(host.Print(till, "PrintRecSubtotal"), "Subtotal"));
            }
        }

        [Fact]
        public void VatTableSendsEachEntryAsCodeTypeValue()
        {
            using (TestHost host = new TestHost())
            {
                object till = new object();
                host.ConnectAndClaim(till);
                // The whole table goes out as one line. Entries are separated by tabs, and each
                // entry is code, type letter and value joined by comma and space. Percent becomes
                // P and Amount becomes A through the VatTypes substitution.
                XElement set = host.Print(till, "SetVatTable",
                    "<VatEntry><Code>1</Code><Type>Percent</Type><Value>20.00</Value></VatEntry>" +
                    "<VatEntry><Code>2</Code><Type>Amount</Type><Value>0.50</Value></VatEntry>");
                Assert.Equal(0, ErrorCode(set));
                Assert.Equal("SetVatTable\tREQ\t1, P, 20.00\t2, A, 0.50", Lines(host)[0]);
                // Reading entry 2 back turns A into Amount again.
                XElement entry = host.Print(till, "GetVatEntry", "<Code>2</Code>");
                Assert.Equal("Amount", Value(entry, "Type"));
                Assert.Equal("0.50", Value(entry, "Value"));
            }
        }

        [Fact]
        public void PrinterErrorsComeBackAsErrorResponses()
        {
            using (TestHost host = new TestHost())
            {
                object till = new object();
                host.ConnectAndClaim(till);
                // No receipt is open, so the printer's WrongState error comes back as error code 2
                // with its description.
                XElement error = host.Print(till, "EndFiscalReceipt");
                Assert.Equal(2, ErrorCode(error));
                Assert.Equal("WrongState (request): The command is not allowed in the printer's present state.", ErrorText(error));

                // NoErrorList: the end of the log is no error
                host.Print(till, "GetNextLogRecord");
                // The first call returns the claim record. The second reaches the end of the log,
                // which still gives error code 0.
                Assert.Equal(0, ErrorCode(host.Print(till, "GetNextLogRecord")));

                // BreakRspList: a payment type the printer does not have ends the group
                XElement types = host.Print(till, "SetPaymentTypes",
                    "<PaymentType Index=\"1\">Cash</PaymentType><PaymentType Index=\"9\">Gold</PaymentType><PaymentType Index=\"2\">Card</PaymentType>");
                // Gold (index 9) breaks the group after Cash, yet the group still reports success.
                // A break in the first child fails instead, as RuleTests shows.
                Assert.Equal(0, ErrorCode(types));
                // Cash and Gold reach the printer. Card, which comes after the break, is never
                // sent.
                Assert.Equal(2, Lines(host).Count(l => l.StartsWith("SetPaymentTypes")));
            }
        }
    }
}
