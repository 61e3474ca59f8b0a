// Stand-in for the fleet-tracking web service (not reachable here): `dotnet run --project stubs/server -- [port]` runs FleetServer until Ctrl+C.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace WelraLin.Server
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 0;
            if (args.Length > 0 && !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: server [port]");
                return 2;
            }
            var server = new FleetServer();
            server.Start(port);
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; stop.Set(); });
            Console.WriteLine("Fleet server stand-in: " + server.BaseUrl + "service.asmx (licence 12345, users admin/admin123, mehmet/mehmet123)");
            Console.WriteLine("Database: " + server.DatabasePath);
            Console.WriteLine("Ctrl+C stops it.");
            stop.Wait();
            server.Stop();
            return 0;
        }
    }
}
