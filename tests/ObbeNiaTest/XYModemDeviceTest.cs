/*
 * Drives an XYModemDevice over an in-memory duplex line against an XYModemPeer and checks whole
 * transfers and the events they raise. It covers sending in every XMODEM and YMODEM mode, and
 * receiving a plain XMODEM file under a given name or a YMODEM batch with names and exact sizes.
 * It also covers refusing a nameless file in batch mode, ending a running transfer from either
 * side, and refusing to begin while disconnected or busy. WithDevice builds the line, master,
 * device and temporary folder around each body. Results arrive on event handlers, so tests park
 * them in a TaskCompletionSource that Await waits on with a limit.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObbeNia;
using ObbeNia.XYModem;
using Xunit;
using XYModemPeerStub;

namespace ObbeNiaTest
{
    public class XYModemDeviceTest
    {
        // A connected device on a master opened on one end of the line, the peer on the other
        // end, and a fresh folder with an empty "in" folder to receive into.
        private static void WithDevice(Action<XYModemDevice, XYModemPeer, string> body, Func<Stream, Stream> peerLine = null)
        {
            // One end of the pair goes to the master and the other to the peer. peerLine lets a
            // test wrap the peer's end, as GatedLine does, before the peer is built on it.
            DuplexStream.CreatePair(out var hostEnd, out var peerEnd);
            var master = new XYModemMaster();
            master.Open(hostEnd, "line");
            var device = new XYModemDevice(master);
            device.UseFastCommunicationTiming();
            // Each run gets its own folder, so parallel tests never share files.
            var folder = Directory.CreateTempSubdirectory("xymodem").FullName;
            Directory.CreateDirectory(Path.Combine(folder, "in"));
            try
            {
                // The device connects before the body runs, so every test starts from a connected,
                // idle device.
                device.Connect(CancellationToken.None, null, null);
                // The peer's 500 ms timeout lets a peer left waiting by a cancelled or refused
                // transfer give up soon after the body ends.
                body(device, new XYModemPeer(peerLine?.Invoke(peerEnd) ?? peerEnd) { TimeoutMsec = 500 }, folder);
            }
            finally
            {
                // Teardown runs even when the body throws, in the reverse order of setup; the
                // recursive delete removes the received files as well.
                device.Disconnect();
                master.Close();
                peerEnd.Dispose();
                Directory.Delete(folder, true);
            }
        }

        // The peer's end of the line that passes the peer's first writes and holds the later ones
        // until Release, so that a transfer is still running however late its events are handled.
        private sealed class GatedLine : Stream
        {
            private readonly Stream _line;
            private readonly ManualResetEventSlim _released = new ManualResetEventSlim();
            private int _writes;

            public GatedLine(Stream line, int passedWrites)
            {
                _line = line;
                // Starting the counter at minus passedWrites makes the first held write the one
                // that brings it above zero. With 4 passed, writes one to four take it from -3 to
                // 0 and go through, and the fifth makes it 1 and waits.
                _writes = -passedWrites;
            }

            public void Release() => _released.Set();

            public override void Write(byte[] buffer, int offset, int count)
            {
                // Interlocked keeps the count exact if writes come from several threads; once
                // Release sets the event, every held and later write proceeds.
                if (Interlocked.Increment(ref _writes) > 0) _released.Wait();
                _line.Write(buffer, offset, count);
            }

            public override int Read(byte[] buffer, int offset, int count) => _line.Read(buffer, offset, count);
            public override int ReadTimeout { get => _line.ReadTimeout; set => _line.ReadTimeout = value; }
            public override bool CanRead => true;
            public override bool CanWrite => true;
            public override bool CanSeek => false;
            public override long Length => _line.Length;
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() => _line.Flush();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }

        private static T Await<T>(TaskCompletionSource<T> raised)
        {
            // Waits up to 15 seconds for a handler to complete the source and fails with a message
            // instead of hanging; Result then returns without blocking.
            Assert.True(raised.Task.Wait(15000), "The event was not raised.");
            return raised.Task.Result;
        }

        private static string WriteFile(string folder, string name, int length, byte last = 0x55)
        {
            var content = new byte[length];
            // Seeding Random with the length gives the same content for the same size on every
            // run.
            new Random(length).NextBytes(content);
            // The last byte is set separately so a test can end a file with 0x1A, the padding
            // byte, and check it is kept; length must be at least 1 for this index.
            content[length - 1] = last;
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        [Theory]
        [InlineData(XYModemDevice.XModem)]
        [InlineData(XYModemDevice.XModemCrc)]
        [InlineData(XYModemDevice.XModemCrc1K)]
        [InlineData(XYModemDevice.YModem)]
        [InlineData(XYModemDevice.YModem1K)]
        public void TransmitFileBeginDeliversTheFile(XYModemFeatures mode)
        {
            WithDevice((device, peer, folder) =>
            {
                var path = WriteFile(folder, "data.bin", 3000);
                var content = File.ReadAllBytes(path);
                var finished = new TaskCompletionSource<XYModemTransmissionFinishedEventArgs>();
                device.TransmissionFinished += (s, e) => finished.TrySetResult(e);
                // A mode with the FileInfoBlock flag makes the peer expect a header block carrying
                // name and size, which is checked below.
                var ymodem = (mode & XYModemFeatures.FileInfoBlock) != 0;
                // The peer must run on its own thread, alongside the device's transfer.
                var received = Task.Run(() => peer.Receive(ymodem));

                device.TransmitFileBegin(path, mode);

                // The finished event must count exactly one file.
                Assert.Equal(1, Await(finished).FilesTransmitted);
                var file = Assert.Single(received.Result);
                if (ymodem)
                {
                    // The header block must carry the bare file name and the exact size, and the
                    // data must end where the file ends.
                    Assert.Equal(("data.bin", (long?)3000), (file.Name, file.Size));
                    Assert.Equal(content, file.Data);
                }
                else
                {
                    // XMODEM knows no size: the last block comes padded with 0x1A.
                    Assert.Equal(content, file.Data.Take(3000));
                    // Whole blocks are padded: with 128-byte blocks, 24 of them hold 3072 bytes,
                    // and with 1024-byte blocks 3 of them do, so 72 padding bytes follow either
                    // way.
                    Assert.All(file.Data.Skip(3000), b => Assert.Equal(0x1A, b));
                }
            });
        }

        [Fact]
        public void BlockZeroWithoutANameIsAnEmptyName()
        {
            // With no name and no size, every byte of block 0 is zero.
            Assert.All(new FileBlock(XYModemDevice.YModem, null, null).Data, b => Assert.Equal(0, b));
        }

        [Fact]
        public void ReceiveFileBeginTakesAPlainXModemFileUnderTheDefaultName()
        {
            WithDevice((device, peer, folder) =>
            {
                // A checksum-only sender answers no 'C': the receiver must fall back to NAK.
                var path = WriteFile(folder, "data.bin", 300);
                var finished = new TaskCompletionSource<XYModemReceptionFinishedEventArgs>();
                device.ReceptionFinished += (s, e) => finished.TrySetResult(e);
                var sent = Task.Run(() => peer.Send(new[] { path }, false, false, false));

                // A single-file receive names the file x.bin itself, because this sender carries
                // no name.
                device.ReceiveFileBegin(Path.Combine(folder, "in"), "x.bin");

                Assert.Equal(new[] { "x.bin" }, Await(finished).FileNames);
                Assert.True(sent.Result);
                // The received file must equal the 300 bytes sent with no padding left over; its
                // last byte 0x55 differs from the 0x1A pad.
                Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(folder, "in", "x.bin")));
            });
        }

        [Fact]
        public void ReceiveFilesBeginTakesAYModemBatchWithNamesAndExactSizes()
        {
            WithDevice((device, peer, folder) =>
            {
                var first = WriteFile(folder, "a.bin", 3000);
                // b.txt ends in 0x1A on purpose: with the exact size from the header, the receiver
                // must keep that byte rather than drop it as padding.
                var second = WriteFile(folder, "b.txt", 200, 0x1A);
                // An existing a.bin in the target folder makes the receiver store the incoming one
                // as a(1).bin instead of overwriting it.
                File.WriteAllText(Path.Combine(folder, "in", "a.bin"), "already there");
                var finished = new TaskCompletionSource<XYModemReceptionFinishedEventArgs>();
                device.ReceptionFinished += (s, e) => finished.TrySetResult(e);
                var sent = Task.Run(() => peer.Send(new[] { first, second }, true, true));

                device.ReceiveFilesBegin(Path.Combine(folder, "in"));

                // The finished event lists the names as stored, in the order sent.
                Assert.Equal(new[] { "a(1).bin", "b.txt" }, Await(finished).FileNames);
                Assert.True(sent.Result);
                Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(Path.Combine(folder, "in", "a(1).bin")));
                Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(Path.Combine(folder, "in", "b.txt")));
            });
        }

        [Fact]
        public void ReceiveFilesBeginRefusesAnXModemFileWithoutName()
        {
            WithDevice((device, peer, folder) =>
            {
                var path = WriteFile(folder, "data.bin", 300);
                var failed = new TaskCompletionSource<XYModemReceptionFailedEventArgs>();
                device.ReceptionFailed += (s, e) => failed.TrySetResult(e);
                var sent = Task.Run(() => peer.Send(new[] { path }, false, false));

                device.ReceiveFilesBegin(Path.Combine(folder, "in"));

                // The failure must be NoFileName, the peer's send must report failure, and no
                // file, not even a partial one, may be left in the input folder.
                Assert.Equal(XYModemReceptionErrorType.NoFileName, Await(failed).ErrorType);
                Assert.False(sent.Result);
                Assert.Empty(Directory.GetFiles(Path.Combine(folder, "in")));
            });
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CancelTransferEndsARunningTransferWithCancelLocalAndTheFileClosed(bool hostSends)
        {
            // The peer's request and first three ACKs, or its block 0 and first three data blocks, pass.
            GatedLine line = null;
            WithDevice((device, peer, folder) =>
            {
                // 64 * 1024 bytes is far more than the four peer writes the gate lets through, so
                // the transfer cannot end before the cancel.
                var path = WriteFile(folder, "data.bin", 64 * 1024);
                // When the host sends, the open file is the source; when it receives, it is the
                // file being written in the in folder.
                var file = hostSends ? path : Path.Combine(folder, "in", "data.bin");
                var progressed = new TaskCompletionSource<bool>();
                var failed = new TaskCompletionSource<(Enum, bool)>();
                // The file must be closed by the time the failure is raised: an exclusive open succeeds.
                bool OpensExclusively()
                {
                    try
                    {
                        File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None).Dispose();
                        return true;
                    }
                    catch (IOException)
                    {
                        return false;
                    }
                }
                // Progress with at least one byte moved proves the transfer is under way before
                // CancelTransfer; reports at zero bytes are skipped.
                device.TransmissionProgress += (s, e) => { if (e.BytesTransmittedCurrentFile > 0) progressed.TrySetResult(true); };
                device.ReceptionProgress += (s, e) => { if (e.BytesReceivedCurrentFile > 0) progressed.TrySetResult(true); };
                // The exclusive-open check runs inside the failure handler, at the moment the
                // failure is raised, not afterwards.
                device.TransmissionFailed += (s, e) => failed.TrySetResult((e.ErrorType, OpensExclusively()));
                device.ReceptionFailed += (s, e) => failed.TrySetResult((e.ErrorType, OpensExclusively()));
                if (hostSends)
                {
                    // The peer's task is not awaited; it is left to end on its own once the gate
                    // is released.
                    Task.Run(() => peer.Receive(false));
                    device.TransmitFileBegin(path, XYModemDevice.XModemCrc);
                }
                else
                {
                    Task.Run(() => peer.Send(new[] { path }, true, false));
                    device.ReceiveFilesBegin(Path.Combine(folder, "in"));
                }
                Await(progressed);

                device.CancelTransfer();

                var (errorType, opened) = Await(failed);
                Assert.Equal(hostSends ? (Enum)XYModemTransmissionErrorType.CancelLocal : XYModemReceptionErrorType.CancelLocal, errorType);
                Assert.True(opened);
                // After the failure event, the device must no longer report an active transfer.
                Assert.False(device.IsTransferActive);
                // Releasing the gate lets the peer's held writes go through, so its thread can
                // finish before teardown.
                line.Release();
            }, peerEnd => line = new GatedLine(peerEnd, 4));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CanCanFromThePeerEndsTheTransferWithCancelRemote(bool hostSends)
        {
            WithDevice((device, peer, folder) =>
            {
                var path = WriteFile(folder, "data.bin", 1000);
                // CancelAfterBlocks = 1 makes the peer cancel once a single block has passed,
                // while the transfer is still running.
                peer.CancelAfterBlocks = 1;
                var failed = new TaskCompletionSource<Enum>();
                device.TransmissionFailed += (s, e) => failed.TrySetResult(e.ErrorType);
                device.ReceptionFailed += (s, e) => failed.TrySetResult(e.ErrorType);
                if (hostSends)
                {
                    Task.Run(() => peer.Receive(false));
                    device.TransmitFileBegin(path, XYModemDevice.XModemCrc);
                    Assert.Equal(XYModemTransmissionErrorType.CancelRemote, Await(failed));
                }
                else
                {
                    Task.Run(() => peer.Send(new[] { path }, true, false));
                    device.ReceiveFilesBegin(Path.Combine(folder, "in"));
                    Assert.Equal(XYModemReceptionErrorType.CancelRemote, Await(failed));
                }
            });
        }

        [Fact]
        public void TransferBeginsAreRefusedWhileDisconnectedOrBusy()
        {
            // A device on a master that was never opened refuses every begin call with
            // CommunicationException.
            var device = new XYModemDevice(new XYModemMaster());
            Assert.Throws<CommunicationException>(() => device.TransmitFileBegin("data.bin", XYModemDevice.XModem));
            Assert.Throws<CommunicationException>(() => device.ReceiveFileBegin(".", "x.bin"));
            Assert.Throws<CommunicationException>(() => device.ReceiveFilesBegin("."));
            var communicator = new XYModemCommunicator(new TransportConfigCom(115200, Parity.None, 8, StopBits.One));
            // Close is accepted on a communicator that was never opened, and again after a failed
            // Open.
            communicator.Close();
            // Opening a port path that does not exist throws CommunicationException.
            Assert.Throws<CommunicationException>(() => communicator.Open(Path.Combine(Path.GetTempPath(), "no-such-port")));
            communicator.Close();

            WithDevice((busy, peer, folder) =>
            {
                // Even while connected, a missing source file is refused at begin.
                Assert.Throws<CommunicationException>(() => busy.TransmitFileBegin(Path.Combine(folder, "missing.bin"), XYModemDevice.YModem));
                // This receive is left running, so every later begin, whether receive or send, is
                // refused as busy; teardown then disconnects with it still active.
                busy.ReceiveFileBegin(folder, "x.bin");
                Assert.Throws<CommunicationException>(() => busy.ReceiveFilesBegin(folder));
                Assert.Throws<CommunicationException>(() => busy.TransmitFileBegin("data.bin", XYModemDevice.XModem));
            });
        }
    }
}
