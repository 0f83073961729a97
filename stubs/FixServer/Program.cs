// Stand-in for the cloud server: FixServer.exe [port (8090)] [data folder (FixServerData)].
using System;
using System.Threading;

namespace FixServer {
    static class Program {
        static void Main(string[] args) {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            string dataDir = args.Length > 1 ? args[1] : "FixServerData";
            new CloudServer(port, dataDir).Start();
            Console.WriteLine("FixServer listening on 127.0.0.1:" + port + ", data in " + dataDir);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
