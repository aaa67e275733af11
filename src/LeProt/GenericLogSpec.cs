/*
 * Converts a 19-byte log selection record to and from bytes, with the fields packed in declaration
 * order and the multi-byte fields little-endian. The record carries an upload type, a 32-bit type
 * mask, a section range, a date range and a reserved word; this code gives none of them a meaning
 * beyond their width.
 */
namespace ObbeNia.LeProt
{
    using System;

    public struct GenericLogSpec
    {
        /// <summary>
        /// 1 + 4 + 1 + 1 + 4 + 4 + 4 = 19; the fields are packed, so ulTypeMask starts at byte 1,
        /// the two sections sit at bytes 5 and 6, and ulDateFrom starts at byte 7.
        /// </summary>
        public const int Length = 1 + 4 + 1 + 1 + 4 + 4 + 4;

        public byte ucUploadType;

        public uint ulTypeMask;

        public byte ucSectionFrom;

        public byte ucSectionTo;

        public UInt32 ulDateFrom;

        public UInt32 ulDateTo;

        public UInt32 ulReserved;

        public static GenericLogSpec Deserialize(byte[] response, int position)
        {
            GenericLogSpec genericLogSpec = new GenericLogSpec();
            using (var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(response, position, response.Length - position)))
            {
                genericLogSpec.ucUploadType = reader.ReadByte();
                genericLogSpec.ulTypeMask = reader.ReadUInt32();
                genericLogSpec.ucSectionFrom = reader.ReadByte();
                genericLogSpec.ucSectionTo = reader.ReadByte();
                genericLogSpec.ulDateFrom = reader.ReadUInt32();
                genericLogSpec.ulDateTo = reader.ReadUInt32();
                // If fewer than 19 bytes follow position, the first read that runs short throws
                // EndOfStreamException.
                genericLogSpec.ulReserved = reader.ReadUInt32();
            }

            return genericLogSpec;
        }

        public byte[] Serialize()
        {
            byte[] data = new byte[GenericLogSpec.Length];
            using (var writer = new System.IO.BinaryWriter(new System.IO.MemoryStream(data, true)))
            {
                writer.Write(ucUploadType);
                writer.Write(ulTypeMask);
                writer.Write(ucSectionFrom);
                writer.Write(ucSectionTo);
                writer.Write(ulDateFrom);
                writer.Write(ulDateTo);
                writer.Write(ulReserved);
            }

            return data;
        }
    }
}
