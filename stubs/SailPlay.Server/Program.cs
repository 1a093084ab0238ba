// Stand-in for the SailPlay cloud API: runs it alone, `mono SailPlay.Server.exe [--port 8085] [--seed seed.json]`, until Ctrl+C or end of input.
using System;
using System.Globalization;
using System.Threading;

namespace SailPlay.Server
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 8085;
            string seed = null;
            for (var i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--seed") seed = args[++i];
            }

            using var server = new SailPlayServer(seed);
            server.Start(port);
            Console.WriteLine($"SailPlay stand-in listens on {server.Url} (Ctrl+C or end of input stops it)");

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            stop.Wait();
            return 0;
        }
    }
}
