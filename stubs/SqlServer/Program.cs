// Stand-in for SQL Server: listens on 127.0.0.1 at the port given on the command line, runs the
// schema script given there first, and answers each client connection over TDS (TdsSession).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono SqlServerStandIn.exe PORT SCHEMA.sql");
                return 2;
            }
            int port = int.Parse(args[0]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // The database is a fresh SQLite file for each start, named by the port.
            string file = Path.Combine(Path.GetTempPath(), "sqlserver-stand-in-" + port + ".db");
            File.Delete(file);
            Engine engine = new Engine("Data Source=" + file);
            try
            {
                engine.RunScript(args[1]);
            }
            catch (SqlError e)
            {
                Console.Error.WriteLine("schema " + args[1] + ": " + e.Message);
                return 1;
            }
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(new TdsSession(client, engine).Run) { IsBackground = true }.Start();
            }
        }
    }
}
