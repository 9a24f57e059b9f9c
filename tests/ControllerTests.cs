/*
 * Covers the requests the controller answers without the printer, and how it tracks stations and
 * the single claim on the printer. Each test starts a fresh TestHost and uses plain objects as
 * stations. ConnectAndClaim brings a station to holding the printer. Other stations then see it as
 * occupied and are refused a claim, and they are told by event when it is released or forced free.
 * Stations added to host.Gone can no longer be sent messages, and the tests check that they do not
 * stop the remaining stations from being told. The last tests check version data and the notice
 * stations get when the controller is disposed.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static Telbetec.FiStore.Tests.TestHost;

namespace Telbetec.FiStore.Tests
{
    /// <summary>What the controller answers itself.</summary>
    public class ControllerTests
    {
        [Fact]
        public void ConnectAnswersOkAndNeedsBothIds()
        {
            using (TestHost host = new TestHost())
            {
                object station = new object();
                // A connect carrying only a PosId is refused, with a text naming the missing
                // OperatorId. One carrying only an OperatorId gets a different code, even with a
                // schemaVersion attribute present.
                XElement noOperator = host.Ask(station, "ConnectServicePoint", "Controller",
                    "<ConnectServicePointReq><PosId>1</PosId></ConnectServicePointReq>");
                Assert.Equal(2108, ErrorCode(noOperator));
                Assert.Contains("has no OperatorId element", ErrorText(noOperator));
                XElement noPos = host.Ask(station, "ConnectServicePoint", "Controller",
                    "<ConnectServicePointReq schemaVersion=\"2.1\"><OperatorId>7</OperatorId></ConnectServicePointReq>");
                Assert.Equal(2107, ErrorCode(noPos));

                // The successful connect answers code 0 and echoes its command name.
                XElement ok = host.Connect(station);
                Assert.Equal(0, ErrorCode(ok));
                Assert.Equal("ConnectServicePoint", Value(ok, "Command"));
            }
        }

        [Fact]
        public void DisconnectForgetsTheStationButNotWhileItHoldsThePrinter()
        {
            using (TestHost host = new TestHost())
            {
                object station = new object();
                Assert.Equal(0, ErrorCode(host.ConnectAndClaim(station)));
                // DisconnectServicePoint goes to the Controller device with an empty body and is
                // refused while the station holds the printer; it only succeeds after Release.
                Assert.Equal(2302, ErrorCode(host.Print(station, "DisconnectServicePoint", "", "Controller")));

                Assert.Equal(0, ErrorCode(host.Ask(station, "Release", "FiscalPrinter")));
                Assert.Equal(0, ErrorCode(host.Print(station, "DisconnectServicePoint", "", "Controller")));
                // forgotten: only a connect is taken from it now
                Assert.Equal(2301, ErrorCode(host.Ask(station, "PrinterState", "Controller")));
            }
        }

        [Fact]
        public void PrinterStateFollowsTheClaim()
        {
            using (TestHost host = new TestHost())
            {
                object holder = new object(), other = new object();
                Assert.Equal(0, ErrorCode(host.Connect(other)));
                // State depends on who asks: Free before any claim, then Ready for the holder and
                // Occupied for any other station.
                Assert.Equal("Free", Value(host.Ask(other, "PrinterState", "Controller"), "State"));

                host.ConnectAndClaim(holder);
                Assert.Equal("Ready", Value(host.Ask(holder, "PrinterState", "Controller"), "State"));
                Assert.Equal("Occupied", Value(host.Ask(other, "PrinterState", "Controller"), "State"));

                // while the printer does not answer, the holder's request stays in progress
                host.Printer.Silent = true;
                // The silent printer never answers, so after WaitReceived(2) confirms the report
                // was sent, the holder sees Busy with an ItemCount of 1.
                host.Post(holder, "<Request><Command>PrintDayXReport</Command><Device>FiscalPrinter</Device><PrintDayXReportReq/></Request>");
                host.Printer.WaitReceived(2);
                XElement busy = host.Ask(holder, "PrinterState", "Controller");
                Assert.Equal("Busy", Value(busy, "State"));
                Assert.Equal("1", Value(busy, "ItemCount"));
            }
        }

        [Fact]
        public void SecondClaimIsRefusedAndToldWhenThePrinterIsFreed()
        {
            using (TestHost host = new TestHost())
            {
                object holder = new object(), gone = new object(), other = new object();
                Assert.Equal(0, ErrorCode(host.ConnectAndClaim(holder)));
                // A successful claim sends exactly one line, Claim\tREQ, to the printer.
                Assert.Equal("Claim\tREQ", host.Printer.Received.Single());
                host.Connect(gone);
                // Both later claims get the same refusal code, and the test later expects the
                // refused station other to be told when the printer is freed.
                Assert.Equal(1203, ErrorCode(host.Ask(gone, "Claim", "FiscalPrinter")));
                host.Connect(other);
                Assert.Equal(1203, ErrorCode(host.Ask(other, "Claim", "FiscalPrinter")));

                // a station that can no longer be told does not keep the next one from being told
                host.Gone.Add(gone);
                // gone is one of the refused claimants and can no longer be told, yet other still
                // receives PrinterFreed within the wait of 3.
                Assert.Equal(0, ErrorCode(host.Ask(holder, "Release", "FiscalPrinter")));
                Assert.Equal("PrinterFreed", Value(host.WaitMessage(other, 3), "Event"));
            }
        }

        [Fact]
        public void ReleaseTellsThePrinterAndFreesTheClaim()
        {
            using (TestHost host = new TestHost())
            {
                object holder = new object(), other = new object();
                host.ConnectAndClaim(holder);
                host.Connect(other);
                // Only the holder may release. Another station's Release is refused and sends
                // nothing to the printer, as the Received check below shows.
                Assert.Equal(1201, ErrorCode(host.Ask(other, "Release", "FiscalPrinter")));

                XElement released = host.Ask(holder, "Release", "FiscalPrinter");
                Assert.Equal(0, ErrorCode(released));
                Assert.Equal("Release", Value(released, "Command"));
                // The holder's Release is passed on to the printer, after which the printer shows
                // as Free and another station's claim succeeds.
                Assert.Equal(new[] { "Claim\tREQ", "Release\tREQ" }, host.Printer.Received);
                Assert.Equal("Free", Value(host.Ask(other, "PrinterState", "Controller"), "State"));
                Assert.Equal(0, ErrorCode(host.Ask(other, "Claim", "FiscalPrinter")));
            }
        }

        [Fact]
        public void ReleaseWithForceFromAnotherStationDropsTheClaim()
        {
            using (TestHost host = new TestHost())
            {
                object holder = new object(), other = new object();
                host.ConnectAndClaim(holder);
                host.Connect(other);
                // Unlike Release, ReleaseWithForce succeeds from a station that does not hold the
                // printer, and the displaced holder is told by a PrinterReleased event.
                Assert.Equal(0, ErrorCode(host.Ask(other, "ReleaseWithForce", "FiscalPrinter")));
                Assert.Equal("PrinterReleased", Value(host.WaitMessage(holder, 3), "Event"));
                Assert.Equal("Free", Value(host.Ask(other, "PrinterState", "Controller"), "State"));
            }
        }

        [Fact]
        public void GetGrantedNamesTheHolder()
        {
            using (TestHost host = new TestHost())
            {
                object holder = new object(), other = new object();
                // Explicit ids are given so that GetGranted can be checked against the values the
                // holder connected with.
                host.Connect(holder, "POS-4", "Anna");
                host.Ask(holder, "Claim", "FiscalPrinter");
                host.Connect(other);
                XElement granted = host.Ask(other, "GetGranted", "Controller");
                Assert.Equal("POS-4", Value(granted, "PosId"));
                Assert.Equal("Anna", Value(granted, "OperatorId"));
            }
        }

        [Fact]
        public void VersionInfoComesFromTheBundleIndex()
        {
            using (TestHost host = new TestHost())
            {
                object station = new object();
                host.Connect(station);
                XElement info = host.Ask(station, "GetVersionInfo", "Controller");
                // Version, Date and Type are fixed values, while DllVersion must equal the
                // assembly version of the assembly holding ReqRspController.
                Assert.Equal("1.0.0", Value(info, "Version"));
                Assert.Equal("2026-12-13", Value(info, "Date"));
                Assert.Equal("FiStore", Value(info, "Type"));
                Assert.Equal(typeof(Telbetec.FiStore.FiStoreProv.ReqRspController).Assembly.GetName().Version.ToString(),
                             Value(info, "DllVersion"));
            }
        }

        [Fact]
        public void DisposeSendsTheShutdownNoticeToEveryStation()
        {
            using (TestHost host = new TestHost())
            {
                object gone = new object(), first = new object(), second = new object();
                host.Connect(gone);
                host.Connect(first);
                host.Connect(second);
                host.Gone.Add(gone);
                // The controller is disposed inside the using block, ahead of the host's own
                // Dispose. ControllerShutdown must be the last message both first and second
                // receive, even though gone cannot be told.
                host.Controller.Dispose();
                Assert.Equal("ControllerShutdown", Value(XElement.Parse(host.Messages(first).Last()), "Event"));
                Assert.Equal("ControllerShutdown", Value(XElement.Parse(host.Messages(second).Last()), "Event"));
            }
        }
    }
}
