// Stand-in for the fiscal printer (a device, not rebuilt here). It opens a pseudo-terminal through
// libc, links COMn in the working directory to its device, reads the lines "<cmd>\tREQ\t<values>\n"
// that PrintChannel writes and answers each with "<cmd>\tRSP\t<error code>\t<values>\n" from
// PrinterLogic.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Telbetec.Stubs
{
    public sealed class FiscalPrinter : IDisposable
    {
        const int O_RDWR = 2;
        const int O_NOCTTY = 0x100;
        const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buf, nint count);
        [DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fds, nuint nfds, int timeout);
        [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);

        readonly int m_Master;
        readonly int m_Slave;
        readonly string m_LinkName;
        readonly Thread m_Thread;
        volatile bool m_bRunning = true;
        readonly List<string> m_Received = new List<string>();

        /// <summary>The printer's state and its answers.</summary>
        public PrinterLogic Logic { get; } = new PrinterLogic();

        /// <summary>While set, the printer reads its lines but answers none.</summary>
        public bool Silent { get; set; }

        /// <summary>The pseudo-terminal device that COMn links to.</summary>
        public string DevicePath { get; }

        /// <summary>Opens the pseudo-terminal, links f_PortName in the working directory to it
        /// and starts answering.</summary>
        public FiscalPrinter(string f_PortName)
        {
            m_Master = posix_openpt(O_RDWR | O_NOCTTY);
            if (m_Master < 0 || grantpt(m_Master) != 0 || unlockpt(m_Master) != 0)
                throw new IOException("pseudo-terminal not opened: errno " + Marshal.GetLastWin32Error());
            DevicePath = Marshal.PtrToStringAnsi(ptsname(m_Master));
            // The printer keeps its own end open, so reading the master never fails while the
            // port is closed on the other side; raw mode stops the line discipline echoing.
            m_Slave = open(DevicePath, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(m_Slave, termios);
            cfmakeraw(termios);
            tcsetattr(m_Slave, 0, termios);
            m_LinkName = f_PortName;
            File.Delete(m_LinkName);
            File.CreateSymbolicLink(m_LinkName, DevicePath);
            m_Thread = new Thread(ReadLoop) { IsBackground = true, Name = "FiscalPrinter " + f_PortName };
            m_Thread.Start();
        }

        /// <summary>The request lines received so far, without their trailer.</summary>
        public string[] Received
        {
            get { lock (m_Received) return m_Received.ToArray(); }
        }

        /// <summary>Waits up to f_nMilliseconds until f_nCount lines have come.</summary>
        public string[] WaitReceived(int f_nCount, int f_nMilliseconds = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(f_nMilliseconds);
            while (Received.Length < f_nCount && DateTime.Now < end)
                Thread.Sleep(10);
            return Received;
        }

        /// <summary>Writes raw text to the port, as the printer's own output.</summary>
        public void Send(string f_Raw)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(f_Raw);
            write(m_Master, bytes, bytes.Length);
        }

        private void ReadLoop()
        {
            byte[] buffer = new byte[4096];
            List<byte> line = new List<byte>();
            PollFd pfd = new PollFd { fd = m_Master, events = POLLIN };
            while (m_bRunning)
            {
                pfd.revents = 0;
                if (poll(ref pfd, 1, 50) <= 0 || (pfd.revents & POLLIN) == 0)
                    continue;
                nint count = read(m_Master, buffer, buffer.Length);
                if (count <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                for (int i = 0; i < count; i++)
                {
                    if (buffer[i] != (byte)'\n')
                    {
                        line.Add(buffer[i]);
                        continue;
                    }
                    string request = Encoding.UTF8.GetString(line.ToArray());
                    line.Clear();
                    lock (m_Received) m_Received.Add(request);
                    if (Silent)
                        continue;
                    byte[] reply = Encoding.UTF8.GetBytes(Logic.Answer(request) + "\n");
                    write(m_Master, reply, reply.Length);
                }
            }
        }

        public void Dispose()
        {
            m_bRunning = false;
            m_Thread.Join();
            File.Delete(m_LinkName);
            close(m_Slave);
            close(m_Master);
        }
    }
}
