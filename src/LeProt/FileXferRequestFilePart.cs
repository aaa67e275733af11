/*
 * Converts a 5-byte file part request, a one-byte byte count followed by a little-endian 32-bit
 * file offset, to and from bytes.
 */
using System;
using System.IO;

namespace ObbeNia.LeProt
{
    public struct FileXferRequestFilePart
    {
        /// <summary>
        /// 1 + 4 = 5 with no padding, so the offset starts at byte 1 of the record.
        /// </summary>
        public const int Length = sizeof(byte) + sizeof(UInt32);

        /// <summary>
        /// Being a byte, one request asks for at most 255 bytes.
        /// </summary>
        public byte NumberOfBytes;

        public UInt32 FileOffset;
        

        public static FileXferRequestFilePart Deserialize(byte[] response, int position)
        {
            FileXferRequestFilePart data = new FileXferRequestFilePart();

            using (var reader = new BinaryReader(new MemoryStream(response, position, response.Length - position)))
            {
                data.NumberOfBytes = reader.ReadByte();
                data.FileOffset = reader.ReadUInt32();
            }

            return data;
        }

        public byte[] Serialize()
        {
            byte[] data = new byte[FileXferRequestFilePart.Length];
            using (var writer = new BinaryWriter(new MemoryStream(data, true)))
            {
                writer.Write(NumberOfBytes);
                writer.Write(FileOffset);
            }

            return data;
        }
    }
}
