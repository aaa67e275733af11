/*
 * Moves XYModem packets over a byte stream. XYModemMaster holds the stream from Open until Close,
 * writes one packet per TransmitPacket call, assembles incoming bytes into a packet in
 * ReceivePacket, and drops pending input with Flush, which both transfer methods call. Open must
 * come before the transfer methods, because they read and write the stored stream. Each packet
 * class turns itself into wire bytes through GetBytes and is rebuilt from received bytes by a
 * constructor taking the byte list, the features and an initial-block flag. FileBlock carries the
 * framing: a start byte selecting 128 or 1024 data bytes, the block number and its complement, the
 * data, then an 8-bit checksum or a 16-bit CRC depending on the Crc feature; block zero can carry
 * a file name and size.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Linq;
using System.Text;

using Microsoft.Extensions.Logging;

using Ixnemex.Common.Logging;
using Ixnemex.Common.Utilities;

namespace ObbeNia.XYModem
{
	#region XYModemMaster class definition
	/// <summary>
	/// 
	/// XYModem (formerly known as XModem) communication class 
	/// to provide SerialPort access in an XModem-like manner
	/// 
	/// </summary>
	internal class XYModemMaster : Master
	{
		#region Internal methods

		internal XYModemMaster()
		{
			_log?.LogDebug("XYModemMaster constructor called");
		}

		/// <summary>
		/// The open state is only whether a stream reference is held; Close clears it in its
		/// finally block even when disposing throws.
		/// </summary>
		internal Boolean IsOpen { get { return _transportStream != null; } }

		internal void Open(Stream transportStream, string port)
		{
			_log?.LogDebug("Open(port = {0}) called.", port);

			// A second Open is refused rather than replacing the current stream, so the first
			// stream stays held until Close disposes it.
			if (IsOpen)
			{
				_log?.LogError("Open: Port already opened.");
				throw new CommunicationException("The port " + port + " is already opened.");
			}

			// The stream is taken over as given; the port string is used only for logging and the
			// error message.
			_transportStream = transportStream;
		}

		internal void Close()
		{
			try
			{
				_log?.LogInformation("Close.");

				if (IsOpen)
				{
					// Errors from Dispose are logged and reported, not rethrown, and the finally
					// below still clears the reference so a later Open can succeed.
					_transportStream?.Dispose();
				}
			}
			catch (Exception ex)
			{
				_log?.LogError(ex, "Close: Error.");
				Error.Instance.Report(ex);
			}
			finally
			{
				_transportStream = null;
			}
		}

		/// <summary>
		/// Drains pending input and then writes the packet's bytes, so input already waiting is
		/// dropped before any reply to this packet can arrive. Every exception is logged and
		/// reported instead of thrown, so the caller cannot learn from this method whether the
		/// write happened.
		/// </summary>
		internal void TransmitPacket(XYModemPacket packet, XYModemFeatures features,
			Int32 flushTimeout = 0)
		{
			_log?.LogDebug("TransmitPacket(packet={0}, features={1}) called.", packet, features);

			try
			{
				// Flushing before 'EndOfTransmission' is skipped to work around a device bug.
				if (packet is EndOfTransmission)
					_log?.LogDebug("TransmitPacket: Omitting flush, because of SE-i1 Bug");
				else
					Flush(flushTimeout);

				if (_log?.IsEnabled(LogLevel.Debug) == true)
				{
					_log?.LogDebug("TransmitPacket: Transmitting packet: {0}.", packet);
				}

				// An invalid packet gives null here; the exception that then follows in the
				// logging or the Write call is caught and reported below.
				var packetBytes = packet.GetBytes(features);

				if (_log?.IsEnabled(LogLevel.Debug) == true)
				{
					var packetBytesFormatted = StringUtilities.FormatBytes(packetBytes.ToArray(), "    ", 70);
					_log?.LogDebug("TransmitPacket: Transmitting {0} bytes:", packetBytes.Count());
					foreach (var line in packetBytesFormatted)
					{
						_log?.LogDebug("                         {0}", line);
					}
				}

				_transportStream.Write(packetBytes, 0, packetBytes.Length);
			}
			catch (Exception ex)
			{
				_log?.LogError(ex, "TransmitPacket: Error transmitting packet.");
				Error.Instance.Report(ex);
			}
		}

		/// <summary>
		/// Builds one packet byte by byte. It waits up to responseFirstTimeoutMsec for the first
		/// byte and then up to responseSuccessiveTimeoutMsec for each later byte. It returns null
		/// on a timeout, on cancellation or on any error. For example, with 3000 and 1000, a peer
		/// that stays silent for 3 s yields null, and so does a peer that sends a header and then
		/// stalls for 1 s.
		/// </summary>
		internal XYModemPacket ReceivePacket(XYModemFeatures features,
				Int32 responseFirstTimeoutMsec, Int32 responseSuccessiveTimeoutMsec,
				bool awaitingInitialBlock,
				ITransferInfo device)
		{
			_log?.LogDebug("ReceivePacket(features={0}, responseFirstTimeoutMsec={1}, responseSuccessiveTimeoutMsec={2}, awaitingInitialBlock={3}, device) called.", 
				features, responseFirstTimeoutMsec, responseSuccessiveTimeoutMsec, awaitingInitialBlock);

			XYModemPacket packet;
			var packetBytes = new List<Byte>();
			var stopWatch = new Stopwatch();

			try
			{
				int packetSize = 0;

				_log?.LogDebug("ReceivePacket: Setting read timeout to {0}.", responseFirstTimeoutMsec);
				Int32 readTimeout;
				// The stream timeout is set as well, but the wait below uses the local readTimeout
				// with a stopwatch, because a byte is only read once Length shows one is waiting.
				_transportStream.ReadTimeout = readTimeout	= responseFirstTimeoutMsec;

				// We might get partial packets, so we'll wait here until we have all the bytes we need.
				while (packetSize == 0 || packetBytes.Count < packetSize)
				{
					// The stopwatch restarts for each byte, so the timeout limits the gap between
					// bytes, not the time for the whole packet.
					stopWatch.Restart();

					bool validByteReceived = false;
					do
					{
						// Length is treated as the number of bytes waiting, so ReadByte is called
						// only when data is expected to be there.
						if (_transportStream.Length > 0)
						{
							packetBytes.Add((Byte) _transportStream.ReadByte());
							validByteReceived = true;
						}
						else
						{
							// We are in a timing loop if we don't have any bytes in.
							if (stopWatch.ElapsedMilliseconds >= readTimeout)
							{
								_log?.LogInformation("ReceivePacket: Timeout.");

								// We timed out waiting for a particular character, that's OK.
								Flush(0);
								// Pending input is drained before returning, so what is left of a
								// partial packet does not start the next receive.
								return null;
							}

							// Make the timing loop more gentle, and be able to respond to
							// external cancellations.
							Thread.Sleep(10);
							// Cancellation is polled only while idle, about every 10 ms, so while
							// bytes keep arriving the loop is not interrupted.
							if (device.TransferCancelled)
							{
								_log?.LogInformation("ReceivePacket: Cancelled by device.");

								return null;
							}
						}
					} while (!validByteReceived);

					// once one character arrives, adopt a new, shorter timeout.
					if (packetBytes.Count == 1)
					{
						_log?.LogDebug("ReceivePacket: Setting read timeout to {0}", responseSuccessiveTimeoutMsec);
						_transportStream.ReadTimeout = readTimeout = responseSuccessiveTimeoutMsec;
					}

					// once we gather the header bytes, we can find out how long the packet is.
					if (packetSize == 0)
					{
						// Tried after each new byte while the size is still unknown; once the
						// result is nonzero, it is the total byte count the loop waits for.
						packetSize = XYModemPacket.GetPacketSizeFromBytes(packetBytes, features);

						_log?.LogDebug("ReceivePacket: Expected packet size {0}.", packetSize);

						if (packetSize == 0)
						{
							// Got garbage.  Drop it
							_log?.LogWarning("ReceivePacket: Unknown packet size - garbage: {0}.", packetBytes);

							// The bytes read so far are dropped together with any pending input,
							// and assembly restarts from an empty list; the shorter timeout set
							// earlier stays in force.
							packetBytes.Clear();
							Flush(0);
						}
					}
				}

				if (_log?.IsEnabled(LogLevel.Debug) == true)
				{
					var receivedBytesFormatted = StringUtilities.FormatBytes(packetBytes.ToArray(), "    ", 70);
					_log?.LogDebug("ReceivePacket: Received {0} bytes:", packetBytes.Count);
					foreach (var line in receivedBytesFormatted)
					{
						_log?.LogDebug("                        {0}", line);
					}
				}

				// We GOT the packet.  Send it back!
				packet = XYModemPacket.CreatePacketObjectFromBytes(packetBytes, features, awaitingInitialBlock);

				if (_log?.IsEnabled(LogLevel.Debug) == true)
				{
					_log?.LogDebug("ReceivePacket: Received packet {0}.", packet);
				}
			}
			catch (TimeoutException)
			{
				_log?.LogCritical("ReceivePacket: TimeoutException (internal error since checking serialPort.BytesToRead).");

				// Timeouts are handled above, so this shouldn't really ever happen.
				packet = null;
				Flush(0);
			}
			catch (Exception ex)
			{
				// Any other failure, including one thrown while a packet object is built from the
				// bytes, is reported and yields null after a drain.
				_log?.LogError(ex, "ReceivePacket: Failed to receive packet.");

				packet = null;
				Error.Instance.Report(ex);
				Flush(0);
			}

			return packet;
		}

		/// <summary>
		/// Discards received bytes one at a time until a read returns none. With a zero timeout it
		/// reads only while Length reports bytes waiting. With a positive timeout it also tries a
		/// read when nothing is waiting, so draining ends only after the line has been quiet for
		/// timeoutMsec, through either a zero-byte read or the TimeoutException caught below.
		/// </summary>
		internal void Flush(Int32 timeoutMsec)
		{
			_log?.LogDebug("Flush(timeoutMsec={0}) called.", timeoutMsec);

			try
			{
				int flushedBytes = 0;

				// A zero or negative request becomes a 1 ms stream timeout; the original value
				// still decides below whether to read when nothing is waiting.
				_transportStream.ReadTimeout = timeoutMsec > 0 ? timeoutMsec : 1;
				int actuallyRead;
				do
				{
					actuallyRead = 0;
					// At most one byte is read per pass; Length is cast to int before comparing.
					int bytesToRead = Math.Min((int)_transportStream.Length, 1);
					if (bytesToRead == 0 && timeoutMsec > 0)
						bytesToRead = 1;
					if (bytesToRead > 0)
					{
						var bytes = new Byte[bytesToRead];
						actuallyRead = _transportStream.Read(bytes, 0, bytesToRead);

						flushedBytes += actuallyRead;
					}
				} while (actuallyRead > 0);

				_log?.LogDebug("Flush: Flushed {0} bytes from RX buffer.", flushedBytes);
			}
			catch (TimeoutException)
			{
			}
			catch (Exception ex)
			{
				_log?.LogError(ex, "Flush: Error.");
				Error.Instance.Report(ex);
			}
		}
		#endregion Internal methods

		#region Internal types

		/// <summary>
		/// Lets ReceivePacket give up early: the flag is checked only between its 10 ms idle
		/// sleeps.
		/// </summary>
		internal interface ITransferInfo
		{
			Boolean TransferCancelled { get; }
		}
		#endregion Internal types

		#region Data member
		private Stream _transportStream;

		private readonly ILogger _log = ApplicationLogging.CreateLogger("Log.ObbeNia.XYModem.XYModemMaster");

		#endregion Data members
		}
	#endregion XYModemMaster class definition

	#region XYModemPacket class implementations
	/// <summary>
	/// A single ACK byte. The byte-list constructor ignores its input, so any received bytes turned
	/// into this type give a valid packet.
	/// </summary>
	internal class Acknowledge : XYModemPacket
	{
		internal override string PacketTypeName => "Acknowledge";


		internal Acknowledge()
		{
			Valid = true;
		}

		internal Acknowledge(List<byte> bytes, XYModemFeatures features, bool initialBlock)
		{
			Valid = true;
		}
		
		internal override byte[] GetBytes(XYModemFeatures features)
		{
			if (!Valid)
				return null;

			return new[] { AsciiCodes.Ack };
		}

		public override String ToString()
		{
			return "Acknowledge";
		}
	}

	internal class NotAcknowledge : XYModemPacket
	{
		internal override string PacketTypeName => "NotAcknowledge";

		internal Boolean UseCrc { get; set; }

		internal NotAcknowledge(bool useCrc)
		{
			UseCrc = useCrc;
			Valid = true;
		}

		internal NotAcknowledge(List<byte> bytes, XYModemFeatures features, bool initialBlock)
		{
			// Records whether the peer's first byte was CCRC rather than Nak, so GetBytes would
			// send back the same byte that came in.
			UseCrc = bytes.Count >= 1 && bytes[0] == AsciiCodes.CCRC;
			Valid = true;
		}

		internal override byte[] GetBytes(XYModemFeatures features)
		{
			if (!Valid)
				return null;

			return UseCrc ? new[] { AsciiCodes.CCRC } : new[] { AsciiCodes.Nak };
		}

		public override String ToString()
		{
			return String.Format("NotAcknowledge ({0})", UseCrc ? "C" : "Nak");
		}
	}

	internal class FileBlock : XYModemPacket
	{
		internal override String PacketTypeName => "FileBlock";

		/// <summary>
		/// Set only for block zero: by the file-information constructor, or when a valid initial
		/// block is decoded with the FileInfoBlock feature.
		/// </summary>
		internal FileBlock.FileInformation FileInfo { get; set; }

		internal Byte BlockNumber { get; set; }
		internal Byte[] Data { get; set; }

		/// <summary>
		/// The constructors that compute a value fill exactly one of these two fields, chosen by
		/// the Crc feature; an inbound block of the wrong length leaves both empty.
		/// </summary>
		internal Byte? Checksum;
		internal UInt16? Crc;
		
		internal class FileInformation
		{
			internal String FileName { get; set; }
			internal Int64? FileSize { get; set; }
		}

		internal FileBlock(Byte blockNumber, XYModemFeatures features, Byte[] data)
		{
			log?.LogDebug("FileBlock outbound constructor (blockNumber={0}, features={1}, data={2}) called.", 
				blockNumber, features, data != null ? data.Count() : 0);
			FileInfo = null;

			BlockNumber = blockNumber;
			Data = data;
			if (features.HasFlag(XYModemFeatures.Crc))
			{
				Crc = CalculateCrc(data, log);
			}
			else
			{
				Checksum = CalculateChecksum(data, log);
			}
			// Only exact block sizes are valid; a 200-byte final chunk, for example, leaves Valid
			// false, and GetBytes then returns null.
			Valid = (data.Count() == 128) || (data.Count() == 1024);
		}

		internal FileBlock(XYModemFeatures features, String fileName, Int64? fileSize)
		{
			log?.LogDebug("FileBlock outbound constructor (features={0}, fileName={1}, fileSize={2}) called.", 
				features, fileName ?? "null", fileSize);
			BlockNumber = 0;

			FileInfo = new FileInformation();
			// No name is an empty name, as in the end-of-batch block.
			FileInfo.FileName = fileName ?? String.Empty;
			FileInfo.FileSize = fileSize;

			// The data length comes from the features: 1024 bytes with OneKiloBlocks, otherwise
			// 128.
			Data = EncodeFileInfo(features, FileInfo);
			if (features.HasFlag(XYModemFeatures.Crc))
			{
				Crc = CalculateCrc(Data, log);
			}
			else
			{
				Checksum = CalculateChecksum(Data, log);
			}
			// BlockNumber was set to 0 above, so this is always true.
			Valid = BlockNumber == 0;
		}

		internal FileBlock(List<byte> bytes, XYModemFeatures features, bool initialBlock)
		{
			log?.LogDebug("FileBlock inbound constructor (bytes={0}, features={1}, initialBlock={2}) called.", 
				bytes != null ? bytes.Count : 0, features, initialBlock);
			// The first byte fixes the data size, and the overhead adds the framing bytes. With
			// SOH, a CRC block must be 128 + 5 = 133 bytes and a checksum block 132 bytes; any
			// other length is invalid and Data stays null.
			if (bytes.Count > 0 && bytes.Count == GetBlockSize(bytes[0]) + GetOverhead(features))
			{
				Valid = true;

				BlockNumber = bytes[1];
				// The third byte must be the complement of the block number; block 5, for example,
				// needs 250.
				Valid &= (BlockNumber == 255 - bytes[2]);

				// For a 133-byte CRC block, this takes 133 - 5 = 128 bytes starting after the
				// start byte, the block number and its complement.
				Data = bytes.GetRange(3, bytes.Count - GetOverhead(features)).ToArray();

				if (features.HasFlag(XYModemFeatures.Crc))
				{
					Crc = CalculateCrc(Data, log);
					// The received CRC is taken with its high byte first, the same order in which
					// GetBytes writes it.
					var sentCrc = (UInt16) ((bytes[bytes.Count() - 2] << 8) + bytes[bytes.Count() - 1]);
					Valid = Valid && (Crc == sentCrc);
				}
				else
				{
					Checksum = CalculateChecksum(Data, log);
					var sentChecksum = bytes[bytes.Count - 1];
					Valid = Valid && (Checksum == sentChecksum);
				}

				// If file size is included, decode the file name and file size
				if (Valid && initialBlock && BlockNumber == 0 && features.HasFlag(XYModemFeatures.FileInfoBlock))
				{
					FileInfo = DecodeFileInfo(features, Data);
				}
			}
			else
			{
				Data = null;
				Valid = false;
			}
		}

		/// <summary>
		/// The start byte, the block number and its complement make three bytes; a checksum adds
		/// one byte (4 in total) and a CRC adds two (5 in total).
		/// </summary>
		internal static Int32 GetOverhead(XYModemFeatures features)
		{
			return (((features & XYModemFeatures.Crc) != 0) ? 5 : 4);
		}

		internal static Int32 GetMaxBlockSize(XYModemFeatures features)
		{
			// The largest data size the features allow: 1024 with OneKiloBlocks, otherwise 128.
			return (((features & XYModemFeatures.OneKiloBlocks) != 0) ? 1024 : 128);
		}

		internal static Int32 GetBlockSize(Byte firstByte)
		{
			// Any start byte other than STX, including an unknown one, is taken as a 128-byte
			// block.
			return ((firstByte == AsciiCodes.STX) ? 1024 : 128);
		}

		internal override byte[] GetBytes(XYModemFeatures features)
		{
			if (!Valid)
				return null;

			var bytes = new Byte[Data.Count() + FileBlock.GetOverhead(features)];

			// The start byte follows the data length, not the features, so 1024 data bytes are
			// framed with STX even without OneKiloBlocks.
			bytes[0] = (Data.Count() == 1024) ? AsciiCodes.STX : AsciiCodes.SOH;

			bytes[1] = BlockNumber;
			bytes[2] = (Byte) (255 - BlockNumber);

			Data.CopyTo(bytes, 3);

			if (features.HasFlag(XYModemFeatures.Crc))
			{
				// A missing value is computed here, so a block built in one mode can still be
				// written in the other.
				if (!Crc.HasValue)
					Crc = CalculateCrc(Data, log);
				var crcValue = Crc.Value;

				bytes[bytes.Count() - 2] = (Byte)((crcValue >> 8) & 0xFF);
				bytes[bytes.Count() - 1] = (Byte)(crcValue & 0xFF);
			}
			else
			{
				if (!Checksum.HasValue)
					Checksum = CalculateChecksum(Data, log);
				var checksumValue = (Byte) Checksum;

				bytes[bytes.Count() - 1] = checksumValue;
			}

			return bytes;
		}

		public override String ToString()
		{
			var value = new StringBuilder("FileBlock (Block#: " + this.BlockNumber.ToString());

			value.AppendFormat(", Size: {0}", Data.Count());
			if (FileInfo != null)
			{
				value.AppendFormat(", File name: {0}", FileInfo.FileName);
				if (FileInfo.FileSize.HasValue)
					value.AppendFormat(", File size: {0}", FileInfo.FileSize.Value);
			}
			if (this.Crc.HasValue)
				value.AppendFormat(", CRC: {0}", this.Crc.Value);
			if (this.Checksum.HasValue)
				value.AppendFormat(", Csum: {0}", this.Checksum.Value);
			value.AppendFormat(", Valid: {0}", this.Valid);
			value.Append(")");

			if (Data.Count() > 0)
			{
				var receivedBytesFormatted = StringUtilities.FormatBytes(Data, "    ", 16);
				foreach (var line in receivedBytesFormatted)
				{
					value.AppendFormat("\r\n{0}", line);
				}
			}

			return value.ToString();
		}

		// Put file name and size into the first data block
		private static Byte[] EncodeFileInfo(XYModemFeatures features, FileBlock.FileInformation fileInfo)
		{
			// Set up array to contain block plus extra zeroes
			Int32 blockSize = ((features & XYModemFeatures.OneKiloBlocks) != 0) ? 1024 : 128;
			// The block holds the name, one zero byte, the decimal size, and then zero padding.
			// For example, "a.txt" with size 1200 in 128 bytes fills bytes 0–4 with the name, byte
			// 5 with zero, bytes 6–9 with "1200", and the rest with zeros.
			var bytes = new Byte[blockSize];
			
			// Add ISO-8859-1 encoded name
			var encodedName = Encoding.GetEncoding("ISO-8859-1").GetBytes(fileInfo.FileName.Substring(0, Math.Min(bytes.Length, fileInfo.FileName.Length)));
			
			// Add ASCII format file size
			var sizeString = fileInfo.FileSize.HasValue ? String.Format("{0}", fileInfo.FileSize.Value) : String.Empty;
			var encodedSize = System.Text.Encoding.ASCII.GetBytes(sizeString);
			var index = 0;
			encodedName.CopyTo(bytes, index);
			index += encodedName.Count();
			if (index < bytes.Count())
				bytes[index++] = 0;
			// The size is written only if all its digits fit after the name and separator;
			// otherwise the block carries only the name.
			if (index <= bytes.Count() - encodedSize.Count())
			{
				encodedSize.CopyTo(bytes, index);
				index += encodedSize.Count();
			}
			while (index < bytes.Count())
				bytes[index++] = 0;

			return bytes;
		}

		// Get file name and size from the first data block
		private static FileInformation DecodeFileInfo(XYModemFeatures features, Byte[] data)
		{
			var fileInfo = new FileInformation();

			// The name is the text before the first zero byte. For example, "a.txt\0" followed by
			// "1200" and more zeros gives the name "a.txt" and the size 1200.
			fileInfo.FileName = Encoding.GetEncoding("ISO-8859-1").GetString(data);
			int index = fileInfo.FileName.IndexOf('\0');
			if (index >= 0)
				fileInfo.FileName = fileInfo.FileName.Substring(0, index);
			// If no zero byte is found, the name takes up the whole block and no size is read.
			if (fileInfo.FileName.Length < data.Count())
			{
				var bytes = new Byte[data.Count() - fileInfo.FileName.Length - 1];
				Array.Copy(data, fileInfo.FileName.Length + 1, bytes, 0, bytes.Count());
				var decodedSizeString = Encoding.GetEncoding("ISO-8859-1").GetString(bytes).TrimEnd('\0').Trim();
				index = decodedSizeString.IndexOf('\0');
				if (index >= 0)
					decodedSizeString = decodedSizeString.Substring(0, index);
				// Text after the first space is dropped, so only the first field is read as the
				// size; text that is not a number makes Convert.ToInt64 throw.
				index = decodedSizeString.IndexOf(' ');
				if (index >= 0)
					decodedSizeString = decodedSizeString.Substring(0, index).Trim();
				if (decodedSizeString.Length > 0)
					fileInfo.FileSize = Convert.ToInt64(decodedSizeString.Trim());
			}
			fileInfo.FileName = fileInfo.FileName.Trim();

			return fileInfo;
		}

		/// <summary>
		/// Byte addition wraps modulo 256; for example, data bytes 200 and 100 give a checksum of
		/// 44.
		/// </summary>
		private static Byte CalculateChecksum(Byte[] bytes, ILogger log)
		{
			// XYModem checksum is calculated by summing (and ignoring wraparound) the
			// data bytes
			Byte checksum = 0;
			for (var index = 0; index < bytes.Count(); index++)
			{
				checksum += bytes[index];
			}

			log?.LogDebug("CalculateChecksum: Result is {0:X02}.", checksum);

			return checksum;
		}

		/// <summary>
		/// The 16-bit CRC uses polynomial 0x1021 with initial value 0, processing each byte most
		/// significant bit first. The int accumulator grows past 16 bits as it shifts, but only bit
		/// 15 is tested and the final mask keeps the low 16 bits, so the extra high bits never
		/// change the result.
		/// </summary>
		private static UInt16 CalculateCrc(Byte[] bytes, ILogger log)
		{
			// XYModem crc is successive CRC16 checks starting with an initial value of zero
			var crc = 0;
			var nextByteIndex = 0;
			var bytesToProcess = bytes.Count();
			while (--bytesToProcess >= 0) 
			{ 
				crc = crc ^ (bytes[nextByteIndex++] << 8);
				for (var bitCount = 0; bitCount < 8; ++bitCount )
				{
					if ((crc & 0x8000) != 0) 
					{ 
						crc = (crc << 1) ^ 0x1021;
					}
					else 
					{
						crc = crc << 1; 
					}
				}
			}

			var result = (UInt16)(crc & 0xFFFF);

			log?.LogDebug("CalculateCrc: Result is {0:X04}.", result);

			return result;
		}
	}

	/// <summary>
	/// A single EOT byte; TransmitPacket skips its usual flush before sending this type.
	/// </summary>
	internal class EndOfTransmission : XYModemPacket
	{
		internal override string PacketTypeName => "EndOfTransmission";


		internal EndOfTransmission()
		{
			Valid = true;
		}

		internal EndOfTransmission(List<byte> bytes, XYModemFeatures features, bool initialBlock)
		{
			Valid = true;
		}

		internal override byte[] GetBytes(XYModemFeatures features)
		{
			if (!Valid)
				return null;

			return new[] { AsciiCodes.EOT };
		}

		public override String ToString()
		{
			return "EndOfTransmission";
		}
	}
	#endregion XYModemPacket class implementations
}
