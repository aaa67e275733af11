/*
 * Holds what the master and slave sides share: a 7-byte header record, the command codes and a
 * transport counter. FumoHeader reads and writes its seven fields one byte each, in wire order.
 * FumoProtocol hands out transport numbers from a counter that every read of TransportNumber
 * advances. DecodeGetRaw strips the header and returns the data bytes.
 */
namespace ObbeNia.LeProt
{
    using Microsoft.Extensions.Logging;
    using System;

    public struct FumoHeader
    {
        public const int Length = 7;

        public byte FumoLength;

        public byte Command;

        public byte SubCommand;

        public byte Count;

        public byte Group;

        public byte Item;

        public byte TransportNumber;

        /// <summary>
        /// Combines the two index bytes with Item as the high byte, e.g. Group 0x34 and Item 0x12
        /// give 0x1234, the same split EncodeUpload2Request writes.
        /// </summary>
        private UInt16 Index
        {
            get
            {
                return (ushort)(this.Item << 8 | this.Group);
            }
        }

        internal static FumoHeader Deserialize(byte[] response, int position)
        {
            FumoHeader header = new FumoHeader();
            using (var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(response, position, response.Length - position)))
            {
                header.FumoLength = reader.ReadByte();
                header.Command = reader.ReadByte();
                header.SubCommand = reader.ReadByte();
                header.Count = reader.ReadByte();
                header.Group = reader.ReadByte();
                header.Item = reader.ReadByte();
                header.TransportNumber = reader.ReadByte();
            }

            return header;
        }

        internal byte[] Serialize()
        {
            byte[] data = new byte[Length];
            using (var writer = new System.IO.BinaryWriter(new System.IO.MemoryStream(data, true)))
            {
                writer.Write(FumoLength);
                writer.Write(Command);
                writer.Write(SubCommand);
                writer.Write(Count);
                writer.Write(Group);
                writer.Write(Item);
                writer.Write(TransportNumber);
            }

            return data;
        }
    }

    public abstract class FumoProtocol
    {
        public const byte FumogramSetPar = 0x12;

        public const byte FumogramUpload1 = 0x13;

        public const byte FumogramUpload2 = 0x22;

        public const byte FumogramGetRaw = 0x21;

        /// <summary>
        /// Matches FumoHeader.Length; encoders write 7 as the first header byte, and decoders skip
        /// this many bytes.
        /// </summary>
        public const byte HeaderLength = 7;

        public const int FumogramDataBytes = 241;

        private byte _transportNumber;

        protected readonly Microsoft.Extensions.Logging.ILogger Log = Ixnemex.Common.Logging.ApplicationLogging.CreateLogger("Log.ObbeNia.LeProt.FumoProtocol");

        /// <summary>
        /// Getting returns the current number and then increments it, so each read has a side
        /// effect; after 255 the byte wraps to 0 in the default unchecked context.
        /// </summary>
        public byte TransportNumber
        {
            get
            {
                byte transportNumber = this._transportNumber;
                ++this._transportNumber;
                return transportNumber;
            }

            // Lets subclasses restart the sequence at a chosen value.
            protected set
            {
                this._transportNumber = value;
            }
        }

        public FumoProtocol()
        {
            this._transportNumber = 0;
        }

        public byte[] DecodeGetRaw(byte[] response)
        {
            // A response shorter than HeaderLength gives a negative size and the allocation
            // throws; exactly 7 bytes gives an empty array.
            byte[] data = new byte[response.Length - HeaderLength];
            Array.Copy(response, HeaderLength, data, 0, data.Length);
            return data;
        }
    }
}
