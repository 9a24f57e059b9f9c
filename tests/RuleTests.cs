/*
 * Tests the pieces that printer requests are built from, mostly without a host: value transforms
 * between XML and protocol text, substitution files, items shaped by definition lines, data block
 * templates, journal line splitting, request timeouts, response merging and bitwise flags.
 * DefinedReq, DefinedBlock and DefinedRsp pass their lines to ProcessConfigLine in their
 * constructors, as a definition file would. Request parses XML and calls Init with a retailer
 * request, and Xml renders a filled response as an XElement. The timeout test changes a global
 * PrinterConfig value and restores it in finally.
 */
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Telbetec.FiStore.FiStoreProv;
using Telbetec.FiStore.FiStoreProv.RequestResponses;
using Xunit;
using static Telbetec.FiStore.Tests.TestHost;

namespace Telbetec.FiStore.Tests
{
    /// <summary>The rules the printer requests rest on: transforms, timeouts, merging and group breaks.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Runs the protocol-direction transform, which must throw, and returns the exception so
        /// the caller can check ErrCode.
        /// </summary>
        static FiStoreException Fails(ITransformValue f_Transform, string f_Value)
        {
            return Assert.Throws<FiStoreException>(() => f_Transform.GetProtocolValue(f_Value, "Tag"));
        }

        [Fact]
        public void TransformNumStrTypes()
        {
            // Bool trims its input and accepts upper or lower case: " TRUE " gives 1 and false
            // gives 0.
            Assert.Equal("1", new TransformNumStr(TransformNumStr.eType.Bool).GetProtocolValue(" TRUE ", "B"));
            Assert.Equal("0", new TransformNumStr(TransformNumStr.eType.Bool).GetProtocolValue("false", "B"));
            // Number trims surrounding whitespace, the newline included.
            Assert.Equal("12.5", new TransformNumStr(TransformNumStr.eType.Number).GetProtocolValue(" 12.5\n", "N"));
            // DescString strips the tab and newline but keeps the spaces: "\t a b \n" becomes " a
            // b ".
            Assert.Equal(" a b ", new TransformNumStr(TransformNumStr.eType.DescString).GetProtocolValue("\t a b \n", "D"));
            // A description made only of a space and a no-break space fails as an invalid
            // description.
            Assert.Equal(eFiStoreExceptErr.User_InvalidDescription, Fails(new TransformNumStr(TransformNumStr.eType.DescString), " \u00A0 ").ErrCode);
            // NfPrintStr turns empty or whitespace-only text into one space.
            Assert.Equal(" ", new TransformNumStr(TransformNumStr.eType.NfPrintStr).GetProtocolValue("", "P"));
            Assert.Equal(" ", new TransformNumStr(TransformNumStr.eType.NfPrintStr).GetProtocolValue("\n  \n", "P"));
            // OptionalStr rejects a tab inside the value, since tabs separate fields on the wire.
            Assert.Equal(eFiStoreExceptErr.User_InvalidChar, Fails(new TransformNumStr(TransformNumStr.eType.OptionalStr), "a\tb").ErrCode);
            // Null input to Number fails with the cannot-transform error.
            Assert.Equal(eFiStoreExceptErr.FSE_STX_CANNOT_TRANSFORM, Fails(new TransformNumStr(TransformNumStr.eType.Number), null).ErrCode);
            // Empty protocol text reads back as a null XML value.
            Assert.Null(new TransformNumStr(TransformNumStr.eType.Number).GetXmlValue(""));
        }

