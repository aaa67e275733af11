// Stand-in for the serial line between the host and a remote X/YMODEM end: one end of an
// in-memory, full-duplex byte line. What one end writes, the other end reads. Length is the
// number of bytes waiting to be read, and a read that finds nothing within ReadTimeout throws
// TimeoutException, as a serial port does. Once either end is closed, bytes written to the line
// are lost and a read of an empty end returns 0.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace XYModemPeerStub
{
    /// <summary>
    /// One end of an in-memory serial line; CreatePair gives both ends.
    /// </summary>
    public sealed class DuplexStream : Stream
    {
        private readonly Queue<byte> _waiting = new Queue<byte>();
        private DuplexStream _other;
        private volatile bool _closed;

        private DuplexStream()
        {
        }

        /// <summary>
        /// Creates a line and returns its two ends.
        /// </summary>
        public static void CreatePair(out DuplexStream first, out DuplexStream second)
        {
            first = new DuplexStream();
            second = new DuplexStream();
            first._other = second;
            second._other = first;
        }

        /// <summary>
        /// Bytes waiting to be read at this end.
        /// </summary>
        public override long Length
        {
            get { lock (_waiting) { return _waiting.Count; } }
        }

        public override int ReadTimeout { get; set; } = Timeout.Infinite;

        public override bool CanTimeout => true;

        public override bool CanRead => !_closed;

        public override bool CanWrite => !_closed;

        public override bool CanSeek => false;

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_closed) throw new ObjectDisposedException(nameof(DuplexStream));
            var deadline = Environment.TickCount64 + ReadTimeout;
            lock (_waiting)
            {
                while (_waiting.Count == 0)
                {
                    if (_closed || _other._closed) return 0;
                    var left = ReadTimeout == Timeout.Infinite ? Timeout.Infinite : (int)Math.Max(0, deadline - Environment.TickCount64);
                    if (left == 0) throw new TimeoutException("No byte on the line within " + ReadTimeout + " ms.");
                    Monitor.Wait(_waiting, left);
                }
                var read = 0;
                while (read < count && _waiting.Count > 0)
                {
                    buffer[offset + read++] = _waiting.Dequeue();
                }
                return read;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_closed) throw new ObjectDisposedException(nameof(DuplexStream));
            if (_other._closed) return;
            lock (_other._waiting)
            {
                for (var i = 0; i < count; i++)
                {
                    _other._waiting.Enqueue(buffer[offset + i]);
                }
                Monitor.PulseAll(_other._waiting);
            }
        }

        public override void Flush()
        {
        }

        protected override void Dispose(bool disposing)
        {
            _closed = true;
            if (_other != null)
            {
                lock (_waiting) { Monitor.PulseAll(_waiting); }
                lock (_other._waiting) { Monitor.PulseAll(_other._waiting); }
            }
            base.Dispose(disposing);
        }

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
