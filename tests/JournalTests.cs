/*
 * Drives the journal, fiscal memory, display and device commands after one fixed receipt has been
 * printed. Each test starts from ReceiptPrinted's claim, fixed date and single Bread item. The
 * tests then compare both the XML replies and either the raw lines the printer received or the
 * printer logic's own state. This means a change in how a request is turned into printer lines, or
 * in how a reply is turned into XML, shows up here.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static Telbetec.FiStore.Tests.TestHost;

namespace Telbetec.FiStore.Tests
{
    /// <summary>Fiscal memory, journal, display and device commands.</summary>
    public class JournalTests
    {
        /// <summary>Claims the printer and prints one receipt: journal lines Header, Item, Total, End.</summary>
        static object ReceiptPrinted(TestHost f_Host)
        {
            object till = new object();
            f_Host.ConnectAndClaim(till);
            // The date is fixed so that the exported header's Date and Time can be checked against
            // known values.
            f_Host.Print(till, "SetDate", "<DateTime>2026-03-15T10:20:30</DateTime>");
            f_Host.Print(till, "BeginFiscalReceipt");
            f_Host.Print(till, "PrintRecItem", "<Description>Bread</Description><Price>2.50</Price><Quantity>2</Quantity><VatInfo>1</VatInfo>");
            f_Host.Print(till, "PrintRecTotal", "<Total>5.00</Total><Payment>5.00</Payment>");
            f_Host.Print(till, "EndFiscalReceipt");
            return till;
        }

        [Fact]
        public void ExportJournalSendsALinePerJournalLine()
        {
            using (TestHost host = new TestHost())
            {
                object till = ReceiptPrinted(host);
                XElement export = host.Print(till, "ExportJournal", "<From>1</From><Count>2</Count>", "ElectronicJournal");
                Assert.Equal(0, ErrorCode(export));
                Assert.Equal(new[] { "ExportJournal\tREQ\tD\t1", "ExportJournal\tREQ\tD\t2" }, host.Printer.Received.Skip(6));
                XElement[] lines = export.Descendants(Ns + "JournalLine").ToArray();
                Assert.Equal(2, lines.Length);
                Assert.Equal("Header", Value(lines[0], "LineType"));
                Assert.Equal("2026-03-15", Value(lines[0], "Date"));
                Assert.StartsWith("10:20:", Value(lines[0], "Time"));
                XElement item = lines[1].Element(Ns + "Item");
                // The Item element's children come back in order as description, price, quantity
                // and VAT info, each as the text given in the request.
                Assert.Equal(new[] { "Bread", "2.50", "2", "1" }, item.Elements().Select(e => e.Value));
            }
        }

        [Theory]
        [InlineData("1", "Text", "Item Bread 2.50 2 1", "01")]
        [InlineData("2", "Text", "4974656D20427265616420322E353020322031", null)]
        [InlineData("4", "Text", "Item Bread 2.50 2 1", null)]
        public void JournalLinesComeInTheKindTheRequestNames(string f_Type, string f_Element, string f_Text, string f_Flags)
        {
            using (TestHost host = new TestHost())
            {
                object till = ReceiptPrinted(host);
                XElement export = host.Print(till, "GetJournalLinesData",
                    "<JournalType>" + f_Type + "</JournalType><From>2</From><Count>1</Count>", "ElectronicJournal");
                XElement text = export.Descendants(Ns + f_Element).Single();
                Assert.StartsWith(f_Text, text.Value);
                Assert.Equal(f_Flags, (string)text.Attribute("Flags"));
            }
        }

        [Fact]
        public void FiscalMemoryRecordNamesItsFlagsAndSplitsItsValues()
        {
            using (TestHost host = new TestHost())
            {
                object till = ReceiptPrinted(host);
                host.Print(till, "MakeDayReport");
                // After MakeDayReport, record 1 is of kind DayReport with the values 5.00 and 1.
                // Record 2 does not exist and answers code 4.
                XElement record = host.Print(till, "GetFmTableRecord", "<Number>1</Number>", "FiscalMemory");
                Assert.Equal("DayReport", Value(record, "Kind"));
                Assert.Equal(new[] { "5.00", "1" }, record.Descendants(Ns + "Value").Select(e => e.Value));
                Assert.Equal(4, ErrorCode(host.Print(till, "GetFmTableRecord", "<Number>2</Number>", "FiscalMemory")));

                // After a fiscal id is stored, the header lists Fiscalized and HasRecords and
                // gives the id first among its values.
                host.Print(till, "StoreFiscalID", "<FiscalId>FID-9</FiscalId>", "FiscalMemory");
                XElement header = host.Print(till, "GetFmTableHeader", "", "FiscalMemory");
                Assert.Equal(new[] { "Fiscalized", "HasRecords" }, header.Descendants(Ns + "Status").Select(e => e.Value));
                Assert.Equal(new[] { "FID-9", "1" }, header.Descendants(Ns + "Value").Select(e => e.Value));
            }
        }

        [Fact]
        public void JournalDisplayAndDeviceCommands()
        {
            using (TestHost host = new TestHost())
            {
                object till = ReceiptPrinted(host);
                Assert.Equal(0, ErrorCode(host.Print(till, "OpenJournalSegment", "<From>2</From><To>3</To>", "ElectronicJournal")));
                XElement segment = host.Print(till, "GetJournalSegmentLine",
                    "<JournalType>4</JournalType><From>1</From><Count>2</Count>", "ElectronicJournal");
                Assert.Equal(new[] { "Item Bread 2.50 2 1", "Total 5.00 5.00 1" }, segment.Descendants(Ns + "Text").Select(e => e.Value));
                Assert.Equal("4", Value(host.Print(till, "GetJournalStorageInfo", "", "ElectronicJournal"), "LineCount"));
                Assert.Equal("1", Value(host.Print(till, "GetDocumentJournalInfo", "<ReceiptNumber>1</ReceiptNumber>", "ElectronicJournal"), "FirstLine"));

                Assert.Equal(0, ErrorCode(host.Print(till, "DisplayTextAt", "<Row>1</Row><Column>0</Column><Text> Total 5.00</Text>", "CustomerLineDisplay")));
                // The display keeps the text exactly as sent, leading space included, and
                // ClearDisplay empties it.
                Assert.Equal(" Total 5.00", host.Printer.Logic.Display);
                Assert.Equal(0, ErrorCode(host.Print(till, "ClearDisplay", "", "CustomerLineDisplay")));
                Assert.Equal("", host.Printer.Logic.Display);
                host.Print(till, "CutPaper");
                host.Print(till, "OpenDrawer");
                Assert.Equal(0, ErrorCode(host.Print(till, "SoundImmediate", "<Frequency>440</Frequency><Duration>100</Duration>")));
                // CutPaper adds a Cut line to the journal. The last three printer lines show
                // OpenDrawer sent with 1, and SoundImmediate sent with its frequency and duration
                // in request order.
                Assert.Equal("Cut", host.Printer.Logic.Journal.Last());
                Assert.Equal(new[] { "CutPaper\tREQ", "OpenDrawer\tREQ\t1", "SoundImmediate\tREQ\t440\t100" },
                             host.Printer.Received.Skip(host.Printer.Received.Length - 3));
            }
        }
    }
}
