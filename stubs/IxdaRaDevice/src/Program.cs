// Stand-in for the IxdaRa payment terminal, for runs and tests on this machine. It listens on
// 127.0.0.1 at the port given as the first argument (default 9001) and reads the card, keys and
// terminal identity from the settings file given as the second (default IxdaRaDevice.ini beside it;
// IxdaraTerminal.ini makes it the Ixdara make of PrilaRo).
using System;
using System.IO;
using System.Threading;

namespace IxdaRaDevice
{
    class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9001;
            string settings = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IxdaRaDevice.ini");
            var device = new DeviceServer(settings);
            device.Start(port);
            Console.WriteLine("IxdaRa terminal stand-in listening on 127.0.0.1:" + device.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
