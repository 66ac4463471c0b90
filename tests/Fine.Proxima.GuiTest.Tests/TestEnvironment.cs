using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Tests change process-wide state (the default proxy, the registry, the service INI): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fine.Proxima.GuiTest.Tests
{
    static class TestEnvironment
    {
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
