/*
 * Opens the TransportFactory's SerialStream on the slave side of a PseudoTerminal. The first test
 * checks that Flush sends pending writes without discarding bytes already received. The second
 * checks that after failed opens, a later successful open raises DataReceived exactly once for one
 * arrival.
 */
using System;
using System.IO.Ports;
using System.Threading;
using FcDriveStub;
using ObbeNia;
using ObbeNia.IO;
using Xunit;

namespace ObbeNiaTest
{
    /// <summary>
    /// SerialStream from the TransportFactory on the slave side of a pseudo-terminal.
    /// </summary>
    public class SerialStreamTest
    {
        private static SerialStream Create(string port) =>
            (SerialStream)TransportFactory.CreatePort(new TransportConfigCom(9600, Parity.None, 8, StopBits.One) { Port = port });

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms, about 5 seconds, then asserts once more so that a
            // timeout fails the test.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        [Fact]
        public void FlushAfterARequestSendsItAndKeepsTheReceivedReply()
        {
            using var line = new PseudoTerminal();
            using var stream = Create(line.SlavePath);
            stream.Open();
            line.Write(new byte[] { 1, 2, 3 });
            // The reply must already be buffered before the write, so the check below can tell
            // whether Flush kept it.
            WaitFor(() => stream.BytesToRead == 3);

            stream.Write(new byte[] { 9 }, 0, 1);
            stream.Flush();

            var sent = new byte[1];
            Assert.Equal(1, line.Read(sent, 1000));
            Assert.Equal(9, sent[0]);
            // The 3 bytes that arrived before the write are still waiting after Flush.
            Assert.Equal(3, stream.BytesToRead);
        }

        [Fact]
        public void AnOpenThatFailedBeforeForwardsEachDataEventOnce()
        {
            using var line = new PseudoTerminal();
            using var stream = Create(line.SlavePath + "-missing");
            Assert.ThrowsAny<Exception>(() => stream.Open());
            Assert.ThrowsAny<Exception>(() => stream.Open());
            // The same instance that failed twice is pointed at the real path, and its third Open
            // must succeed.
            stream.PortName = line.SlavePath;
            stream.Open();
            var events = 0;
            stream.DataReceived += (sender, e) => Interlocked.Increment(ref events);

            line.Write(new byte[] { 7 });
            WaitFor(() => events > 0);
            // The extra 200 ms gives any duplicate event time to arrive before the count is
            // checked.
            Thread.Sleep(200);

            Assert.Equal(1, events);
        }
    }
}
