/*
 * Converts an 8-byte file part request, a 32-bit byte count and a 32-bit offset, both
 * little-endian, to and from bytes.
 */
using System;
using System.IO;

namespace ObbeNia.LeProt
{
    public struct FileXferRequestFilePartFast
    {
        /// <summary>
        /// 4 + 4 = 8 bytes.
        /// </summary>
        public const int Length = sizeof(UInt32) + sizeof(UInt32);

        /// <summary>
        /// Unlike FileXferRequestFilePart, the count is 32 bits wide, so one request is not limited
        /// to 255 bytes.
        /// </summary>
        public UInt32 NumberOfBytes;

        public UInt32 FileOffset;
        

        public static FileXferRequestFilePartFast Deserialize(byte[] response, int position)
        {
            FileXferRequestFilePartFast data = new FileXferRequestFilePartFast();

            using (var reader = new BinaryReader(new MemoryStream(response, position, response.Length - position)))
            {
                // Count first, then offset; Serialize writes the same order, which the byte layout
                // depends on.
                data.NumberOfBytes = reader.ReadUInt32();
                data.FileOffset = reader.ReadUInt32();
            }

            return data;
        }

        public byte[] Serialize()
        {
            byte[] data = new byte[FileXferRequestFilePartFast.Length];
            using (var writer = new BinaryWriter(new MemoryStream(data, true)))
            {
                writer.Write(NumberOfBytes);
                writer.Write(FileOffset);
            }

            return data;
        }
    }
}
