/*
 * Builds reply telegrams for the slave side and splits received telegrams into a header and data.
 * The GetRaw and SetPar replies take the next number from the inherited transport counter.
 * EncodeUpload2Response writes the transport number it is given and does not advance the counter.
 */
namespace ObbeNia.LeProt
{
    using System.Collections.Generic;

    public class FumoSlaveProtocol : FumoProtocol
    {
        public byte SlaveAddress { get; set; }

        public FumoSlaveProtocol(byte slaveAddress)
        {
            SlaveAddress = slaveAddress;
        }

        /// <summary>
        /// The response bytes are appended unchanged after the header; count goes into the header's
        /// count byte and is not checked against them.
        /// </summary>
        public byte[] EncodeGetRawResponse(byte[] response, byte count)
        {
            var bytes = new List<byte> {
                7,
                FumogramGetRaw,
                0,
                count,
                0,
                0,
                this.TransportNumber
            };
            bytes.AddRange(response);
            return bytes.ToArray();
        }

        public byte[] EncodeSetParResponse(byte count)
        {
            var bytes = new List<byte> {
                7,
                FumogramSetPar,
                0,
                count,
                0,
                0,
                this.TransportNumber
            };

            return bytes.ToArray();
        }

        public byte[] EncodeUpload2Response(byte transportNumber, Upload2[] uploads)
        {
            List<byte> bytes = new List<byte>();
            bytes.Add(7);
            bytes.Add(FumogramUpload2);
            bytes.Add(0);
            bytes.Add((byte)uploads.Length);
            bytes.Add(0);
            bytes.Add(0);
            bytes.Add(transportNumber);

            // Records are appended back to back, the layout DecodeUpload2Response reads.
            for (int i = 0; i < uploads.Length; ++i)
            {
                bytes.AddRange(uploads[i].Serialize());
            }

            return bytes.ToArray();
        }

        public byte[] DecodeFumoGram(byte[] response, out FumoHeader header)
        {
            header = FumoHeader.Deserialize(response, 0);
            // The data start is taken from the first header byte, FumoLength, rather than
            // HeaderLength; with the 7 that all encoders here write, data starts at byte 7. A
            // FumoLength larger than the response gives a negative size and throws.
            byte[] val = new byte[response.Length - header.FumoLength];
            System.Array.Copy(response, header.FumoLength, val, 0, val.Length);
            return val;
        }
    }
}
