using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Telbetec.FiStore.FiServ;
using Telbetec.FiStore.FiStoreProv;
using Telbetec.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telbetec.FiStore.Tests
{
    /// <summary>
    /// The host's part for the tests: queues the stations' requests for the controller and keeps
    /// what it sends back, with the printer stand-in on a port of its own.
    /// </summary>
    public sealed class TestHost : IRemPos, IDisposable
    {
        static int s_nPort = 10;
        public static readonly XNamespace Ns = "http://www.telbetec.sk/retail/namespace";

        readonly Queue<Tuple<string, object>> m_Requests = new Queue<Tuple<string, object>>();
        readonly List<Tuple<object, string>> m_Sent = new List<Tuple<object, string>>();
        IRemPosNote m_Provider;

        /// <summary>Stations whose sends fail from now on.</summary>
        public readonly HashSet<object> Gone = new HashSet<object>();

        public FiscalPrinter Printer { get; }
        public ReqRspController Controller { get; private set; }

        /// <summary>A port name no other test uses.</summary>
        public static string NewPort()
        {
            return "COM" + Interlocked.Increment(ref s_nPort);
        }

        public TestHost()
        {
            string port = NewPort();
            Printer = new FiscalPrinter(port);
            Controller = new ReqRspController(this, port);
        }

        public void AdviseProvider(IRemPosNote f_Provider) { m_Provider = f_Provider; }
        public void UnadviseProvider() { m_Provider = null; }

        public ServChannelExcept ReceiveRequest(out string f_Request, out object f_ServicePoint)
        {
            lock (m_Requests)
            {
                f_Request = null;
                f_ServicePoint = null;
                if (m_Requests.Count == 0) return ServChannelExcept.NoRequest;
                Tuple<string, object> request = m_Requests.Dequeue();
                f_Request = request.Item1;
                f_ServicePoint = request.Item2;
                return ServChannelExcept.Ok;
            }
        }

        public ServChannelExcept SendResponse(string f_Response, object f_ServicePoint)
        {
            lock (m_Sent)
            {
                if (Gone.Contains(f_ServicePoint)) return ServChannelExcept.SendFailed;
                m_Sent.Add(Tuple.Create(f_ServicePoint, f_Response));
            }
            return ServChannelExcept.Ok;
        }

        /// <summary>Every message sent to the station so far.</summary>
        public string[] Messages(object f_Station)
        {
            lock (m_Sent) return m_Sent.Where(m => m.Item1 == f_Station).Select(m => m.Item2).ToArray();
        }

        /// <summary>Waits until the station has f_nCount messages and returns the last.</summary>
        public XElement WaitMessage(object f_Station, int f_nCount, int f_nMilliseconds = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(f_nMilliseconds);
            while (Messages(f_Station).Length < f_nCount)
            {
                Assert.True(DateTime.Now < end, "no message " + f_nCount + " for the station");
                Thread.Sleep(5);
            }
            return XElement.Parse(Messages(f_Station)[f_nCount - 1]);
        }

        /// <summary>Hands a raw request text to the controller as the station's.</summary>
        public void Post(object f_Station, string f_Request)
        {
            lock (m_Requests) m_Requests.Enqueue(Tuple.Create(f_Request, f_Station));
            m_Provider.NotifyEvent(ChanEventType.DataReceived, f_Station);
        }

        /// <summary>Sends a request and returns the station's reply to it.</summary>
        public XElement Ask(object f_Station, string f_Command, string f_Device, string f_Data = "")
        {
            int count = Messages(f_Station).Length;
            Post(f_Station, "<Request><Command>" + f_Command + "</Command><Device>" + f_Device + "</Device>" + f_Data + "</Request>");
            return WaitMessage(f_Station, count + 1);
        }

        public XElement Connect(object f_Station, string f_PosId = "1", string f_OperatorId = "7")
        {
            return Ask(f_Station, "ConnectServicePoint", "Controller",
                "<ConnectServicePointReq><PosId>" + f_PosId + "</PosId><OperatorId>" + f_OperatorId + "</OperatorId></ConnectServicePointReq>");
        }

        /// <summary>Connects the station and claims the printer for it.</summary>
        public XElement ConnectAndClaim(object f_Station)
        {
            Assert.Equal(0, ErrorCode(Connect(f_Station)));
            return Ask(f_Station, "Claim", "FiscalPrinter");
        }

        /// <summary>Sends a printer request "&lt;f_Command&gt;Req" with the given inner XML.</summary>
        public XElement Print(object f_Station, string f_Command, string f_Inner = "", string f_Device = "FiscalPrinter")
        {
            return Ask(f_Station, f_Command, f_Device, "<" + f_Command + "Req>" + f_Inner + "</" + f_Command + "Req>");
        }

        public static int ErrorCode(XElement f_Response)
        {
            return int.Parse(f_Response.Element(Ns + "Result").Element(Ns + "ErrorCode").Value);
        }

        public static string ErrorText(XElement f_Response)
        {
            return (string)f_Response.Element(Ns + "Result").Element(Ns + "ErrorDescription");
        }

        /// <summary>The value of the first element of that name anywhere in the response.</summary>
        public static string Value(XElement f_Response, string f_Name)
        {
            return (string)f_Response.Descendants(Ns + f_Name).FirstOrDefault();
        }

        public void Dispose()
        {
            Controller?.Dispose();
            Controller = null;
            Printer.Dispose();
        }
    }
}
