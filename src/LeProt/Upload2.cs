/*
 * Reads and writes one fixed 26-byte record (2 + 12 + 4 + 4 + four single bytes) in little-endian
 * field order.
 */
using System.IO;

namespace ObbeNia.LeProt
{
    public struct Upload2
    {
        public const int Length = 26;
        public const int NameLength = 12;  

        public ushort SerialIndex;
        public byte[] Name;
        public int Min;
        public int Max;
        public byte Format;
        public byte Type;
        public byte Flags;
        public byte Unit;

        public static int StructSize
        {
            get { return Upload2.Length; }
        }

        public static Upload2 Deserialize(byte[] payload, int position)
        {
            Upload2 res;
            using (BinaryReader br = new BinaryReader(new MemoryStream(payload, position, payload.Length - position)))
            {
                res.SerialIndex = br.ReadUInt16();
                // The name is kept as raw bytes with no string conversion.
                res.Name = br.ReadBytes(NameLength);
                res.Min = br.ReadInt32();
                res.Max = br.ReadInt32();
                res.Format = br.ReadByte();
                res.Type = br.ReadByte();
                res.Flags = br.ReadByte();
                res.Unit = br.ReadByte();
            }
            return res;
        }
        public byte[] Serialize()
        {
            var buffer = new byte[Length];
            using (BinaryWriter bw = new BinaryWriter(new MemoryStream(buffer, true)))
            {
                bw.Write(SerialIndex);
                // The whole array is written, so Name must be exactly NameLength bytes. A shorter
                // one shifts the later fields, and a longer one overruns the fixed buffer and
                // throws.
                bw.Write(Name);
                bw.Write(Min);
                bw.Write(Max);
                bw.Write(Format);
                bw.Write(Type);
                bw.Write(Flags);
                bw.Write(Unit);
            }
            return buffer;
        }
    }
}