        [Fact]
        public void TransformTimeBothWays()
        {
            // Protocol dates are ddMMyyyy, and DateAll drops the time part on the way out.
            Assert.Equal("15032021", new TransformTime(TransformTime.eFormat.DateOnly).GetProtocolValue("2021-03-15", "D"));
            Assert.Equal("15032021", new TransformTime(TransformTime.eFormat.DateAll).GetProtocolValue("2021-03-15T10:20:30", "D"));
            // ShortTime appends HHmm and LongTime appends HHmmss. Surrounding spaces are trimmed.
            Assert.Equal("150320211020", new TransformTime(TransformTime.eFormat.ShortTime).GetProtocolValue("2021-03-15T10:20:30", "T"));
            Assert.Equal("15032021102030", new TransformTime(TransformTime.eFormat.LongTime).GetProtocolValue(" 2021-03-15T10:20:30 ", "T"));
            // A value using slashes is returned unchanged instead of converted.
            Assert.Equal("2021/03/15T10:20:30", new TransformTime(TransformTime.eFormat.LongTime).GetProtocolValue("2021/03/15T10:20:30", "T"));

            // Back to XML, DateOnly gives yyyy-MM-dd and the other formats give a full ISO time:
            // ShortTime sets seconds to 00 and DateAll gives midnight.
            Assert.Equal("2021-03-15", new TransformTime(TransformTime.eFormat.DateOnly).GetXmlValue("15032021"));
            // Protocol text made only of zeros reads back as an empty string.
            Assert.Equal("", new TransformTime(TransformTime.eFormat.DateOnly).GetXmlValue("00000000"));
            Assert.Equal("2021-03-15T10:20:00", new TransformTime(TransformTime.eFormat.ShortTime).GetXmlValue("150320211020"));
            Assert.Equal("2021-03-15T10:20:30", new TransformTime(TransformTime.eFormat.LongTime).GetXmlValue("15032021102030"));
            Assert.Equal("2021-03-15T00:00:00", new TransformTime(TransformTime.eFormat.DateAll).GetXmlValue("15032021"));
            Assert.Equal("", new TransformTime(TransformTime.eFormat.LongTime).GetXmlValue("00000000000000"));
        }

        [Fact]
        public void TransformRawDataKeepsHexDigitsAndPairsThem()
        {
            TransformRawData raw = new TransformRawData();
            // Separators and spaces are dropped and letters upper-cased: " 0a:1b ff; " becomes
            // 0A1BFF.
            Assert.Equal("0A1BFF", raw.GetProtocolValue(" 0a:1b ff; ", "R"));
            // Back to XML the digits are split into pairs by spaces, and an odd last digit joins
            // the previous pair: "A1B2C" becomes "A1 B2C".
            Assert.Equal("A1 B2 C3", raw.GetXmlValue("A1B2C3"));
            Assert.Equal("A1 B2C", raw.GetXmlValue("A1B2C"));
        }

        [Fact]
        public void SubstituteValueModesDecideWhatAnUnknownValueBecomes()
        {
            // VatTypes maps P to Percent and A to Amount. The modes differ on unknown values:
            // UnknownNull gives null, LeaveProt keeps unknown protocol text going to XML, LeaveXml
            // keeps unknown XML text going out, and LeaveBoth keeps both.
            Assert.Equal("P", new SubstituteValue("VatTypes", SubstituteValue.eSubstType.UnknownNull).GetProtocolValue(" Percent ", "T"));
            Assert.Null(new SubstituteValue("VatTypes", SubstituteValue.eSubstType.UnknownNull).GetProtocolValue("Other", "T"));
            Assert.Null(new SubstituteValue("VatTypes", SubstituteValue.eSubstType.LeaveProt).GetProtocolValue("Other", "T"));
            Assert.Equal("X", new SubstituteValue("VatTypes", SubstituteValue.eSubstType.LeaveProt).GetXmlValue("X"));
            Assert.Equal("Other", new SubstituteValue("VatTypes", SubstituteValue.eSubstType.LeaveXml).GetProtocolValue("Other", "T"));
            Assert.Null(new SubstituteValue("VatTypes", SubstituteValue.eSubstType.LeaveXml).GetXmlValue("X"));
            Assert.Equal("Amount", new SubstituteValue("VatTypes", SubstituteValue.eSubstType.LeaveBoth).GetXmlValue("A"));
            // A substitution file that is not found gives null even in LeaveBoth mode.
            Assert.Null(new SubstituteValue("NoSuchFile", SubstituteValue.eSubstType.LeaveBoth).GetXmlValue("A"));
        }

