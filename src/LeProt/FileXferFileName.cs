/*
 * Converts a record made of a single 81-byte file name field to and from bytes, using the same
 * string conversion calls as the name field of FileXferFileInfo.
 */
using System;
using System.IO;
using System.Linq;

namespace ObbeNia.LeProt
{
    public struct FileXferFileName
    {
        /// <summary>
        /// Equals FileNameLength because the name is the record's only field.
        /// </summary>
        public const int Length = 81;

        public const int FileNameLength = 81;

        public String FileName;


        public static FileXferFileName Deserialize(byte[] response, int position)
        {
            FileXferFileName data = new FileXferFileName();

            using (var reader = new BinaryReader(new MemoryStream(response, position, response.Length - position)))
            {
                // ReadBytes does not throw on a short array; it returns only the bytes left after
                // position.
                data.FileName = reader.ReadBytes(FileNameLength).ConvertToString();
            }

            return data;
        }

        public byte[] Serialize()
        {
            byte[] data = new byte[FileXferFileName.Length];
            using (var writer = new BinaryWriter(new MemoryStream(data, true)))
            {
                writer.Write(FileName.ConvertToByteArray(FileNameLength, true).ToArray());
            }

            return data;
        }
    }
}
