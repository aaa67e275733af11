/*
 * Converts a file description record to and from a fixed 89-byte layout: a 32-bit size, an 81-byte
 * name field and a 32-bit Crc32 field, with the numbers in BinaryReader/BinaryWriter little-endian
 * order.
 */
using System;
using System.IO;
using System.Linq;

namespace ObbeNia.LeProt
{
    public struct FileXferFileInfo
    {
        /// <summary>
        /// 4 + 81 + 4 = 89 bytes, and Serialize allocates exactly this much, so the fields it
        /// writes must add up to it.
        /// </summary>
        public const int Length = sizeof(UInt32) + FileNameLength + sizeof(UInt32);

        public const int FileNameLength = 81;

        public UInt32 FileSize;
        public string FileName;
        public UInt32 Crc32;


        /// <summary>
        /// Reads from position to the end of response; fewer than 89 bytes from position makes one
        /// of the ReadUInt32 calls throw EndOfStreamException.
        /// </summary>
        public static FileXferFileInfo Deserialize(byte[] response, int position)
        {
            FileXferFileInfo data = new FileXferFileInfo();

            using (var reader = new BinaryReader(new MemoryStream(response, position, response.Length - position)))
            {
                data.FileSize = reader.ReadUInt32();
                data.FileName = reader.ReadBytes(FileNameLength).ConvertToString();
                data.Crc32 = reader.ReadUInt32();
            }

            return data;
        }

        public byte[] Serialize()
        {
            byte[] data = new byte[FileXferFileInfo.Length];
            using (var writer = new BinaryWriter(new MemoryStream(data, true)))
            {
                writer.Write(FileSize);
                // The stream wraps the fixed 89-byte array and cannot grow, so if the name
                // conversion gave more than FileNameLength bytes, a write would throw.
                writer.Write(FileName.ConvertToByteArray(FileNameLength, true).ToArray());
                writer.Write(Crc32);
            }

            return data;
        }
    }
}
