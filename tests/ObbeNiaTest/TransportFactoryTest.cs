/*
 * Checks TransportFactory.CreatePort for two kinds of configuration. A TCP configuration yields a
 * TcpIpStream that exchanges bytes both ways with a loopback listener. A stub configuration yields
 * whatever stream a registered ICommunicationProvider returns for the port name, or null when none
 * does.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ObbeNia;
using ObbeNia.IO;
using Xunit;

namespace ObbeNiaTest
{
    public class TransportFactoryTest
    {
        [Fact]
        public void TcpConfigGivesAStreamThatExchangesBytesWithTheListener()
        {
            // A default TransportConfigTcp renders as empty text.
            Assert.Empty(new TransportConfigTcp().ToString());

            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
            // the config.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var config = new TransportConfigTcp(new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port));
                using var stream = (TcpIpStream)TransportFactory.CreatePort(config);
                // The token is cancelled after 5 seconds, bounding the open.
                stream.Open(new CancellationTokenSource(5000).Token);
                // Accept comes after Open, which has already connected, so AcceptTcpClient picks
                // up the pending connection.
                using var peer = listener.AcceptTcpClient().GetStream();

                stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
                var received = new byte[3];
                Assert.Equal(3, peer.Read(received, 0, 3));
                Assert.Equal(new byte[] { 1, 2, 3 }, received);

                peer.Write(new byte[] { 9 }, 0, 1);
                Assert.Equal(9, stream.ReadByte());
            }
            finally
            {
                listener.Stop();
            }
        }

        private class MemoryProvider : ICommunicationProvider
        {
            public string Name => "memory";
            /// <summary>
            /// Returns a new MemoryStream only for the port "memory" and null for any other name.
            /// </summary>
            public Stream CreatePort(ITransportConfig transportConfig) => transportConfig.Port == "memory" ? new MemoryStream() : null;
        }

        [Fact]
        public void StubConfigGivesTheRegisteredProvidersStream()
        {
            // Before any Add, no provider handles "none" and the factory returns null.
            Assert.Null(TransportFactory.CreatePort(new TransportConfigStub { Port = "none" }));

            TransportFactory.Add(new MemoryProvider());

            Assert.IsType<MemoryStream>(TransportFactory.CreatePort(new TransportConfigStub { Port = "memory" }));
            // After the Add, "none" still gives null because MemoryProvider declines every name
            // but "memory".
            Assert.Null(TransportFactory.CreatePort(new TransportConfigStub { Port = "none" }));
        }
    }
}
