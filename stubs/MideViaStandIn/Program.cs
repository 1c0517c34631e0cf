// Start of the MideVia stand-in server (see Server.cs).
// Usage: MideViaStandIn.exe <port> <user> <password> [revoked serial (hex), ...]
using System;
using System.IO;
using System.Threading;
using Org.BouncyCastle.Math;

namespace MideViaStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: MideViaStandIn.exe <port> <user> <password> [revoked serial (hex) ...]");
                Environment.Exit(2);
            }
            Server server = new Server(int.Parse(args[0]), args[1], args[2], Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pki"));
            for (int i = 3; i < args.Length; i++)
            {
                server.Pki.Revoke(new BigInteger(args[i], 16));
            }
            server.Start();
            Console.WriteLine("MideVia stand-in listening on " + server.Url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
