/*
 * Builds and parses La-Buss telegrams. Each telegram has a five-byte header of address, two
 * data-info bytes, a data length and a CRC-8 over the first four bytes. When it carries data, the
 * data follows with a CRC-16 sent low byte first. Encoders go through EncodeTxd, which sets the
 * 0x40 transmit bit and carries a payload, or EncodeRxd, which sends only a request header that
 * announces an expected length; both can put two Break bytes in front. ReadHeader and ReadBody
 * pull bytes from a caller's delegate, and TelegramLength sizes the body from the header.
 * DecodeAnswer checks the type and CRC-16 and returns the payload, which the typed Decode methods
 * then interpret.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ixnemex.Common.Logging;
using Microsoft.Extensions.Logging;

namespace ObbeNia.LeProt
{
    // ReSharper disable once InconsistentNaming
    /// <summary>
    /// La-Buss protocol
    /// </summary>
    public static class LaBussProtocol
    {
        /// <summary>
        /// Logger implementation.
        /// </summary>
        private static ILogger _log =
            ApplicationLogging.CreateLogger("Log.ObbeNia.LeProt.LaBussProtocol");

        /// <summary>
        /// Baud rate to speed step mapping.
        /// </summary>
        public static Dictionary<int, byte> SpeedSteps = new Dictionary<int, byte>
        {
            { 9600, 1 },
            { 19200, 2 },
            { 38400, 3 },
            { 115200, 4 }
        };

        /// <summary>
        /// Log header length = 4
        /// </summary>
        public const int LogHeaderLength = 4;

        /// <summary>
        /// File Xfer offset header = 4
        /// </summary>
        public const int FileOffsetHeader = 4;

        /// <summary>
        /// Max bytes to request in a part within a file transfer.
        /// </summary>
        public const int MaxFileStreamPartRequestLimitV1 = 2500;

        /// <summary>
        /// Max bytes to request in a part within a file transfer.
        /// </summary>
        public const int MaxFileStreamPartRequestLimitV2 = 4096;

        /// <summary>
        /// Set targets to break from a request
        /// </summary>
        public const byte Break = 0x55;

        /// <summary>
        /// Request flag
        /// </summary>
        private const Byte Request = 0x00;

        /// <summary>
        /// Transmit flag
        /// </summary>
        private const Byte Transmit = 0x40;

        /// <summary>
        /// Index in La-Buss telegram for address
        /// </summary>
        private const int AddressIndex = 0;

        /// <summary>
        /// Index in La-Buss telegram for Data Info 1.
        /// </summary>
        private const int DataInfo1Index = 1;
        /// <summary>
        /// Index in La-Buss telegram for Data Info 2.
        /// </summary>
        private const int DataInfo2Index = 2;

        /// <summary>
        /// Index in La-Buss telegram for data length.
        /// </summary>
        private const int DataLengthIndex = 3;

        /// <summary>
        /// Get the index of the first data byte in a La-Buss telegram
        /// </summary>
        private const int DataIndex = 5;

        /// <summary>
        /// Length of the La-Buss header.
        /// </summary>
        public const int HeaderLength = 5; //telegram header length (address, data info 1, data info 2, data length, crc)

        ///  <summary>
        /// Decodes the address from an answer
        ///  </summary>
        ///  <param name="response"></param>
        ///  <returns></returns>
        ///
        public static byte DecodeAddress(List<byte> response)
        {
            // Only the low six bits hold the station address, because bit 6 carries the transmit
            // flag. For example, 0x45 decodes to 5.
            return (byte) (response[AddressIndex] & 0x3F);
        }

        ///  <summary>
        /// Decode an offset the first 12 bits signed little-endian e.g. signed short starting at PRODUCT_ARTICLE_NO_V00 (0x0010)
        ///  </summary>
        ///  <param name="response"></param>
        ///  <returns></returns>
        public static int DecodeOffset(byte[] response)
        {
            // Joins the low nibble of data info 1 (as bits 8 to 11) with data info 2 into a value
            // from 0 to 4095. No sign is applied. For example, 0x23 and 0x10 give 0x310, which is
            // 784.
            return ((response[DataInfo1Index] & 0x0F) << 8) + response[DataInfo2Index];
        }

        /// <summary>
        /// The data length is 12 bits: the low nibble of data info 1 is the high part and the
        /// length byte is the low part. A zero length means a bare five-byte header. Otherwise the
        /// result adds the header and the two CRC-16 bytes: 0x31 with 0x04 gives 260 + 5 + 2 = 267.
        /// </summary>
        private static int TelegramLength(byte[] header)
        {
            int dataLength = ((header[DataInfo1Index] & 0x0F) << 8) + header[DataLengthIndex];
            return (dataLength == 0)
                ? HeaderLength
                : dataLength + HeaderLength + 2;
        }

        /// <summary>
        /// Get the type of telegram from response
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public static LaBussTelegram DecodeTelegramType(List<byte> response)
        {
            // The telegram type lives in the high nibble of data info 1.
            byte value = (byte) (response[DataInfo1Index] >> 4);
            // An all-zero info and length triple is reported as Call before any nibble comparison,
            // whatever the nibble maps to.
            if (response[DataInfo1Index] == 0x00 && response[DataInfo2Index] == 0x00 && response[DataLengthIndex] == 0x00)
                return LaBussTelegram.Call;

            if (value == (byte) LaBussTelegram.Command)
                return LaBussTelegram.Command;

            if (value == (byte) LaBussTelegram.Fumogram)
                return LaBussTelegram.Fumogram;

            if (value == (byte) LaBussTelegram.Log)
                return LaBussTelegram.Log;

            if (value == (byte) LaBussTelegram.SwId)
                return LaBussTelegram.SwId;

            if (value == (byte) LaBussTelegram.UnitId)
                return LaBussTelegram.UnitId;

            if (value == (byte) LaBussTelegram.FileXfer)
                return LaBussTelegram.FileXfer;

            // Any nibble that matches none of the listed types is treated as a broken telegram.
            throw new CommunicationException();
        }

        /// <summary>
        /// Get the length of the answer.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public static int ResponseLength(List<byte> response)
        {
            // Returns 0 while fewer than five bytes have arrived or when the header CRC-8 does not
            // match. Callers therefore cannot tell an incomplete header from a corrupt one.
            var responseLength = 0;
            if (response.Count >= HeaderLength)
            {
                // The CRC-8 covers exactly address, both info bytes and length, so only those four
                // bytes are copied; byte 4 is the received CRC.
                var header = new byte[4];
                response.CopyTo(0, header, 0, 4);
                if (CalculateCrc8(header) == response[4])
                    responseLength = TelegramLength(header);
            }

            return responseLength;
        }

        /// <summary>
        /// Calls readByte exactly five times, in order, because ToArray forces the lazy sequence.
        /// An exception from readByte, such as a stream timeout, propagates to the caller.
        /// </summary>
        public static byte[] ReadHeader(Func<byte> readByte)
        {
            if (readByte == null)
                throw new ArgumentNullException("readByte");

            return Enumerable.Range(0, HeaderLength).Select(_ => readByte()).ToArray();
        }

        /// <summary>
        /// Reads the rest of a telegram: the data plus its two CRC-16 bytes. It reads nothing and
        /// returns an empty array when the header is not five bytes, when its CRC-8 fails, or when
        /// it announces no data.
        /// </summary>
        public static byte[] ReadBody(byte[] header, Func<byte> readByte)
        {
            if (header == null)
                throw new ArgumentNullException("header");
            if (readByte == null)
                throw new ArgumentNullException("readByte");

            if (header.Length != HeaderLength)
            {
                // Station with different group of addresses or address 0x00
                // Ignore it by returning an empty array.
                return new byte[0];
            }

            // Checks the CRC-8 over the first four bytes against the fifth byte.
            if (CalculateCrc8(header, 0, 4) != header[4])
            {
                //
                // CRC ERROR
                //
                return new byte[0];
            }
            int telegramLength = TelegramLength(header);
            if (telegramLength <= HeaderLength)
                return new byte[0];
            // The count read is telegramLength minus the header. For example, 3 data bytes give 10
            // - 5 = 5 reads: 3 data and 2 CRC.
            return Enumerable.Range(0, telegramLength - HeaderLength).Select(_ => readByte()).ToArray();
        }

        /// <summary>
        /// Returns header plus body. For a rejected header only the five header bytes come back,
        /// and DecodeAnswer later treats them as a short response.
        /// </summary>
        public static byte[] ReadResponse(Func<byte> readByte)
        {
            var header = ReadHeader(readByte);
            var body = ReadBody(header, readByte);
            return header.Concat(body).ToArray();
        }

        #region SLAVE

        /// <summary>
        /// Encode call up.
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static byte[] EncodeCall(byte address)
        {
            // With null data the result is a header only, with offset and length 0, preceded by
            // Break bytes.
            return EncodeTxd(address, LaBussTelegram.Call, 0, null);
        }

        #endregion

        public static byte[] MasterEncodeAck(byte address)
        {
            // A request-form header with zero offset and length and no Break prefix, so the first
            // byte is the bare address.
            return EncodeRxd(address, LaBussTelegram.Call, 0, 0x00, false);
        }

        public static byte[] SlaveEncodeAck(bool callUpAck)
        {
            // The address field carries the acknowledgement itself: with the transmit bit set, the
            // first byte is 0x41 for true and 0x40 for false.
            return EncodeTxd(callUpAck ? (byte) 1 : (byte) 0, LaBussTelegram.Call, 0, null, false);
        }

        #region Log commands

        /// <summary>
        /// When transmitting, the command goes in the offset byte and only Config sends a payload,
        /// the serialized spec. When requesting, commandByte is passed to EncodeRxd as the expected
        /// data length. For example, ReadFirst as a request puts 0xEE in the length byte, and
        /// ClearLog or Status put 0.
        /// </summary>
        public static byte[] EncodeLogFilter(byte address, LogCommand command, bool transmit, GenericLogSpec logSpec)
        {
            byte commandByte = 0;
            byte[] data = new byte[0];
            switch (command)
            {
                case LogCommand.ReadFirst:
                case LogCommand.ReadNext:
                case LogCommand.ReadSame:
                    commandByte = 0xEE; // CmdGenericLogRead
                    break;
                case LogCommand.Config:
                    commandByte = 0x13; // CmdGenericLogWrite
                    // A transmitted command other than Config keeps the empty, non-null array, so
                    // EncodeTxd still appends a CRC-16 of two zero bytes after a zero-length
                    // header.
                    if (transmit)
                    {
                        // als senden, cmdWrite
                        data = logSpec.Serialize();
                    }

                    break;
                case LogCommand.ClearLog:
                case LogCommand.Status:
                    break;
                default:
                    // Any command outside the listed cases is rejected before anything is encoded.
                    throw new CommunicationException("Unknown data log command.");
            }

            if (transmit)
                return EncodeTxd(address, LaBussTelegram.Log,
                    (byte) command, data);
            else
                return EncodeRxd(address, LaBussTelegram.Log,
                    (byte) command, commandByte);
        }
        
        
        public static byte[] EncodeLog(byte address, LogCommand command, bool transmit)
        {
            // Builds a spec that is all zero except the section range, which is 0 to 0xFF.
            GenericLogSpec logSpec = default(GenericLogSpec);
            logSpec.ucUploadType = 0;
            logSpec.ulTypeMask = 0;
            logSpec.ucSectionFrom = 0;
            logSpec.ucSectionTo = 0xff;
            logSpec.ulDateFrom = 0;
            logSpec.ulDateTo = 0;
            logSpec.ulReserved = 0;
            
            return EncodeLogFilter(address, command, transmit,logSpec);
        }
        #endregion

        public static byte[] EncodeFumogram(byte address, byte[] data, bool syncronize = true)
        {
            // A payload shorter than the fumogram header is logged and rejected before encoding.
            if (data == null || data.Length < FumoProtocol.HeaderLength)
            {
                _log.LogWarning("Invalid fumogram data.");
                throw new CommunicationException("Invalid fumogram data.");
            }

            return EncodeTxd(address, LaBussTelegram.Fumogram, 0, data, syncronize);
        }

        public static byte[] EncodeCommand(byte address, CommandOffset offset, byte[] data)
        {
            // The offset is cut to one byte here, and EncodeTxd keeps only its low eight bits
            // anyway.
            return EncodeTxd(address, LaBussTelegram.Command, (byte) offset, data);
        }
    
        public static byte[] EncodeSwId(byte address)
        {
            // A software-id request with offset 1 and no expected data length.
            return EncodeRxd(address, LaBussTelegram.SwId, 0x0001, 0x00);
        }

        public static byte[] DecodeCommand(byte[] response)
        {
            // Passing Call makes DecodeAnswer skip the telegram type check.
            return DecodeAnswer(response, LaBussTelegram.Call);
        }

        /// <summary>
        /// Decode Ack and throw exception if any error occured.
        /// </summary>
        /// <param name="response"></param>
        public static void DecodeAck(byte[] response)
        {
            // An acknowledgement is valid only when both info bytes and the length are zero; the
            // address byte is not checked. The response must hold at least four bytes, or indexing
            // throws.
            if (response[DataInfo1Index] != 0 || response[DataInfo2Index] != 0 || response[DataLengthIndex] != 0)
            {
                _log.LogWarning("DecodeAck: Unable to decode Ack - Invalid response data.");
                throw new CommunicationException("Unable to decode Ack - Invalid response data.");
            }
        }

        public static byte[] DecodeLog(byte[] response)
        {
            // Like DecodeCommand, this accepts any telegram type.
            return DecodeAnswer(response, LaBussTelegram.Call);
        }

        public static string DecodeInformation(byte[] response)
        {
            // The type check requires an SwId telegram, and its payload is read as ASCII text.
            var idBytes = DecodeAnswer(response, LaBussTelegram.SwId);
            return Encoding.ASCII.GetString(idBytes);
        }

        #region private
    
        /// <summary>
        /// Layout: address with the transmit bit, the type nibble with length bits 8 to 11, the
        /// offset low byte, the length low byte, then CRC-8, data and CRC-16. For example, address
        /// 5 with 3 data bytes gives 0x45, T, offset, 0x03, crc8, d0, d1, d2, crcLo, crcHi, with
        /// 0x55 0x55 in front when syncronize is set. Only 4095 data bytes fit in the length field.
        /// </summary>
        private static byte[] EncodeTxd(byte address, LaBussTelegram laBussTelegram, UInt16 offset, byte[] data,
            bool syncronize = true)
        {
            var response = new List<byte>
            {
                (byte) ((address & 0x3F) | Transmit),
                (byte) (((byte) laBussTelegram << 4) | (byte) (((data != null ? data.Length : 0) >> 8) & 0x0F)),
                (byte) (offset & 0xFF),
                (byte) (((data != null ? data.Length : 0)) & 0xFF),
            };

            // The CRC-8 is taken over the four header bytes before any data or Break bytes are
            // added.
            response.Add(CalculateCrc8(response.ToArray()));

            if (data != null)
            {
                response.AddRange(data);
                // The CRC-16 covers the data only and is appended low byte first, matching the
                // check in DecodeAnswer.
                UInt16 crc = CalculateCrc16(data);
                response.Add((byte) crc);
                response.Add((byte) (crc >> 8));
            }

            if (syncronize)
            {
                // Break bytes go in at the front after both checksums, so they lie outside both.
                response.Insert(0, Break);
                response.Insert(0, Break);
            }

            return response.ToArray();
        }

        /// <summary>
        /// The request header has no transmit bit and no payload; dataLength only states how much
        /// data the answer should carry. Because dataLength is a byte, the shifted high nibble is
        /// always 0.
        /// </summary>
        private static byte[] EncodeRxd(byte address, LaBussTelegram laBussTelegram, UInt16 offset, byte dataLength,
            bool syncronize = true)
        {
            var response = new List<byte>
            {
                (byte) (address & 0x3F),
                (byte) (((byte) laBussTelegram << 4) | (byte) ((dataLength >> 8) & 0x0F)),
                (byte) (offset & 0xFF),
                (dataLength)
            };

            response.Add(CalculateCrc8(response.ToArray()));

            if (syncronize)
            {
                response.Insert(0, Break);
                response.Insert(0, Break);
            }

            return response.ToArray();
        }

        public static byte[] EncodeSwIdInformation(byte[] data)
        {
            // A slave-side answer: address 0 and no Break prefix.
            return EncodeTxd(0, LaBussTelegram.SwId, 0, data, false);
        }

        public static byte[] EncodeFileXferStatus(FileXferStatus statusCode, uint fileOffset)
        {
            // The payload is five bytes: the status byte, then the offset in BitConverter host
            // byte order. DecodeFileXferStatus reads this layout back.
            var offsetBytes = BitConverter.GetBytes(fileOffset);
            var list = new List<byte>();
            list.Add((byte) statusCode);
            list.AddRange(offsetBytes);
            return EncodeTxd(0, LaBussTelegram.FileXfer, 0x0003, list.ToArray(), false);
        }

        public static byte[] EncodeFileDeleteResponse(FileXferStatus statusCode)
        {
            // Uses the same offset 0x0003 as the status answer, but with only the status byte.
            return EncodeTxd(0, LaBussTelegram.FileXfer, 0x0003, new[] {(byte) statusCode}, false);
        }

        public static byte[] EncodeFileXferInfo(byte[] data)
        {
            return EncodeTxd(0, LaBussTelegram.FileXfer, 0x0012, data, false);
        }

        public static FileXferStatus DecodeFileXferStatus(byte[] response, out uint fileOffset)
        {
            var data = DecodeAnswer(response);
            // Needs at least five payload bytes, and the first must be a defined FileXferStatus
            // value; otherwise it throws.
            if (data.Length >= 5)
            {
                fileOffset = BitConverter.ToUInt32(data, 1);
                int value = data[0];
                if (Enum.IsDefined(typeof(FileXferStatus), value))
                {
                    return (FileXferStatus) value;
                }
            }

            throw new CommunicationException("File transfer status not understood.");
        }

        public static byte[] EncodeFileXferChunk(byte[] data)
        {
            return EncodeTxd(0, LaBussTelegram.FileXfer, 0x0014, data, false);
        }

        public static FileXferFileInfo DecodeFileXferFileInfo(byte[] response)
        {
            var data = DecodeAnswer(response);
            // Extra bytes past FileXferFileInfo.Length are accepted; a shorter payload throws.
            if (data.Length >= FileXferFileInfo.Length)
            {
                return FileXferFileInfo.Deserialize(data, 0);
            }

            throw new CommunicationException("File info size mismatch.");
        }

        /// <summary>
        /// Decode a response and extract the data.
        /// </summary>
        /// <param name="response"></param>
        /// <param name="expectedTelegramType">
        /// optional parameter specifying the expected the response data type, 
        /// set to LaBussTelegram.Call to ignore the response data type.
        /// </param>
        /// <returns></returns>
        public static byte[] DecodeAnswer(byte[] response, LaBussTelegram expectedTelegramType = LaBussTelegram.Call)
        {
            // A null response, or one shorter than a header, throws. The header CRC-8 is not
            // checked here.
            if (response == null || response.Length < HeaderLength)
            {
                _log.LogWarning("Unable to decode LaBuss telegram - empty response.");
                throw new CommunicationException("Unable to decode LaBuss telegram - empty response.");
            }

            // Call works as a wildcard that turns off the type comparison.
            if (expectedTelegramType != LaBussTelegram.Call)
            {
                var actualTelegramType = (byte) ((response[DataInfo1Index] >> 4) & 0x0F);

                if (actualTelegramType != (byte) expectedTelegramType)
                    throw new CommunicationException("Unexpected answer");
            }

            // Same 12-bit length formula as TelegramLength.
            int dataLength = ((response[DataInfo1Index] & 0x0F) << 8) + response[DataLengthIndex];
            byte[] data = new byte[dataLength];
            if (dataLength > 0)
            {
                if (response.Length >= (HeaderLength + dataLength))
                {
                    Array.Copy(response, DataIndex, data, 0, dataLength);
                    UInt16 crc = CalculateCrc16(data);
                    // The CRC-16 is read from the last two bytes of the array, so the response has
                    // to end right after the checksum, as ReadResponse produces it.
                    if ((crc & 0xFF) != response[response.Length - 2] ||
                        ((crc >> 8) & 0xFF) != response[response.Length - 1])
                    {
                        _log.LogWarning("Invalid CRC16 in LaBuss response.");
                        throw new CommunicationException("Invalid CRC16 in LaBuss response.");
                    }
                }
                else
                {
                    // A response shorter than its announced length is only logged, and an empty
                    // payload is returned instead of an exception.
                    _log.LogWarning($"Datalength is {dataLength}, but response length only {response.Length - HeaderLength}");
                    data = new byte[0];
                }
            }

            return data;
        }

        private static byte CalculateCrc8(byte[] bytes)
        {
            return CalculateCrc8(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The register starts at 0, and each byte is XORed into its high byte. Eight left shifts
        /// follow, each XORing in 0xD980 when bit 15 was set. Bits shifted past 16 are lost in the
        /// ushort, and the result is the high byte.
        /// </summary>
        private static byte CalculateCrc8(byte[] bytes, int offset, int length)
        {
            ushort bitShiftRegister = 0;

            for (int i = offset; i < offset + length; i++)
            {
                bitShiftRegister ^= (ushort) (bytes[i] << 8);

                for (int j = 0; j < 8; j++)
                {
                    if ((bitShiftRegister & 0x8000) == 0x8000)
                    {
                        bitShiftRegister <<= 1;
                        bitShiftRegister ^= 0xd980;
                    }
                    else
                    {
                        bitShiftRegister <<= 1;
                    }
                }
            }

            return (byte) (bitShiftRegister >> 8);
        }

        /// <summary>
        /// A CRC-16 with polynomial 0x1021, initial value 0, no reflection and no final XOR, the
        /// XMODEM form. Bits pushed above bit 15 stay in the uint but never reach the 0x8000 test
        /// and are dropped by the final cast.
        /// </summary>
        private static ushort CalculateCrc16(byte[] bytes)
        {
            uint bitShiftRegister = 0;

            for (int i = 0; i < bytes.Length; i++)
            {
                bitShiftRegister ^= (uint) bytes[i] << 8;

                for (int j = 0; j < 8; j++)
                {
                    if ((bitShiftRegister & 0x8000) == 0x8000)
                    {
                        bitShiftRegister <<= 1;
                        bitShiftRegister ^= 0x1021;
                    }
                    else
                    {
                        bitShiftRegister <<= 1;
                    }
                }
            }

            return (ushort) bitShiftRegister;
        }

        #endregion

        /// <summary>
        /// Upload sub-commands sit in the offset byte: 0x01 start, 0x02 part, 0x0F complete and
        /// 0xFF abort. File requests use 0x11, 0x13, 0x15, 0x16, 0x1F and 0xFE.
        /// </summary>
        public static byte[] EncodeUploadFileStart(byte address, string fileName, uint fileSize, uint crc32)
        {
            var fileInfo = new FileXferFileInfo
            {
                FileName = fileName, FileSize = fileSize, Crc32 = crc32
            };
            return EncodeTxd(address, LaBussTelegram.FileXfer, 0x0001, fileInfo.Serialize());
        }

        public static byte[] EncodeUploadFilePart(byte address, byte[] data)
        {
            // One part cannot exceed 4095 bytes, because that is the most the header length field
            // can state.
            return EncodeTxd(address, LaBussTelegram.FileXfer, 0x0002, data);
        }

        public static byte[] EncodeUploadFileComplete(byte address)
        {
            return EncodeTxd(address, LaBussTelegram.FileXfer, 0x000F, null);
        }

        public static byte[] EncodeUploadFileAbort(byte address)
        {
            return EncodeTxd(address, LaBussTelegram.FileXfer, 0xFF, null);
        }

        public static byte[] EncodeFileRequest(Byte address, string fileName)
        {
            var fileRequest = new FileXferFileName {FileName = fileName};
            return EncodeTxd(address, LaBussTelegram.FileXfer, 0x0011, fileRequest.Serialize());
        }

        public static byte[] EncodeFileDelete(byte address, string fileName)
        {
            var fileRemove = new FileXferFileName {FileName = fileName};
            return EncodeTxd(address, LaBussTelegram.FileXfer, 0x0021, fileRemove.Serialize());
        }

        public static FileXferStatus DecodeFileDelete(byte[] response)
        {
            var data = DecodeAnswer(response);
            if (data.Length == 1)
            {
                int status = data[0];
                if (Enum.IsDefined(typeof(FileXferStatus), status))
                {
                    return (FileXferStatus) status;
                }
            }

            throw new CommunicationException("Delete file status not understood.");
        }

        public static byte[] EncodeFileList(byte address, string fileName = null)
        {
            // A null name is sent as an empty string rather than rejected.
            var fileList = new FileXferFileName {FileName = fileName ?? string.Empty};
            return EncodeTxd(address, LaBussTelegram.FileXfer, 0x0022, fileList.Serialize());
        }

        public static byte[] EncodeRequestFilePart(byte address, uint fileOffset, int partSize)
        {
            // partSize is cut to a byte, so values above 255 wrap. For example, 300 is sent as 44.
            var filePart = new FileXferRequestFilePart
            {
                FileOffset = fileOffset, NumberOfBytes = (byte) partSize
            };
            return EncodeTxd(address, LaBussTelegram.FileXfer, 0x0013, filePart.Serialize());
        }

        public static byte[] EncodeRequestFilePartFast(byte address, uint fileOffset, int partSize)
        {
            var filePart = new FileXferRequestFilePartFast
            {
                FileOffset = fileOffset, NumberOfBytes = (uint) partSize
            };
            return EncodeTxd(address, LaBussTelegram.FileXfer, 0x0016, filePart.Serialize());
        }

        public static byte[] EncodeRequestFilePartStream(byte address, uint fileOffset, uint partSize, ushort chunkSize)
        {
            if (partSize < 0 && partSize > uint.MaxValue)
            {
                throw new InvalidOperationException("partSize has to be in the range [0;maxUint].");
            }

            // A stream request carries the start offset, the total byte count and the chunk size
            // the answer should be split into.
            var filePart = new FileXferRequestFilePartStream
            {
                FileOffset = fileOffset, ChunkSize = chunkSize, NumberOfBytes = partSize
            };

            return EncodeTxd(address, LaBussTelegram.FileXfer, 0x0015, filePart.Serialize());
        }

        public static byte[] EncodeRequestFileComplete(byte address)
        {
            return EncodeTxd(address, LaBussTelegram.FileXfer, 0x001F, null);
        }

        public static byte[] EncodeRequestFileAbort(byte address)
        {
            return EncodeTxd(address, LaBussTelegram.FileXfer, 0xFE, null);
        }

        public static byte[] DecodeFileOffset(byte[] response, out uint offset)
        {
            // Works on a payload, not a whole telegram. The first four bytes are the offset,
            // matching FileOffsetHeader.
            if (response == null || response.Length < 4)
            {
                throw new CommunicationException("Unable to decode FileOffset - empty response.");
            }

            offset = BitConverter.ToUInt32(response, 0);
            // A payload of exactly four bytes yields the offset and an empty data array.
            var data = new byte[response.Length - 4];
            if (response.Length > 4)
            {
                Array.Copy(response, 4, data, 0, response.Length - 4);
            }

            return data;
        }
    }
}
