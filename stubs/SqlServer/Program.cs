// Stand-in for SQL Server, used to run SqlServerManager on these machines.
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 14330;
            var server = TdsServer.Start(port);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
