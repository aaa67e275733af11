/*
 * Presents a SerialPortEx as a non-seekable Stream, passing reads, writes, timeouts and port
 * settings straight through to the wrapped port. Data notifications from the port are re-raised
 * with the stream as sender. StreamExt adds a disposable scope that sets a stream's read timeout
 * and restores the earlier value on disposal.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace ObbeNia.IO
{
    public class SerialStream : Stream, ISerialPort
    {
        readonly SerialPortEx _comPort;



        /// <summary>
        /// The stream creates and owns its port and subscribes once for its whole lifetime; Close
        /// does not detach this handler.
        /// </summary>
        public SerialStream(TransportConfigCom transportConfig)
        {
            _comPort = new SerialPortEx(transportConfig.Port, transportConfig.BaudRateAsInt, transportConfig.Parity, transportConfig.DataBits, transportConfig.StopBits);
            _comPort.DataReceived += PortDataReceived;
        }
        public override int ReadTimeout { get => _comPort.ReadTimeout; set => _comPort.ReadTimeout = value; }
        public override int WriteTimeout { get => _comPort.WriteTimeout; set => _comPort.WriteTimeout = value; }

        /// <summary>
        /// Sends any buffered output; received input stays to be read. DiscardInBuffer drops it.
        /// </summary>
        public override void Flush()
        {
            if (_comPort.IsOpen)
            {
                _comPort.BaseStream.Flush();
            }
        }

        /// <summary>
        /// Discards pending input.
        /// </summary>
        public void DiscardInBuffer()
        {
            try
            {
                if (_comPort.IsOpen)
                {
                    var bytesToRead = _comPort.BytesToRead;
                    if (bytesToRead > 0)
                    {
                        var buffer = new byte[bytesToRead];
                        _comPort.Read(buffer, 0, bytesToRead);
                    }
                }
            }
            catch (Exception ex)
            {
                Error.Instance.Report(ex);
            }
        }

        /// <summary>
        /// A serial line has no addressable positions, so Seek and SetLength both throw, consistent
        /// with CanSeek returning false.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }


        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public string PortName { get => _comPort.PortName; set => _comPort.PortName = value; }
        public bool RtsEnable { get => _comPort.RtsEnable; set => _comPort.RtsEnable = value; }
        public int BaudRate { get => _comPort.BaudRate; set => _comPort.BaudRate = value; }

        public void Open()
        {
            _comPort.Open();
        }

        /// <summary>
        /// Stream.Close calls Dispose(true), and Stream.Dispose calls Close, so a using block
        /// around the stream also closes the port.
        /// </summary>
        public override void Close()
        {
            _comPort.Close();
            base.Close();
        }

        public bool IsOpen => _comPort.IsOpen;

        /// <summary>
        /// A reused one-byte field, so ReadByte allocates nothing per call.
        /// </summary>
        byte[] _buffer = new byte[1];

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public override int ReadByte()
        {
            // The port's Read waits for data, and a read timeout surfaces as the port's exception
            // rather than as -1.
            if (_comPort.Read(_buffer, 0, 1) <= 0) return -1;
            return _buffer[0];
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public override int Read(byte[] buffer, int offset, int count)
        {
            return _comPort.Read(buffer, offset, count);
        }
        public int BytesToRead => _comPort.BytesToRead;


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public override void Write(byte[] buffer, int offset, int count)
        {
            _comPort.Write(buffer, offset, count);
        }


        /// <summary>
        /// Matches SerialPort.InfiniteTimeout; assigning it to ReadTimeout or WriteTimeout means no
        /// timeout.
        /// </summary>
        public int InfiniteTimeout => -1;

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override bool CanTimeout => true;

        /// <summary>
        /// Reports the bytes currently waiting to be read, so the value changes as data arrives and
        /// after each read.
        /// </summary>
        public override long Length
        {
            get { return _comPort.BytesToRead; }
        }

        public override long Position
        {
            get
            {
                // Always 0 because the stream has no position; setting it throws.
                return 0;
            }
            set
            {
                throw new NotSupportedException();
            }
        }
        public event DataRecivedEventHandler DataReceived;

        void PortDataReceived(object sender, EventArgs e)
        {
            // Forwards the port's event with this stream as sender.
            DataReceived?.Invoke(this, e);
        }
        bool _isDisposed = false;
        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls reach base.Dispose only once.
            if (_isDisposed) return;
            _isDisposed = true;
            base.Dispose(disposing);
        }
    }
    public static class StreamExt
    {
        /// <summary>
        /// Meant for a using block. For example, if ReadTimeout is 500, reads inside
        /// ScopedTimeout(50) use 50, and disposal sets it back to 500. Nested scopes restore
        /// correctly when disposed in reverse order.
        /// </summary>
        public static IDisposable ScopedTimeout(this Stream source, int readMs)
        {
            return new TimeoutScope(readMs, source);
        }
        sealed class TimeoutScope : IDisposable
        {
            bool _isDisposed = false;
            readonly Stream _stream;
            readonly int _restoreReadMs;

            public TimeoutScope(int readMs, Stream stream)
            {
                _stream = stream;
                // The constructor reads the stream at once, so a null source throws here, and the
                // null check in Dispose is never the one that fails.
                _restoreReadMs = stream.ReadTimeout;
                _stream.ReadTimeout = readMs;
            }

            public void Dispose()
            {
                if (_isDisposed) return;
                // A second Dispose does not restore again, so it cannot overwrite a timeout set
                // after the first restore.
                _isDisposed = true;
                if (_stream != null)
                    _stream.ReadTimeout = _restoreReadMs;
            }
        }
    }
}
