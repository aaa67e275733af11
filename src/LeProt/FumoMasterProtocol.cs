/*
 * Builds request telegrams for the master side and decodes its upload replies. Every request
 * starts with a 7-byte header: the header length 7, a command code, a zero sub-command, a count,
 * two index bytes and the next transport number, with any data bytes after it. Each encode call
 * that reads TransportNumber advances the shared counter in FumoProtocol, so consecutive telegrams
 * get consecutive numbers. The decoders skip HeaderLength bytes and read fixed-size records from
 * there.
 */
namespace ObbeNia.LeProt
{
    using Microsoft.Extensions.Logging;
    using System.Collections.Generic;
    using System.Linq;

    public class FumoMasterProtocol : FumoProtocol
    {
        public byte[] EncodeSetPar(ParameterIndex index, byte type, byte[] value)
        {
            var bytes = new List<byte>
            {
                7,
                FumogramSetPar,
                0,
                1,
                (byte)index.Group,
                (byte)index.Parameter,
                this.TransportNumber,
                type
            };
            // Values shorter than 4 bytes are zero-padded to 4, e.g. {0x05} becomes 05 00 00 00;
            // longer values are added whole.
            bytes.AddRange(value.Length < 4 ? value.Concat(Enumerable.Repeat((byte)0, 4)).Take(4) : value);

            return bytes.ToArray();
        }

        public byte[] EncodeGetRawRequest(ParameterIndex[] indexes, int maxDataBytes)
        {
            // Each group/parameter pair takes two data bytes, so with maxDataBytes 241 at most 120
            // pairs pass.
            if (indexes.Length > maxDataBytes / 2)
            {
                this.Log.LogError("Encode GetRaw telegram failed. To many Group/parameters pair were passed to the request.");
                throw new CommunicationException("Encode GetRaw telegram failed. To many Group/parameters pair were passed to the request.");
            }

            // Capacity covers the 7 header bytes plus the most data bytes allowed.
            var bytes = new List<byte>(maxDataBytes + 7);

            // header
            bytes.Add(7);
            bytes.Add(FumogramGetRaw);
            bytes.Add(0);
            // The header's count byte carries the number of pairs, and both index bytes stay 0.
            bytes.Add((byte)indexes.Length);
            bytes.Add(0);
            bytes.Add(0);
            bytes.Add(this.TransportNumber);

            // data
            foreach (var item in indexes)
            {
                bytes.Add((byte)item.Group);
                bytes.Add((byte)item.Parameter);
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Only the low byte of parameter is sent, e.g. 0x0105 becomes 0x05.
        /// </summary>
        public byte[] EncodeUpload1(byte group, ushort parameter)
        {
            return new byte[]
            {
                7,
                FumogramUpload1,
                0,
                1,
                group,
                (byte)parameter,
                this.TransportNumber
            };
        }

        /// <summary>
        /// The 16-bit index goes low byte first into the group slot and high byte into the item
        /// slot, e.g. 0x1234 gives 0x34 then 0x12, which FumoHeader.Index reassembles.
        /// </summary>
        public byte[] EncodeUpload2Request(ushort index, int count)
        {
            return new byte[]
            {
                7,
                FumogramUpload2,
                0,
                (byte)count,
                (byte)index,
                (byte)(index >> 8),
                TransportNumber,
            };
        }

        public static Upload1 DecodeUpload1Response(byte[] response)
        {
            return Upload1.Deserialize(response, HeaderLength);
        }

        public Upload2[] DecodeUpload2Response(byte[] response, int count)
        {
            var uploads = new Upload2[count];
            for (int i = 0; i < count; ++i)
            {
                // Records follow the header back to back; record i starts at 7 + i *
                // Upload2.Length.
                uploads[i] = Upload2.Deserialize(response, i * Upload2.Length + HeaderLength);
            }

            return uploads;
        }
    }
}
