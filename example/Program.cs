/*
 * Runs a console session against a ReqRspController, acting as the host side of IRemPos for the
 * stations named in the input. Main applies the NAME=VALUE settings, builds the controller on the
 * given port, then passes each input line to Request. Request queues the XML with that station's
 * service point object, calls NotifyEvent on the provider, then polls until SendResponse has
 * counted a new Response for that station. The queue and the per-station maps are shared between
 * these paths under lock(this). Request needs m_Provider to have been set through AdviseProvider
 * before the first line arrives.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Telbetec.FiStore.FiServ;
using Telbetec.FiStore.FiStoreProv;

namespace Telbetec.FiStore.Example
{
    /// <summary>
    /// The host's part: takes "&lt;station&gt; &lt;request xml&gt;" lines from standard input, hands
    /// each to the controller as that station's request, waits for the station's reply as a till
    /// would, and prints every message sent to a station.
    /// Arguments: COMn [NAME=VALUE …], the values going to PrinterConfig.SetConfigValue.
    /// </summary>
    internal sealed class Program : IRemPos
    {
        /// <summary>
        /// Bound on each wait, in milliseconds; once it passes, "no reply" is printed and the next
        /// input line is read.
        /// </summary>
        const int c_ReplyWait = 15000;

        /// <summary>
        /// Pairs of request XML and service point object; Request fills the queue and
        /// ReceiveRequest empties it, both under lock(this).
        /// </summary>
        readonly Queue<KeyValuePair<string, object>> m_Requests = new Queue<KeyValuePair<string, object>>();
        readonly Dictionary<string, object> m_Stations = new Dictionary<string, object>();
        readonly Dictionary<object, string> m_Names = new Dictionary<object, string>();
        /// <summary>
        /// Count of Response messages sent to each station, which Request compares against its
        /// snapshot.
        /// </summary>
        readonly Dictionary<object, int> m_Replies = new Dictionary<object, int>();
        IRemPosNote m_Provider;

        private static int Main(string[] f_Args)
        {
            if (f_Args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example COMn [NAME=VALUE ...] < session");
                return 2;
            }
            for (int i = 1; i < f_Args.Length; i++)
            {
                // The split stops at the first '=', so a value may itself contain '=': "A=B=C"
                // sets A to "B=C".
                string[] setting = f_Args[i].Split('=', 2);
                if (setting.Length != 2 || !PrinterConfig.SetConfigValue(setting[0], setting[1]))
                    Console.Error.WriteLine("setting not taken: " + f_Args[i]);
            }
            Program host = new Program();
            using (ReqRspController controller = new ReqRspController(host, f_Args[0]))
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    // The line splits at the first space into station and XML, so "T1 <Request/>"
                    // goes to station "T1"; a line with no space is dropped.
                    string[] parts = line.Split(' ', 2);
                    if (parts.Length == 2)
                        host.Request(parts[0], parts[1]);
                }
            }
            return 0;
        }

        /// <summary>Hands the request to the controller and waits, bounded, for the reply.</summary>
        void Request(string f_Station, string f_Xml)
        {
            object station;
            int replies;
            lock (this)
            {
                // A station's first request creates its service point object, and later requests
                // reuse it, so each station name keeps one identity.
                if (!m_Stations.TryGetValue(f_Station, out station))
                {
                    station = new object();
                    m_Stations[f_Station] = station;
                    m_Names[station] = f_Station;
                    m_Replies[station] = 0;
                }
                // The count is read before enqueueing and notifying, so a reply that comes back at
                // once still counts as newer than the snapshot.
                replies = m_Replies[station];
                m_Requests.Enqueue(new KeyValuePair<string, object>(f_Xml, station));
            }
            Console.WriteLine(f_Station + " > " + f_Xml);
            m_Provider.NotifyEvent(ChanEventType.DataReceived, station);
            DateTime end = DateTime.Now.AddMilliseconds(c_ReplyWait);
            // Polls every 10 ms and returns when the count rises past the snapshot, for example
            // from 0 to 1 after one Response.
            while (DateTime.Now < end)
            {
                lock (this)
                    if (m_Replies[station] > replies)
                        return;
                Thread.Sleep(10);
            }
            Console.WriteLine(f_Station + ": no reply");
        }

        public void AdviseProvider(IRemPosNote f_Provider) { m_Provider = f_Provider; }

        public void UnadviseProvider() { m_Provider = null; }

        public ServChannelExcept ReceiveRequest(out string f_Request, out object f_ServicePoint)
        {
            lock (this)
            {
                f_Request = null;
                f_ServicePoint = null;
                // An empty queue gives NoRequest with both out values null.
                if (m_Requests.Count == 0)
                    return ServChannelExcept.NoRequest;
                KeyValuePair<string, object> request = m_Requests.Dequeue();
                f_Request = request.Key;
                f_ServicePoint = request.Value;
                return ServChannelExcept.Ok;
            }
        }

        public ServChannelExcept SendResponse(string f_Response, object f_ServicePoint)
        {
            lock (this)
            {
                // A service point that no request created gets SendFailed and nothing is printed.
                if (!m_Names.TryGetValue(f_ServicePoint, out string name))
                    return ServChannelExcept.SendFailed;
                // Notices come between the replies; only a Response answers the request.
                if (f_Response.Contains("<Response"))
                    m_Replies[f_ServicePoint]++;
                Console.WriteLine(name + " < " + f_Response.Trim());
            }
            return ServChannelExcept.Ok;
        }
    }
}
