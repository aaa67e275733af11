using System;
using System.Collections.Generic;
using System.Linq;

namespace ObbeNia.DanfossFc
{
    /// <summary>
    /// Builds the fixed 16-byte request and checks the variable-length response: STX, LGE, ADR,
    /// PKE, IND, PWE or text, PCD1, PCD2, BCC. Multi-byte fields are big-endian on the line.
    /// </summary>
    internal class DanfossFcProtocol
    {
        private static readonly int LgeFieldPosition = 1;

        private static readonly byte Stx = 0x02;

        private const ushort ReadParameterValue = 0x0001; // Used to read a parameter value.
        private const ushort WriteParameterDoubleWordRamEeprom = 0x000E; // Used to write a parameter value.
        private const ushort ReadText = 0x000F; // Used to read a text string.

        private const ushort ParameterWordTransferred = 0x0001; // Read or written word is a numeric parameter value.
        private const ushort ParameterDoubleWordTransferred = 0x0002; // Read or written double word is a numeric parameter value.
        private const ushort TextTransferred = 0x000F; // Read or written word is text.

        /// <summary>
        /// Parameter numbers keep only these 11 bits; for example, 2048 is sent as 0.
        /// </summary>
        private const ushort ParameterNumberMask = 0b0000_0111_1111_1111; // The number bits in a PKE.

        private const int HeaderLength = 3; // STX + LGE + ADR.
        private const int ChecksumLength = 1; // BCC.
        private const int PkeLength = 2; // PKE.
        private const int IndLength = 2;  // IND.
        private const int PweLength = 4; // PWE.
        private const int PcdLength = 4;  // PCD1 + PCD2.

        internal byte[] EncodeWriteParameter(byte deviceAddress, ushort address, ushort index, byte[] value,
            ushort controlWord, short referenceValue)
        {
            return BuildRequest(deviceAddress, address, index, value, WriteParameterDoubleWordRamEeprom,
                controlWord, referenceValue);
        }

        internal bool DecodeWriteParameterResponse(byte[] danfossFcResponse, out ushort statusWord,
            out short outputFrequency)
        {
            // Response has same structure as read response.
            return DecodeResponse(danfossFcResponse, out _, out statusWord, out outputFrequency);
        }

        internal byte[] EncodeReadParameterValue(byte deviceAddress, ushort address, ushort index, ushort controlWord,
            short referenceValue)
        {
            const int pweValue = 0x00000000;

            return BuildRequest(deviceAddress, address, index, BitConverter.GetBytes(pweValue), ReadParameterValue,
                controlWord, referenceValue);
        }

        internal byte[] EncodeReadParameterText(byte deviceAddress, ushort address, ushort index, ushort controlWord,
            short referenceValue)
        {
            const int pweValue = 0x00000000;

            return BuildRequest(deviceAddress, address, index, BitConverter.GetBytes(pweValue), ReadText, controlWord,
                referenceValue);
        }

        internal byte[] DecodeReadParameterResponse(byte[] danfossFcResponse, out ushort statusWord,
            out short outputFrequency)
        {
            DecodeResponse(danfossFcResponse, out var value, out statusWord, out outputFrequency);
            return value;
        }

        internal int ResponseLength(List<byte> response)
        {
            var responseLength = 0;

            if (response.Count >= HeaderLength)
            {
                var numBytes = response.ElementAt(LgeFieldPosition);
                // LGE counts ADR through BCC, so the total is LGE + 2. For example, 14 gives 14 +
                // 3 + 1 - 2 = 16 bytes. Returns 0 until three bytes are in.
                responseLength = numBytes + HeaderLength + ChecksumLength - IndLength;
            }

            return responseLength;
        }

        /// <summary>
        /// Always 16 bytes, so LGE is fixed at 14 (ADR 1 + PKE 2 + IND 2 + PWE 4 + PCD 4 + BCC 1).
        /// Only addresses 0..127 stay distinct, because bit 7 is OR-ed in, so address 5 goes out as
        /// 0x85. For PKE, command 1 with parameter 302 gives 0x112E.
        /// </summary>
        private byte[] BuildRequest(byte deviceAddress, ushort address, ushort index, byte[] value, ushort command,
            ushort controlWord, short referenceValue)
        {
            /*
             * Every request telegram sent by the master contains an address field which identifies the slave for
             * which the telegram is intended.
             *
             * Endianess: The frequency converter always works with big-endian format on serial communication.
             * */

            var data = new List<byte>();

            // STX = Start character, the value 02HEX.
            data.Add(Stx);

            // LGE = length character. It counts the octets from ADR up to and including BCC.
            data.Add((byte) (0x0E));

            // ADR = the slave address, sent with bit 7 set.
            data.Add((byte) (0x80 | deviceAddress));

            /*
             * PKE = parameter characteristic is two octets long. The sixteen bits can be described as follows:
             *
             * Bits 15-12 hold the command.
             *
             * Bit 11 is not used (0).
             *
             * Bits 0-10 are the parameter number.
             * */
            data.AddRange(ToBytesSwapEndianness((ushort) ((command << 12) | (ParameterNumberMask & address))));

            // IND = index (array) is two octets long. For indexed parameters it selects the index in the array.
            data.AddRange(ToBytesSwapEndianness(index));

            // PWE = parameter value is four octets long.

            var buffer = new byte[PweLength];
            Array.Clear(buffer, 0, PweLength);

            // value may hold at most 4 bytes, or this throws IndexOutOfRangeException. Shorter
            // values are zero-padded at the high end.
            for (var b = 0; b < value.Length; b++)
            {
                buffer[b] = value[b];
            }

            // value comes in BitConverter order, little-endian on a little-endian host, and
            // reversing the padded buffer sends it big-endian. For example, Int16 0x1234 gives 34
            // 12 00 00 and goes out as 00 00 12 34.
            data.AddRange(buffer.Reverse());

            // PCD1 = control word is two octets long and is used to control the converter.

            data.AddRange(ToBytesSwapEndianness(controlWord));

            // PCD2 = reference value is two octets long, a two's complement value.

            data.AddRange(ToBytesSwapEndianness((ushort) referenceValue));

            // BCC = block checksum character is one octet long, the XOR of all preceding octets.

            data.Add(CalculateChecksum(data.ToArray()));

            return data.ToArray();
        }

