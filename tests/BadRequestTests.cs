/*
 * Checks that the controller answers malformed or misplaced requests with an error response
 * carrying a specific code and a non-empty text. Each test builds a fresh TestHost and connects a
 * station object, or deliberately does not. It then posts or asks, and reads the code and text
 * with TestHost's static helpers. The cases cover XML that does not parse or is wrongly shaped,
 * unknown commands or devices, a station that never connected, and a second request sent while the
 * first waits on a silent printer. They also cover requests refused before reaching the printer,
 * after which the printer must still be usable.
 */
using System.Xml.Linq;
using Xunit;
using static Telbetec.FiStore.Tests.TestHost;

namespace Telbetec.FiStore.Tests
{
    /// <summary>Each bad request gets an error response with its code and text.</summary>
    public class BadRequestTests
    {
        /// <summary>
        /// Each row pairs a raw request body with the code its response must carry. The first row
        /// is cut off mid-element. The last row is a well-formed printer request from a station
        /// that has connected but never claimed the printer.
        /// </summary>
        [Theory]
        [InlineData("<Request><Command>PrinterState", 2113)]
        [InlineData("<Order><Command>PrinterState</Command><Device>Controller</Device></Order>", 2101)]
        [InlineData("<Order><Request></Request><Command>PrinterState</Command><Device>Controller</Device></Order>", 2114)]
        [InlineData("<Request>text<Command>PrinterState</Command><Device>Controller</Device></Request>", 2109)]
        [InlineData("<Request><Device>Controller</Device><PrinterStateReq/></Request>", 2103)]
        [InlineData("<Request><Command>PrinterState</Command><PrinterStateReq/></Request>", 2104)]
        [InlineData("<Request><Command>Dance</Command><Device>Controller</Device></Request>", 2202)]
        [InlineData("<Request><Command>PrintRecItem</Command><Device>Toaster</Device></Request>", 2201)]
        [InlineData("<Request><Command>PrintDayXReport</Command><Device>Controller</Device></Request>", 2203)]
        [InlineData("<Request><Command>PrintDayXReport</Command><Device>FiscalPrinter</Device><PrintDayXReportReq/></Request>", 1201)]
        public void BadRequestFromAConnectedStation(string f_Request, int f_nErrorCode)
        {
            using (TestHost host = new TestHost())
            {
                object station = new object();
                host.Connect(station);
                host.Post(station, f_Request);
                // Post does not hand back the reply, so the test waits, with a limit of 2, for the
                // message sent back to that station.
                XElement response = host.WaitMessage(station, 2);
                Assert.Equal(f_nErrorCode, ErrorCode(response));
                Assert.False(string.IsNullOrEmpty(ErrorText(response)));
            }
        }

        [Fact]
        public void StationThatIsNotConnectedIsRefused()
        {
            using (TestHost host = new TestHost())
            {
                // No Connect comes first, so the refusal text is checked word for word as well as
                // the code.
                XElement response = host.Ask(new object(), "PrinterState", "Controller");
                Assert.Equal(2301, ErrorCode(response));
                Assert.Equal("User_NotConnected (request): The station is not connected.", ErrorText(response));
            }
        }

        [Fact]
        public void SecondRequestWhileOneIsPrintingIsRefused()
        {
            using (TestHost host = new TestHost())
            {
                object holder = new object();
                host.ConnectAndClaim(holder);
                host.Printer.Silent = true;
                host.Post(holder, "<Request><Command>PrintDayXReport</Command><Device>FiscalPrinter</Device><PrintDayXReportReq/></Request>");
                // The silent printer leaves the report in progress, and WaitReceived(2) makes sure
                // it was sent before the second request is tried.
                host.Printer.WaitReceived(2);
                Assert.Equal(1301, ErrorCode(host.Print(holder, "PrintDayXReport")));
            }
        }

        [Fact]
        public void RejectedPrinterRequestLeavesThePrinterReady()
        {
            using (TestHost host = new TestHost())
            {
                object holder = new object();
                host.ConnectAndClaim(holder);
                // a value the request cannot be built from
                Assert.Equal(2210, ErrorCode(host.Print(holder, "ExportJournal", "<From>first</From><Count>1</Count>")));
                // a group without children leaves nothing to send
                Assert.Equal(9102, ErrorCode(host.Print(holder, "SetHeader")));
                // After both refusals the state is still Ready and a following report succeeds, so
                // neither refusal left a request pending.
                Assert.Equal("Ready", Value(host.Ask(holder, "PrinterState", "Controller"), "State"));
                Assert.Equal(0, ErrorCode(host.Print(holder, "PrintDayXReport")));
            }
        }
    }
}
