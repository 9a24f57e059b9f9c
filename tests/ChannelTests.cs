/*
 * Exercises PrintChannel and the request timeouts below the controller. Some tests work through
 * TestHost; others open a PrintChannel directly on a fresh port with a FiscalPrinter on the other
 * end. The class registers itself as the channel's IPrintChannelNote, so each port event it is
 * told of is stored with the time read from the class's stopwatch. Tests then read those events
 * back filtered by type. Tests that change shared settings, the printer type or the cfg file
 * beside the test binaries, put the shipped value back in a finally block so that later tests see
 * the defaults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Telbetec.FiStore.FiStoreProv;
using Telbetec.FiStore.PrinterChannel;
using Telbetec.Stubs;
using Xunit;
using static Telbetec.FiStore.Tests.TestHost;

namespace Telbetec.FiStore.Tests
{
    /// <summary>
    /// A silent printer, the printer type, the deadline extension, the traffic logs and
    /// PrintChannel's own rules.
    /// </summary>
    public class ChannelTests : IPrintChannelNote
    {
        /// <summary>
        /// Filled by NotifyComPortEvent and read by the test methods, so every access takes the
        /// list's lock.
        /// </summary>
        readonly List<Tuple<ComPortEventType, long>> m_Events = new List<Tuple<ComPortEventType, long>>();
        readonly Stopwatch m_Clock = Stopwatch.StartNew();

        /// <summary>
        /// Records the event with the stopwatch time and answers 0 for every event.
        /// </summary>
        int IPrintChannelNote.NotifyComPortEvent(ComPortEventType f_Event)
        {
            lock (m_Events) m_Events.Add(Tuple.Create(f_Event, m_Clock.ElapsedMilliseconds));
            return 0;
        }

        Tuple<ComPortEventType, long>[] Events(ComPortEventType f_Event)
        {
            lock (m_Events) return m_Events.Where(e => e.Item1 == f_Event).ToArray();
        }

        [Fact]
        public void SilentPrinterTimesOutAndBreaksTheClaim()
        {
            using (TestHost host = new TestHost())
            {
                object till = new object();
                host.ConnectAndClaim(till);
                host.Printer.Silent = true;
                // The silent printer never answers, so the subtotal ends in a timeout. Release
                // then goes out as the third line the printer sees, after Claim and the subtotal,
                // and the controller reports the printer as Broken.
                XElement subtotal = host.Print(till, "PrintRecSubtotal");
                Assert.Equal(3101, ErrorCode(subtotal));
                Assert.Equal("Release\tREQ", host.Printer.WaitReceived(3)[2]);
                Assert.Equal("Broken", Value(host.Ask(till, "PrinterState", "Controller"), "State"));
                // a claim that times out is answered with its own result, as any request is
                Assert.Equal(ErrorText(subtotal), ErrorText(host.Ask(till, "Claim", "FiscalPrinter")));
            }
        }

        [Fact]
        public void MatrixPrinterTypeTakesTheMatrixTimeouts()
        {
            // Under the shipped Thermo type a day report's timeout is 20000.
            ReqRspFactory.CreateReqItem(ReqRspCode.MakeDayReport, out IReqItem report);
            Assert.Equal(20000, report.ReqTimeOut);
            try
            {
                // The key is matched regardless of case, and Laser is refused and leaves Matrix in
                // force. The item created before the change reports the new timeout, so ReqTimeOut
                // follows the current type rather than the type at creation.
                Assert.True(PrinterConfig.SetConfigValue("printer_type", "Matrix"));
                Assert.Equal(60000, report.ReqTimeOut);
                Assert.False(PrinterConfig.SetConfigValue("PRINTER_TYPE", "Laser"));
                Assert.Equal(60000, report.ReqTimeOut);
            }
            finally
            {
                PrinterConfig.SetConfigValue("PRINTER_TYPE", "Thermo");
            }
        }

        [Fact]
        public void ExtendTimeOutDelaysTheSingleTimeoutEvent()
        {
            string cfg = Path.Combine(AppContext.BaseDirectory, "Telbetec.FiStore.cfg");
            string shipped = File.ReadAllText(cfg);
            // The cfg file beside the test binaries is replaced by ExtendTimeOut=400 alone;
            // finally writes the original text back.
            File.WriteAllText(cfg, "ExtendTimeOut=400\n");
            string port = NewPort();
            try
            {
                using (FiscalPrinter printer = new FiscalPrinter(port) { Silent = true })
                using (PrintChannel channel = new PrintChannel(Encoding.UTF8))
                {
                    channel.AdviseCommander(this);
                    Assert.Equal(PrintChannelExcept.Success, channel.Open(port));
                    long start = m_Clock.ElapsedMilliseconds;
                    // A 100 ms write timeout extended by 400 should give one OutputTimeOut about
                    // 500 ms after the write. The range up to 950 leaves room for scheduling, and
                    // Single shows that the extension delays the event rather than adding a second
                    // one.
                    Assert.Equal(PrintChannelExcept.Success, channel.Write("GetDate\tREQ\n", 100));
                    Thread.Sleep(1000);
                    Tuple<ComPortEventType, long> timeout = Assert.Single(Events(ComPortEventType.OutputTimeOut));
                    Assert.InRange(timeout.Item2 - start, 500, 950);
                }
            }
            finally
            {
                File.WriteAllText(cfg, shipped);
            }
        }

        [Fact]
        public void OpenChecksThePortNameAndWriteTheTrailer()
        {
            string port = NewPort();
            using (FiscalPrinter printer = new FiscalPrinter(port))
            using (PrintChannel channel = new PrintChannel(Encoding.UTF8))
            {
                // LPT1 and COM256 are refused, while the port name in lower case is accepted.
                Assert.Equal(PrintChannelExcept.PortParameterIncorrect, channel.Open("LPT1"));
                Assert.Equal(PrintChannelExcept.PortParameterIncorrect, channel.Open("COM256"));
                Assert.Equal(PrintChannelExcept.Success, channel.Open(port.ToLower()));
                // A second Open on an open channel is refused, not reopened.
                Assert.Equal(PrintChannelExcept.PortAlreadyOpened, channel.Open(port));
                // A packet without its trailing newline is refused as a bad parameter. After
                // Close, even a well-formed write reports the port closed.
                Assert.Equal(PrintChannelExcept.PortParameterIncorrect, channel.Write("GetDate\tREQ", 100));
                Assert.Equal(PrintChannelExcept.Success, channel.Close());
                Assert.Equal(PrintChannelExcept.PortAlreadyClosed, channel.Write("GetDate\tREQ\n", 100));
            }
        }

        [Fact]
        public void ReplyInPartsIsReadWhenItsTrailerCame()
        {
            string port = NewPort();
            using (FiscalPrinter printer = new FiscalPrinter(port) { Silent = true })
            using (PrintChannel channel = new PrintChannel(Encoding.UTF8))
            {
                channel.AdviseCommander(this);
                channel.Open(port);
                string data = null;
                // The reply arrives in two parts, and until the newline comes, Read reports an
                // unfinished packet and no OutputCompleted is raised.
                printer.Send("Claim\tRSP");
                SpinWait.SpinUntil(() => channel.Read(out data) == PrintChannelExcept.ReadedPacketNotFinished, 2000);
                Assert.Empty(Events(ComPortEventType.OutputCompleted));
                printer.Send("\t0\n");
                // The second part completes the packet: exactly one OutputCompleted is raised, the
                // full text including the newline is read once, and the next Read finds nothing.
                Assert.True(SpinWait.SpinUntil(() => Events(ComPortEventType.OutputCompleted).Length == 1, 2000));
                Assert.Equal(PrintChannelExcept.Success, channel.Read(out data));
                Assert.Equal("Claim\tRSP\t0\n", data);
                Assert.Equal(PrintChannelExcept.ReadedPacketEmpty, channel.Read(out data));
            }
        }

        [Fact]
        public void TrafficLogsKeepStationAndPrinterTrafficApart()
        {
            using (TestHost host = new TestHost())
            {
                object till = new object();
                host.ConnectAndClaim(till);
                host.Print(till, "SetPOSID", "<PosId>LOG-TEST-77</PosId>");
            }
            string Log(string f_Name)
            {
                // The logs are opened with FileShare.ReadWrite so that a writer still holding them
                // does not block the read.
                using (FileStream file = new FileStream(Path.Combine(AppContext.BaseDirectory, f_Name + ".log"),
                                                        FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    return new StreamReader(file).ReadToEnd();
            }
            // The station's XML must appear only in POS_App.log. The printer line, with its
            // newline written as \n, must appear only in FP_LinkLayer.log.
            string pos = Log("POS_App"), printer = Log("FP_LinkLayer");
            Assert.Contains("<PosId>LOG-TEST-77</PosId>", pos);
            Assert.DoesNotContain("SetPOSID\tREQ\tLOG-TEST-77", pos);
            Assert.Contains("SetPOSID\tREQ\tLOG-TEST-77\\n", printer);
            Assert.DoesNotContain("<PosId>LOG-TEST-77</PosId>", printer);
        }
    }
}
