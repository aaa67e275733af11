/*
 * Converts a file part reply, a 32-bit offset followed by a block of raw bytes, to and from bytes;
 * unlike the request records, its length depends on the data it carries.
 */
namespace ObbeNia.LeProt
{
    using System;
    using System.IO;

    public struct FileXferRequestFilePartData
    {
        public UInt32 FileOffset;

        public Byte[] Chunk;

        /// <summary>
        /// Example: a 1000-byte Chunk gives 1004; Chunk must be set before this or Serialize is
        /// used.
        /// </summary>
        public int Length => sizeof(UInt32) + this.Chunk.Length;

        public static FileXferRequestFilePartData Deserialize(byte[] response, int position)
        {
            FileXferRequestFilePartData data = new FileXferRequestFilePartData();

            using (var reader = new BinaryReader(new MemoryStream(response, position, response.Length - position)))
            {
                data.FileOffset = reader.ReadUInt32();
                // Takes up to 1000 bytes, fewer if response ends sooner; any bytes after the first
                // 1000 are left unread.
                data.Chunk = reader.ReadBytes(1000);
            }

            return data;
        }

        public byte[] Serialize()
        {
            var data = new byte[this.Length];
            using (var writer = new BinaryWriter(new MemoryStream(data, true)))
            {
                writer.Write(FileOffset);
                writer.Write(Chunk);
            }

            return data;
        }
    }
}
