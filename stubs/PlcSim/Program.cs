// The PLC stand-in's console start: PlcSim <listen address> <db>:<size> ... (e.g. 127.0.0.1 1:64 2:16).
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace PlcSim
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1) { Console.WriteLine("usage: PlcSim <address> [db:size ...]"); return; }
            var dbs = args.Skip(1).Select(a => a.Split(':')).ToDictionary(a => int.Parse(a[0]), a => int.Parse(a[1]));
            new PlcServer(IPAddress.Parse(args[0]), dbs).Start();
            Console.WriteLine("PlcSim listening on {0}:102 with DBs {1}", args[0], string.Join(" ", args.Skip(1)));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
