/*
 * Converts between a parameter's content and the little-endian value bytes the protocol handles,
 * using the info's ScaleFactor and data type. Encode multiplies numeric content by ScaleFactor and
 * packs it at the type's size; the protocol pads the bytes to four and reverses them for the wire.
 * Decode gets the bytes already reversed back by the protocol, reads them at the type's size and
 * divides by ScaleFactor, so a scale of 10 turns a raw 125 into 12.5.
 */
using System;
using System.Text;
using Ixnemex.Core.Data;

namespace ObbeNia.DanfossFc
{
    /// <summary>
    /// Represents a value object returned from a device's data element.
    /// </summary>
    public class DanfossFcValue : Value
    {
        public DanfossFcValue(DanfossFcValueInfo danfossFcValueInfo, object value) : base(danfossFcValueInfo, value)
        {
        }

        public DanfossFcValue(DanfossFcValueInfo danfossFcValueInfo) : base(danfossFcValueInfo)
        {
        }

        public override byte[] Encode()
        {
            byte[] bytes = null;

            double value = double.NaN;
            if (((DanfossFcValueInfo)Information).DanfossFcDataType != DanfossFcValueInfo.DataType.TextString)
            {
                // Content 12.5 with ScaleFactor 10 gives 125. The Convert calls below round to
                // nearest, ties to even, and throw OverflowException when the scaled value is
                // outside the type's range.
                value = (Convert.ToDouble(Content)) * ((DanfossFcValueInfo) Information).ScaleFactor;
            }

            switch (((DanfossFcValueInfo) Information).DanfossFcDataType)
            {
                case DanfossFcValueInfo.DataType.Integer16:
                    bytes = BitConverter.GetBytes(Convert.ToInt16(value));
                    break;
                case DanfossFcValueInfo.DataType.Integer32:
                    bytes = BitConverter.GetBytes(Convert.ToInt32(value));
                    break;
                case DanfossFcValueInfo.DataType.Unsigned8:
                    // Passing a char gives two bytes; the protocol pads to four either way.
                    bytes = BitConverter.GetBytes((char) Convert.ToByte(value));
                    break;
                case DanfossFcValueInfo.DataType.Unsigned16:
                    bytes = BitConverter.GetBytes(Convert.ToUInt16(value));
                    break;
                case DanfossFcValueInfo.DataType.Unsigned32:
                    bytes = BitConverter.GetBytes(Convert.ToUInt32(value));
                    break;
                case DanfossFcValueInfo.DataType.TextString:
                    bytes = StringToBytes(Content.ToString());
                    // Padded and reversed here, so the reversal of the value for writes sends the
                    // text in its own order.
                    Array.Resize(ref bytes, Math.Max(bytes.Length, 4));
                    Array.Reverse(bytes);
                    break;
            }

            return bytes;
        }

        /// <summary>
        /// Numbers are read from the start of data in little-endian order, so Unsigned8 takes only
        /// the lowest byte. Null data leaves content as NaN, or an empty string for text.
        /// </summary>
        public override void Decode(byte[] data)
        {
            double value = double.NaN;
            var s = string.Empty;

            if (data != null)
            {
                switch (((DanfossFcValueInfo) Information).DanfossFcDataType)
                {
                    case DanfossFcValueInfo.DataType.Integer16:
                        value = BitConverter.ToInt16(data, 0);
                        break;
                    case DanfossFcValueInfo.DataType.Integer32:
                        value = BitConverter.ToInt32(data, 0);
                        break;
                    case DanfossFcValueInfo.DataType.Unsigned8:
                        value = data[0];
                        break;
                    case DanfossFcValueInfo.DataType.Unsigned16:
                        value = BitConverter.ToUInt16(data, 0);
                        break;
                    case DanfossFcValueInfo.DataType.Unsigned32:
                        value = BitConverter.ToUInt32(data, 0);
                        break;
                    case DanfossFcValueInfo.DataType.TextString:
                        s = BytesToString(data);
                        break;
                }
            }

            if (((DanfossFcValueInfo) Information).DanfossFcDataType == DanfossFcValueInfo.DataType.TextString)
            {
                Content = s;
            }
            else
            {
                // A ScaleFactor of 0 turns this into infinity or NaN.
                Content = (value / ((DanfossFcValueInfo) Information).ScaleFactor);
            }
        }
    }
}