        /// <summary>
        /// An IDataSrc over a plain array, so the test can change the choosing value between calls.
        /// </summary>
        sealed class Values : DataDefinedTransform.IDataSrc
        {
            public string[] Data;
            public int DataCount { get { return Data.Length; } }
            public string GetDataStr(int f_nDataPos) { return Data[f_nDataPos]; }
        }

        [Fact]
        public void DataDefinedTransformIsChosenByAnotherValue()
        {
            Values source = new Values { Data = new[] { "4" } };
            // The value at position 0 of the source picks the transform from DataItemTypes on each
            // call: 4 gives the date form, and 1 leaves the text as it is.
            DataDefinedTransform transform = new DataDefinedTransform("DataItemTypes", source, 0);
            Assert.Equal("2026-03-15", transform.GetXmlValue("15032026"));
            source.Data[0] = "1";
            Assert.Equal("15032026", transform.GetXmlValue("15032026"));
            // At position 3, beyond the source's single value, the text comes back unchanged.
            Assert.Equal("15032026", new DataDefinedTransform("DataItemTypes", source, 3).GetXmlValue("15032026"));
        }

        /// <summary>
        /// Uses the code's own item and a fresh retailer request.
        /// </summary>
        static IReqItem Request(ReqRspCode f_Code, string f_Xml)
        {
            return Request(f_Code, f_Xml, null);
        }

