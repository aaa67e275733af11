/*
 * Reads and writes one fixed 71-byte record, field by field in declaration order, through
 * BinaryReader and BinaryWriter, which use little-endian byte order.
 */
using System;
using System.IO;
using System.Linq;

namespace ObbeNia.LeProt
{
    public struct Upload1
    {
        /// <summary>
        /// Sum of the field widths: 2 + 4 + 13 + 4 + 13 + 4 + 16 + 2 + 4 + 2 + 4 + 2 + 1 = 71.
        /// </summary>
        public const int Length = 71;
        public const int NameLength = 13;
        public const int OptionLength = 4;
        public const int DataLength = 4;

        public byte FeatureFlags;
        public byte NumberOfTask;

        public ushort GlobalIndex;
        public ushort NumberOfParInTask;

        public string TName;
        public byte[] Option1;

        public string PName;
        public byte[] Option2;

        public uint Scale;
        public int Min;
        public int Max;
        public int Default;

        public byte Flag;
        public byte Type;
        public byte[] Data;
        public byte Task;
        public byte Par;

        public float FValue;
        public ushort Size;
        public byte Format;

        public static Upload1 Deserialize(byte[] payload, int position)
        {
            Upload1 res;
            // Reads from position to the end of the payload. If fewer than 71 bytes remain, the
            // fixed-width reads throw EndOfStreamException, while a short ReadBytes returns fewer
            // bytes than requested.
            using (BinaryReader br = new BinaryReader(new MemoryStream(payload, position, payload.Length - position)))
            {
                res.FeatureFlags = br.ReadByte();
                res.NumberOfTask = br.ReadByte();

                res.GlobalIndex = br.ReadUInt16();
                res.NumberOfParInTask = br.ReadUInt16();

                res.TName = br.ReadBytes(NameLength).ConvertToString();
                res.Option1 = br.ReadBytes(OptionLength);

                res.PName = br.ReadBytes(NameLength).ConvertToString();
                res.Option2 = br.ReadBytes(OptionLength);

                res.Scale = br.ReadUInt32();
                res.Min = br.ReadInt32();
                res.Max = br.ReadInt32();
                res.Default = br.ReadInt32();

                res.Flag = br.ReadByte();
                res.Type = br.ReadByte();
                res.Data = br.ReadBytes(DataLength);

                res.Task = br.ReadByte();
                res.Par = br.ReadByte();
                res.FValue = br.ReadSingle();

                res.Size = br.ReadUInt16();
                res.Format = br.ReadByte();
            }
            return res;
        }

        public byte[] Serialize()
        {
            var buffer = new byte[Length];
            // The MemoryStream wraps the fixed buffer and cannot grow, so writing past 71 bytes
            // throws. The layout holds only if each converted name takes 13 bytes.
            using (BinaryWriter bw = new BinaryWriter(new MemoryStream(buffer, true)))
            {
                bw.Write(FeatureFlags);
                bw.Write(NumberOfTask);

                bw.Write(GlobalIndex);
                bw.Write(NumberOfParInTask);

                bw.Write(TName.ConvertToByteArray(NameLength, true).ToArray());
                // Option1, Option2 and Data must each hold at least four bytes; only the first
                // four are written, and a shorter array throws.
                bw.Write(Option1, 0, OptionLength);

                bw.Write(PName.ConvertToByteArray(NameLength, true).ToArray());
                bw.Write(Option2, 0, OptionLength);

                bw.Write(Scale);
                bw.Write(Min);
                bw.Write(Max);
                bw.Write(Default);

                bw.Write(Flag);
                bw.Write(Type);
                bw.Write(Data, 0, DataLength);

                bw.Write(Task);
                bw.Write(Par);
                bw.Write(FValue);

                bw.Write(Size);
                bw.Write(Format);
            }
            return buffer;
        }
    }
}
