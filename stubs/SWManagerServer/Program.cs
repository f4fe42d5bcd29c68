// Stand-in for the SWManager server (not in this project): starts Server.
// SWManagerServer.exe [--port 8080] [--software DIR] [--data FILE]
using System;
using System.IO;
using System.Threading;

namespace SWManagerServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = 8080;
            var software = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "software");
            var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--software": software = args[i + 1]; break;
                    case "--data": data = args[i + 1]; break;
                    default: throw new ArgumentException(args[i]);
                }
            }
            new Server(port, software, data).Start();
            Console.WriteLine("Listening on http://localhost:{0}/", port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