        /// <summary>Reads the request into the given item, or into the code's own one.</summary>
        static IReqItem Request(ReqRspCode f_Code, string f_Xml, IReqItem f_Item, SimpleRtlRequest f_Retailer = null)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(f_Xml);
            // The factory item is created only when none is passed, so tests can supply DefinedReq
            // or DefinedBlock instances.
            if (f_Item == null) ReqRspFactory.CreateReqItem(f_Code, out f_Item);
            // A retailer request passed in lets the test read back the items Init places in it.
            f_Item.Init(doc.DocumentElement, f_Retailer ?? new SimpleRtlRequest(f_Code));
            return f_Item;
        }

        static XElement Xml(SimpleDataRspItem f_Response)
        {
            XmlDocument doc = new XmlDocument();
            // The root is in the namespace Ns, so Element(Ns + name) finds the children that
            // FillXml adds.
            doc.LoadXml("<?xml version=\"1.0\"?><Response xmlns=\"http://www.telbetec.sk/retail/namespace\"/>");
            // FillXml hands back the node it built, which is reparsed as an XElement.
            f_Response.FillXml(doc, out XmlNode node);
            return XElement.Parse(node.OuterXml);
        }

        // Items defined by the given lines, as a definition file in the bundle would define them.
        sealed class DefinedReq : SimpleReqItem
        {
            /// <summary>
            /// The ResetPrinter code gives the command name seen in the messages, and the lines set
            /// the values.
            /// </summary>
            public DefinedReq(params string[] f_Lines) : base(ReqRspCode.ResetPrinter)
            {
                foreach (string line in f_Lines) ProcessConfigLine(line);
            }
        }

        sealed class DefinedBlock : DataBlockGrpReqItem
        {
            public DefinedBlock(params string[] f_Lines) : base(ReqRspCode.ResetPrinter)
            {
                foreach (string line in f_Lines) ProcessConfigLine(line);
            }
        }

        sealed class DefinedRsp : SimpleDataRspItem
        {
            public DefinedRsp(params string[] f_Lines) : base(ReqRspCode.ResetPrinter)
            {
                foreach (string line in f_Lines) ProcessConfigLine(line);
            }
        }

        [Fact]
        public void RequestDefinitionLinesShapeTheValues()
        {
            // an Or position combines repeated values into one
            IReqItem flags = Request(ReqRspCode.ResetPrinter, "<ResetPrinterReq><Flag>1</Flag><Flag>2</Flag></ResetPrinterReq>",
                                     new DefinedReq("Head=Flag", "Or=0"));
            // Or=0 combines the Flag values with bitwise OR: 1 | 2 = 3.
            flags.FillMessage(out string message);
            Assert.Equal("ResetPrinter\tREQ\t3\n", message);

            // a Subst position past the last name, which MaxCount allows, converts that value back
            IReqItem types = Request(ReqRspCode.ResetPrinter, "<ResetPrinterReq><Type>A</Type><Type>B</Type><Type>P</Type></ResetPrinterReq>",
                                     new DefinedReq("MaxCount=3", "Head=Type", "Subst2=VatTypes"));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Ident/>");
            types.AddResponseIdent(doc.DocumentElement, "", "2\tHead:A;B;C");
            // The third Type value, P, is converted by Subst2 through VatTypes into Percent.
            Assert.Equal("Percent", doc.DocumentElement.LastChild.InnerText);
        }

        [Fact]
        public void DataBlockRequestsFillTheirTemplate()
        {
            // ten values: %10 is not taken for %1 followed by a 0
            SimpleRtlRequest blocks = new SimpleRtlRequest(ReqRspCode.ResetPrinter);
            // The template is filled from the defaults: %1 gives 7 and %10 gives last, so a
            // two-digit position is read whole.
            Request(ReqRspCode.ResetPrinter, "<ResetPrinterReq/>",
                    new DefinedBlock("Head=A\tB\tC\tD\tE\tF\tG\tH\tI\tJ", "Default=7\t1\t\t\t\t\t\t\t\tlast",
                                     "StartItemPos=1", "CountItemPos=2", "CmdTemplate=%1\t%10\t%l"),
                    blocks);
            // The block puts its built item into the retailer request, where it is read back as
            // item 0.
            blocks.GetRequestItem(0).FillMessage(out string message);
            Assert.Equal("ResetPrinter\tREQ\t7\tlast\t7\n", message);

            // an ident naming more values than the command has writes those it has
            IReqItem report = Request(ReqRspCode.PrintReport, "<PrintReportReq><ReportType>1</ReportType><From>3</From><To>7</To></PrintReportReq>");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Ident/>");
            // The ident names four heads but the command has three values, so 1, 3 and 7 are
            // written and Extra adds nothing, giving "137".
            new DataBlockValReqItem(report, 0).AddResponseIdent(doc.DocumentElement, "", "2\tHead:Type;From;To;Extra");
            Assert.Equal("137", doc.DocumentElement.InnerText);
        }

        [Fact]
        public void JournalLineKeepsEveryValueWhenItsNodeIsRenamed()
        {
            IReqItem request = Request(ReqRspCode.ExportJournal, "<ExportJournalReq><JournalType>3</JournalType><From>1</From><Count>1</Count></ExportJournalReq>");
            ISplitRcvData split = new JournalSplitData();
            split.ResetState(request, "Data;Line");
            string data = "Item\tBread\t2.50\t2\t1";
            // SplitData accepts the item line. Only its effect on the node is checked afterwards.
            Assert.True(split.SplitData(ref data, out string header, out string value));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Other><LineType>Item</LineType><Kept/></Other>");
            XmlNode node = doc.DocumentElement;
            // The node is renamed JournalLine, its existing children stay, and a child named after
            // the line type Item is appended.
            split.ModifyXmlNode(doc, ref node);
            Assert.Equal("JournalLine", node.Name);
            Assert.Equal(new[] { "LineType", "Kept", "Item" }, node.ChildNodes.Cast<XmlNode>().Select(n => n.Name));
        }

        [Fact]
        public void ItemTimeOutGrowsWithTheRange()
        {
            IReqItem report = Request(ReqRspCode.PrintReport, "<PrintReportReq><ReportType>1</ReportType><From>3</From><To>7</To></PrintReportReq>");
            // From 3 to 7 covers 7 − 3 + 1 = 5 units, so the timeout is 5000 + 100 × 5 = 5500.
            Assert.Equal(5000 + 100 * 5, report.ReqTimeOut);
            try
            {
                // With type M the same request gives 15000 + 300 × 5 = 16500, so the timeout is
                // computed when read, not fixed at Init.
                PrinterConfig.SetConfigValue("PRINTER_TYPE", "M");
                Assert.Equal(15000 + 300 * 5, report.ReqTimeOut);
            }
            finally
            {
                // PrinterConfig is global to all tests, so the T type is restored even if the
                // assertion fails.
                PrinterConfig.SetConfigValue("PRINTER_TYPE", "T");
            }
            IReqItem bad = Request(ReqRspCode.PrintReport, "<PrintReportReq><ReportType>1</ReportType><From>3</From></PrintReportReq>");
            // Without To no range is counted, leaving the base 5000.
            Assert.Equal(5000, bad.ReqTimeOut);
        }

        [Fact]
        public void MergeDataJoinsTheFieldsOfAJournalLine()
        {
            IReqItem request = Request(ReqRspCode.ExportJournal, "<ExportJournalReq><JournalType>4</JournalType><From>1</From><Count>1</Count></ExportJournalReq>");
            SimpleDataRspItem response = new SimpleDataRspItem(ReqRspCode.ExportJournal);
            response.Init("ExportJournal\tRSP\t0\tText\tone\ttwo\n", request);
            // For journal type 4 the fields after the line type are joined into Text with their
            // tabs kept.
            Assert.Equal("Text\tone\ttwo", Xml(response).Element(Ns + "Text").Value);

            // with more columns the leading fields keep theirs, the rest join in the last
            DefinedRsp columns = new DefinedRsp("Head=A\tB\tC", "MergeData=1");
            columns.Init("ResetPrinter\tRSP\t0\t1\t2\t3\t4\n", null);
            // With three heads and four values, A and B take 1 and 2, and C takes "3\t4".
            Assert.Equal(new[] { "1", "2", "3\t4" }, Xml(columns).Elements().Select(e => e.Value));
            // without Head only a single value is taken
            Assert.Equal(eFiStoreExceptErr.BadRspDataCount,
                         Assert.Throws<FiStoreException>(() => new DefinedRsp().Init("ResetPrinter\tRSP\t0\t1\t2\n", null)).ErrCode);

            SimpleDataRspItem counts = new SimpleDataRspItem(ReqRspCode.GetJournalStorageInfo);
            // A single value is too few for this response, so Init fails with BadRspDataCount.
            Assert.Equal(eFiStoreExceptErr.BadRspDataCount,
                         Assert.Throws<FiStoreException>(() => counts.Init("GetJournalStorageInfo\tRSP\t0\t4\n", null)).ErrCode);
        }

        [Fact]
        public void BreakInTheFirstChildFailsTheGroup()
        {
            using (TestHost host = new TestHost())
            {
                object till = new object();
                host.ConnectAndClaim(till);
                XElement types = host.Print(till, "SetPaymentTypes",
                    "<PaymentType Index=\"9\">Gold</PaymentType><PaymentType Index=\"1\">Cash</PaymentType>");
                // When Gold (index 9) comes first, the break fails the whole group with error code
                // 4. Only the claim's line and Gold's line reach the printer.
                Assert.Equal(4, ErrorCode(types));
                Assert.Equal(2, host.Printer.Received.Length);
            }
        }

        [Fact]
        public void BitwiseSubstitutionNamesEachSetBit()
        {
            SubstBitwiseValue flags = new SubstBitwiseValue("FmHeaderFlags");
            // Each set bit is named and the names are joined by semicolons, so 7 gives three
            // names. 0 gives None, and 8, for which the file names nothing, gives an empty string.
            Assert.Equal("Fiscalized;Training;HasRecords", flags.GetXmlValue("7"));
            Assert.Equal("None", flags.GetXmlValue("0"));
            Assert.Equal("", flags.GetXmlValue("8"));
        }
    }
}
