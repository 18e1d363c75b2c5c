using System.Net;
using System.Net.Sockets;

namespace Tests.StartChain
{
    /// <summary>Ports of this machine for the stand-in servers a test starts.</summary>
    public static class Ports
    {
        /// <summary>A TCP port on 127.0.0.1 that nothing listens on.</summary>
        public static int Free()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
