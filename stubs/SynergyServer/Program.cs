// Stand-in for the ERP (Exact Synergy) server: the program. Serves the entity services on
// 127.0.0.1 until stopped (Ctrl-C / SIGTERM).
//   mono SynergyServer.exe [port (8091)] [data file (erp-data.json beside the program)]
using System;
using System.Threading;

namespace SynergyServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8091;
            using (var server = new ErpServer(args.Length > 1 ? args[1] : null) { Log = Console.Out })
            {
                Console.WriteLine("Synergy stand-in at " + server.Start(port) + " (server definition URL)");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
