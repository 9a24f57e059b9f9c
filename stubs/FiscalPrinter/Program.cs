// Stand-in for the fiscal printer (a device, not rebuilt here): runs one FiscalPrinter on the
// pseudo-terminal linked as the port name given, until it is stopped (SIGINT or SIGTERM).
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Telbetec.Stubs
{
    internal static class Program
    {
        private static int Main(string[] f_Args)
        {
            if (f_Args.Length != 1)
            {
                Console.Error.WriteLine("usage: FiscalPrinter COMn");
                return 2;
            }
            using (ManualResetEventSlim stop = new ManualResetEventSlim())
            using (FiscalPrinter printer = new FiscalPrinter(f_Args[0]))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); }))
            {
                Console.WriteLine("fiscal printer stand-in on " + f_Args[0] + " (" + printer.DevicePath + ")");
                stop.Wait();
            }
            return 0;
        }
    }
}