        private bool DecodeResponse(byte[] danfossFcResponse, out byte[] value, out ushort statusWord,
            out short outputFrequency)
        {
            byte numBytes = 0;
            var success = false;
            outputFrequency = 0;
            statusWord = 0;
            value = null;

            // At least STX + LGE must be present.
            if (danfossFcResponse.Length > LgeFieldPosition)
            {
                // Subtracting 2 from LGE leaves the bytes between ADR and BCC. An LGE below 2
                // wraps to 255 and fails the length check below.
                numBytes = (byte) (danfossFcResponse[LgeFieldPosition] - IndLength);
            }

            var minLength = HeaderLength + numBytes + ChecksumLength;
            if (danfossFcResponse.Length >= minLength)
            {
                // Offset of PKE, right after STX, LGE and ADR.
                var positionPke = HeaderLength;
                var positionBcc = HeaderLength + numBytes;

                byte bccCalculated = 0;
                // BCC is the XOR of every byte before it, STX included. A mismatch leaves success
                // false and value null.
                for (var i = 0; i < positionBcc; i++)
                {
                    bccCalculated = (byte) (bccCalculated ^ danfossFcResponse[i]);
                }

                var bccReceived = danfossFcResponse[positionBcc];

                if (bccCalculated == bccReceived)
                {
                    var pke = ToUshortSwapEndianness(danfossFcResponse, positionPke);
                    // Only the top four bits select the reply type, and any command other than the
                    // three handled gives false.
                    var command = (ushort) (pke >> 12);

                    success = true;

                    switch (command)
                    {
                        case ParameterWordTransferred:
                        case ParameterDoubleWordTransferred:
                            // PWE at offsets 7..10 is reversed into little-endian order for
                            // BitConverter. A shorter reply still returns success, with value
                            // null.
                            if (numBytes >= PkeLength + IndLength + PweLength)
                            {
                                value = new byte[PweLength];
                                value[0] = danfossFcResponse[positionPke + PkeLength + IndLength + PweLength - 1];
                                value[1] = danfossFcResponse[positionPke + PkeLength + IndLength + PweLength - 2];
                                value[2] = danfossFcResponse[positionPke + PkeLength + IndLength + PweLength - 3];
                                value[3] = danfossFcResponse[positionPke + PkeLength + IndLength + PweLength - 4];
                            }

                            // Status and speed follow PWE at offsets 11 and 13; if the reply is
                            // too short, both stay 0.
                            if (numBytes >= PkeLength + IndLength + PweLength + PcdLength)
                            {
                                statusWord =
                                    ToUshortSwapEndianness(danfossFcResponse, positionPke + PkeLength + IndLength + PweLength);
                                outputFrequency = (short) ToUshortSwapEndianness(danfossFcResponse,
                                    positionPke + PkeLength + IndLength + PweLength + 2);
                            }

                            break;
                        case TextTransferred:
                            // Text fills the space between IND and the trailing PCD words:
                            // numBytes - 8 bytes from offset 7. For example, LGE 20 gives 10 text
                            // bytes, with status at 17, speed at 19 and BCC at 21.
                            if (numBytes >= PkeLength + IndLength + PcdLength)
                            {
                                value = new byte[numBytes - PkeLength - IndLength - PcdLength];
                                for (var n = 0; n < numBytes - PkeLength - IndLength - PcdLength; n++)
                                {
                                    value[n] = danfossFcResponse[positionPke + PkeLength + IndLength + n];
                                }

                                statusWord =
                                    ToUshortSwapEndianness(danfossFcResponse,
                                        (HeaderLength + numBytes) - PweLength);
                                outputFrequency = (short) ToUshortSwapEndianness(danfossFcResponse,
                                    HeaderLength + numBytes - PweLength + 2);
                            }

                            break;
                        default:
                            success = false;
                            break;
                    }
                }
                else
                {
                    // Checksum error.
                }
            }

            return success;
        }

        private byte CalculateChecksum(byte[] data)
        {
            byte bcc = 0;

            foreach (var i in data)
            {
                bcc ^= i;
            }

            return bcc;
        }

        private IEnumerable<byte> ToBytesSwapEndianness(ushort value)
        {
            return BitConverter.GetBytes(value).Reverse();
        }

        private ushort ToUshortSwapEndianness(byte[] data, int index)
        {
            return BitConverter.ToUInt16(new[] {data[index + 1], data[index + 0]}, 0);
        }
    }
}
