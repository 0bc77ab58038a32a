// Stand-in for Microsoft SQL Server, which can't be had here: a small TDS 7.4 server on 127.0.0.1
// that answers Mono's System.Data.SqlClient and keeps the Zabota tables in a SQLite file.
// Usage: mono TdsServer.exe <port> <sqlite file>
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TdsServer {
    public static class Program {
        public static void Main(string[] args) {
            if (args.Length != 2) {
                Console.Error.WriteLine("Usage: mono TdsServer.exe <port> <sqlite file>");
                Environment.Exit(2);
            }

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + args[0] + ", database " + args[1]);
            while (true) {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => {
                    using (client)
                    using (var session = new TdsSession(client.GetStream(), new SqliteBackend(args[1]))) {
                        try {
                            session.Run();
                        }
                        catch (Exception e) {
                            Console.Error.WriteLine("Session ended: " + e.Message);
                        }
                    }
                }) { IsBackground = true }.Start();
            }
        }
    }
}
