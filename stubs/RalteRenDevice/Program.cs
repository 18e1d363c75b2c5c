// Stand-in for the RalteRen (Ingenico) terminal, for runs and tests on this machine. It listens on
// 127.0.0.1 at the port of its settings file (or the first argument) and answers each message
// RalteRenApi sends from what the message carries and from its settings file.
using System;
using System.IO;
using System.Threading;

namespace RalteRenDevice
{
    class Program
    {
        static void Main(string[] args)
        {
            string settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalteRenDevice.ini");
            var terminal = new Terminal(settings);
            int port = terminal.Start(args.Length > 0 ? int.Parse(args[0]) : -1);
            Console.WriteLine("RalteRen terminal stand-in listening on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
