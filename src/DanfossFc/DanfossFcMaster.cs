/*
 * Owns the stream to the converters and turns each parameter request into one framed exchange: the
 * protocol encodes the request, SendAndReceive sends it and reads back one reply with retries, and
 * the protocol decodes the reply. Open must come before any request, and Close releases the
 * stream. A lock serializes exchanges so callers on different threads never interleave their
 * bytes. Getting no reply after all attempts surfaces as TimeoutException, and a closed port as
 * CommunicationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixnemex.Common.Logging;
using Ixnemex.Common.Utilities;
using Microsoft.Extensions.Logging;

namespace ObbeNia.DanfossFc
{
    internal class DanfossFcMaster : Master
    {
        private readonly DanfossFcProtocol _danfossFcProtocol;
        private Stream _transportStream;
        private readonly object _requestLock;
        private readonly ILogger _log =
            ApplicationLogging.CreateLogger("Log.ObbeNia.DanfossFc.DanfossFcMaster");

        /// <summary>
        /// Open and closed are told only by whether a stream is held.
        /// </summary>
        internal bool IsOpen => _transportStream != null;

        internal DanfossFcMaster()
        {
            _requestLock = new object();
            _danfossFcProtocol = new DanfossFcProtocol();
        }

        internal void Open(Stream transportStream, string port)
        {
            _log.LogInformation($"Open(port={port}).");

            // A second Open throws and keeps the first stream, even for another port.
            if (!IsOpen)
            {
                _transportStream = transportStream;
            }
            else
            {
                _log.LogError("Open: Port is already opened.");
                throw new CommunicationException($"The port {port} is already opened.");
            }
        }

        internal bool WriteParameter(int deviceAddress, ushort address, ushort index, byte[] value,
            ushort controlWord, short referenceValue, int transmitRetries, out ushort statusWord, out short actualSpeed)
        {
            var write = _danfossFcProtocol.EncodeWriteParameter((byte) deviceAddress, address, index, value,
                controlWord, referenceValue);

            var result = SendAndReceive(write, transmitRetries);

            // Returns whether the reply had a matching checksum and a known command; otherwise
            // status word and speed come back as zero.
            return _danfossFcProtocol.DecodeWriteParameterResponse(result, out statusWord, out actualSpeed);
        }

        internal byte[] ReadParameterNumeric(int deviceAddress, ushort address, ushort index, ushort controlWord,
            short referenceValue, int transmitRetries, out ushort statusWord, out short actualSpeed)
        {
            var read = _danfossFcProtocol.EncodeReadParameterValue((byte) deviceAddress, address, index, controlWord,
                referenceValue);

            var result = SendAndReceive(read, transmitRetries);

            return _danfossFcProtocol.DecodeReadParameterResponse(result, out statusWord, out actualSpeed);
        }

        internal byte[] ReadParameterText(int deviceAddress, ushort address, ushort index, ushort controlWord,
            short referenceValue, int transmitRetries, out ushort statusWord, out short actualSpeed)
        {
            var read = _danfossFcProtocol.EncodeReadParameterText((byte) deviceAddress, address, index, controlWord,
                referenceValue);

            var result = SendAndReceive(read, transmitRetries);

            return _danfossFcProtocol.DecodeReadParameterResponse(result, out statusWord, out actualSpeed);
        }

        internal void Close()
        {
            try
            {
                _log.LogInformation("Close.");
                if (IsOpen)
                {
                    _transportStream.Dispose();
                }
            }
            catch (Exception e)
            {
                _log.LogError(e, $"Close: Error.");
                Error.Instance.Report(e);
            }
            finally
            {
                // Cleared in finally, so the master counts as closed even when Dispose throws.
                _transportStream = null;
            }
        }

        /// <summary>
        /// Sends and waits up to transmitRetries + 1 times, stopping at the first non-empty reply.
        /// Receive returns an empty array on timeout or error, which is what triggers a retry. Only
        /// the presence of bytes is checked here; checksum and content are left to the protocol.
        /// </summary>
        private byte[] SendAndReceive(byte[] request, int transmitRetries)
        {
            _log.LogInformation("SendAndReceive called.");

            byte[] result = null;

            // Keeps a request and its reply together; without it another thread could flush or
            // read bytes meant for this exchange.
            lock (_requestLock)
            {
                if (IsOpen)
                {
                    // With transmitRetries 0 the loop runs once; with 8, at most nine times.
                    for (var attempt = 0; (result == null || result.Length == 0) && attempt <= transmitRetries; attempt++)
                    {
                        Flush();
                        Send(request);
                        result = Receive();
                    }

                    if (result == null || result.Length == 0)
                    {
                        _log.LogInformation(
                            "SendAndReceive: No connection to device or device is rebooted.");
                        // ReadValues catches this and raises the response timeout event.
                        throw new TimeoutException("Timeout while reading.");
                    }
                }
                else
                {
                    _log.LogError("SendAndReceive: The communication port is not open.");
                    throw new CommunicationException("The communication port is not open.");
                }
            }

            return result;
        }

        /// <summary>
        /// Write errors are logged and reported but not thrown, so the following Receive decides
        /// the outcome, normally by timing out and causing a retry.
        /// </summary>
        private void Send(byte[] request)
        {
            try
            {
                _transportStream.Write(request, 0, request.Length);

                if (_log.IsEnabled(LogLevel.Information))
                {
                    _log.LogInformation($"Send: {request.Length} bytes written to serial port.");
                    foreach (var line in request.FormatBytes("    "))
                    {
                        _log.LogInformation(line);
                    }
                }
            }
            catch (Exception e)
            {
                _log.LogError("Send: Failed writing to serial port: " + e.Message);
                Error.Instance.Report(e);
            }
        }

        /// <summary>
        /// Reads byte by byte until the full reply length is known and reached. The length is
        /// unknown until three bytes are in, since it comes from the LGE byte at index 1: the
        /// protocol gives LGE + 2 in total, so an LGE of 14 means 16 bytes. Any exception,
        /// including a read timeout, clears what was received and yields an empty array.
        /// </summary>
        private byte[] Receive()
        {
            _log.LogInformation("Receive called.");

            var result = new List<byte>();

            try
            {
                var expectedLength = 0;

                while (expectedLength == 0 || result.Count < expectedLength)
                {
                    var next = _transportStream.ReadByte();

                    // The end of the stream, such as a dropped link, is no reply.
                    if (next < 0)
                    {
                        throw new EndOfStreamException();
                    }

                    result.Add((byte) next);

                    if (expectedLength == 0)
                    {
                        expectedLength = _danfossFcProtocol.ResponseLength(result);
                    }
                }

                if (_log.IsEnabled(LogLevel.Information))
                {
                    foreach (var line in result.FormatBytes("    "))
                    {
                        _log.LogInformation(line);
                    }
                }

                _log.LogInformation($"Receive: Received {result.Count} bytes.");
            }
            catch (TimeoutException)
            {
                if (_log.IsEnabled(LogLevel.Information))
                {
                    foreach (var line in result.FormatBytes("    "))
                    {
                        _log.LogInformation(line);
                    }
                }

                _log.LogWarning($"Receive: Timeout ({result.Count} bytes received).");

                // A partial reply is dropped, so the next attempt starts from nothing.
                result.Clear();
            }
            catch (Exception e)
            {
                if (_log.IsEnabled(LogLevel.Information))
                {
                    foreach (var line in result.FormatBytes("    "))
                    {
                        _log.LogInformation(line);
                    }
                }

                _log.LogError("Receive: Exception: " + e.Message);
                result.Clear();
                Error.Instance.Report(e);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Reads and discards bytes already waiting before a request is sent, so leftovers such as
        /// the tail of an earlier reply are not taken as the start of the next one. Only what
        /// Length reports at that moment is read, in one Read that may return fewer. Errors,
        /// including a stream whose Length cannot be queried, are logged and reported, and the send
        /// goes ahead.
        /// </summary>
        private void Flush()
        {
            try
            {
                var length = (int) _transportStream.Length;

                if (length > 0)
                {
                    var flushBytes = new byte[length];
                    var numFlushed = _transportStream.Read(flushBytes, 0, length);

                    if (_log.IsEnabled(LogLevel.Information))
                    {
                        foreach (var line in flushBytes.Take(numFlushed).FormatBytes("    "))
                        {
                            _log.LogInformation(line);
                        }
                    }

                    _log.LogInformation($"Flush: Flushed {numFlushed} bytes.");
                }
                else
                {
                    _log.LogDebug("Flush: No bytes to flush.");
                }
            }
            catch (Exception e)
            {
                _log.LogError("Flush: Exception: " + e.Message);
                Error.Instance.Report(e);
            }
        }
    }
}
