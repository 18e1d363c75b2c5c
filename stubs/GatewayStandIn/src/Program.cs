// Stand-in for the payment gateway (TaldeTo's transact, images and reports calls, and the device
// configuration service), for runs and tests on this machine. It listens on 127.0.0.1 at the port
// given as the first argument and answers each request from what the request carries.
using System;
using System.Threading;

namespace GatewayStandIn
{
    class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            var server = new GatewayServer();
            server.Start(port);
            Console.WriteLine("Gateway stand-in listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
