// Stand-in for SQL Server, started on its own: SqlServer.exe <port> <folder for the databases>
using System;
using System.Threading;

namespace SqlServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (var lServer = new TdsServer(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("Listening on 127.0.0.1," + lServer.Port + ", databases in " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
