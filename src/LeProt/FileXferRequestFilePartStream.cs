/*
 * Converts a 10-byte file part request, holding a total byte count, a 16-bit chunk size and a
 * 32-bit offset, to and from little-endian bytes.
 */
using System.IO;

namespace ObbeNia.LeProt
{
    public struct FileXferRequestFilePartStream
    {
        /// <summary>
        /// 4 + 2 + 4 = 10; the chunk size sits at bytes 4 and 5 and the offset starts at byte 6.
        /// </summary>
        public const int Length = sizeof(uint) + sizeof(ushort) + sizeof(uint);

        public uint NumberOfBytes;

        /// <summary>
        /// 16 bits wide, so a chunk size is at most 65535.
        /// </summary>
        public ushort ChunkSize;

        public uint FileOffset;


        public static FileXferRequestFilePartStream Deserialize(byte[] response, int position)
        {
            FileXferRequestFilePartStream data = new FileXferRequestFilePartStream();

            using (var reader = new BinaryReader(new MemoryStream(response, position, response.Length - position)))
            {
                data.NumberOfBytes = reader.ReadUInt32();
                // Read between the two 32-bit fields to match the order Serialize writes.
                data.ChunkSize = reader.ReadUInt16();
                data.FileOffset = reader.ReadUInt32();
            }

            return data;
        }

        public byte[] Serialize()
        {
            byte[] data = new byte[FileXferRequestFilePartStream.Length];
            using (var writer = new BinaryWriter(new MemoryStream(data, true)))
            {
                writer.Write(NumberOfBytes);
                writer.Write(ChunkSize);
                writer.Write(FileOffset);
            }

            return data;
        }
    }
}
