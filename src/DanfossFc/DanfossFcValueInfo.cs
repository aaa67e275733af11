/*
 * Describes one converter parameter: its number, array index, wire data type and content scale.
 * Text parameters take string content, all others double.
 */
using Ixnemex.Core.Data;
using Ixnemex.Common.Communication;

namespace ObbeNia.DanfossFc
{
    public class DanfossFcValueInfo : ValueInfo
    {
        public enum DataType
        {
            Integer16 = 3,
            Integer32,
            Unsigned8,
            Unsigned16,
            Unsigned32,
            TextString = 9
        }

        public DataType DanfossFcDataType { get; set; }
        public double ScaleFactor { get; set; }
        public ushort Address { get; private set; }
        public ushort Index { get; private set; }

        public DanfossFcValueInfo(string id, int address, int arrayIndex,
            DataType datatype, double scaleFactor) : base(id,
            datatype == DataType.TextString ? typeof(string) : typeof(double), priority: ValuePriority.Normal)
        {
            DanfossFcDataType = datatype;
            ScaleFactor = scaleFactor;
            // Casts keep the low 16 bits, and the protocol then uses only the low 11 bits of
            // Address as the parameter number.
            Address = (ushort) address;
            Index = (ushort) arrayIndex;
        }
    }
}
