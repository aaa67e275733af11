/*
 * Converts one parameter's content between its .NET value and the fixed byte layout described by
 * its LeProtParameterInfo. Encode and Decode both branch first on data type (empty, string, hex
 * binary). Otherwise they pick a scale factor from the numeric format and hand off to
 * EncodeByDataType or DecodeByDataType for the type-specific byte conversion. The only state is
 * the inherited Content, which Encode reads and which Decode and Parse assign. Every failure
 * inside Encode or Decode resurfaces as a CommunicationException carrying the parameter Id and the
 * inner message.
 */
using System;
using System.Linq;
using System.Text;
using Ixnemex.Core.Data;
using Ixnemex.Common.Utilities;

namespace ObbeNia.LeProt
{
    public sealed class LeProtParameterValue : Value
    {
        /// <summary>
        /// Typed view of the base class's Information, which both constructors take as a
        /// LeProtParameterInfo.
        /// </summary>
        LeProtParameterInfo Parameter => (LeProtParameterInfo)Information;

        /// <summary>
        /// Content starts null, and Encode returns null until Content is set.
        /// </summary>
        public LeProtParameterValue(LeProtParameterInfo information) : this(information, null) { }

        public LeProtParameterValue(LeProtParameterInfo information, object content) : base(information, content) { }


        /// <summary>
        /// Returns null when Content is null. The length of the result depends on the branch:
        /// EncodeUTF8Data always gives exactly Parameter.Size bytes. The numeric path gives the
        /// natural width of the data type, e.g. 4 bytes for UInt, whatever Size is.
        /// </summary>
        public override byte[] Encode()
        {
            byte[] d = null;

            try
            {
                if (Content != null)
                {
                    if (Parameter.DataType == ParameterType.None)
                    {
                        d = new byte[0];
                    }
                    else if (Parameter.DataType == ParameterType.String)
                    {
                        // A String parameter checks FormUTF8 before anything else, so format
                        // factors never apply to text. Returning from inside try still lets the
                        // catch below wrap any failure.
                        if (Parameter.Format == (byte)ParameterFormat.FormUTF8)
                            return EncodeUTF8Data(Content.ToString());
                        else
                            return StringToBytes(Content.ToString());
                    }
                    else if (Parameter.DataType == ParameterType.Binary)
                    {
                        // Content must be an even-length hex string such as "0aff"; see
                        // StringToArray.
                        d = StringToArray(Content.ToString());
                    }
                    else if (Parameter.Format < LeProtParameterInfo.DefaultTogglesIndex && Enum.IsDefined(typeof(ParameterFormat), Parameter.Format))
                    {
                        // Only formats below DefaultTogglesIndex that name a ParameterFormat
                        // member are switched on; any other format value falls to the else branch
                        // with factor 1. The factor multiplies the content before the integer
                        // conversion, e.g. Form100 turns 12.34 into 1234, unless Parameter.Scaling
                        // is set.
                        switch ((ParameterFormat)Parameter.Format)
                        {
                            case ParameterFormat.FormNone:
                            case ParameterFormat.FormBoolean:
                            case ParameterFormat.FormText:
                            case ParameterFormat.FormText2:
                            case ParameterFormat.FormBinary:
                            case ParameterFormat.FormHex:
                            case ParameterFormat.FormHex2:
                            case ParameterFormat.FormHex4:
                            case ParameterFormat.FormHex6:
                            case ParameterFormat.FormHex8:
                            case ParameterFormat.FormHex10:
                            case ParameterFormat.FormHex12:
                            case ParameterFormat.Form00:
                            case ParameterFormat.Form000:
                            case ParameterFormat.Form0000:
                            case ParameterFormat.Form1:
                            case ParameterFormat.FormMS:
                            case ParameterFormat.FormTimeDos:
                            case ParameterFormat.FormDateDos:
                            case ParameterFormat.FormIp:
                            case ParameterFormat.FormAlarm:
                            case ParameterFormat.FormTimeHHMM:
                            case ParameterFormat.FormTimeHHMMSS:
                            case ParameterFormat.FormDateDDMMYY:
                            case ParameterFormat.FormDateDDMMYYYY:
                            case ParameterFormat.FormDateTimeS:
                                // These formats carry no scale factor, so the number is converted
                                // as is.
                                d = EncodeByDataType(1);
                                break;
                            // Here FormUTF8 is set on a non-String data type, and the content's
                            // text is still stored as zero-padded UTF-8 of Parameter.Size bytes.
                            case ParameterFormat.FormUTF8:
                                d = EncodeUTF8Data(Content.ToString());
                                break;
                            case ParameterFormat.Form10:
                                d = EncodeByDataType(10);
                                break;
                            case ParameterFormat.Form100:
                                d = EncodeByDataType(100);
                                break;
                            case ParameterFormat.Form1000:
                                d = EncodeByDataType(1000);
                                break;
                            case ParameterFormat.Form10000:
                                d = EncodeByDataType(10000);
                                break;
                            case ParameterFormat.Form100000:
                                d = EncodeByDataType(100000);
                                break;
                            case ParameterFormat.Form1000000:
                                d = EncodeByDataType(1000000);
                                break;
                            case ParameterFormat.Form24:
                                d = EncodeByDataType(24);
                                break;
                            case ParameterFormat.Form60:
                                d = EncodeByDataType(60);
                                break;
                            case ParameterFormat.Form1440:
                                d = EncodeByDataType(1440);
                                break;
                            case ParameterFormat.Form3600:
                                d = EncodeByDataType(3600);
                                break;
                            case ParameterFormat.Form86400:
                                d = EncodeByDataType(86400);
                                break;

                        }
                    }
                    else
                    {
                        d = EncodeByDataType(1);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from every branch, including CommunicationException from
                // EncodeByDataType and OverflowException from the Convert calls. Only the message
                // survives, not the inner exception.
                throw new CommunicationException(String.Format("Unable to encode data for '{0}' ({1}).", Information.Id, ex.Message));
            }


            return d;
        }

        public override void Decode(byte[] data)
        {
            // Decodes from the start of data; bytes after the first Parameter.Size are ignored.
            int index = 0;
            Decode(data, ref index);
        }

        /// <summary>
        /// Reads exactly Parameter.Size bytes at index and advances index past them. A caller can
        /// therefore decode consecutive values from one buffer by passing the same index along.
        /// </summary>
        public void Decode(byte[] data, ref int index)
        {
            try
            {
                // Rejects short buffers up front, e.g. Size 4 at index 6 of an 8-byte array fails
                // since 10 > 8.
                if (data == null || index + Parameter.Size > data.Length)
                {
                    throw new CommunicationException(String.Format("Unable to decode value for '{0}' (None or not enough data bytes).", Parameter.Id));
                }

                byte[] valueBytes = new byte[Parameter.Size];
                Array.Copy(data, index, valueBytes, 0, Parameter.Size);
                // index moves before the bytes are interpreted, so it has already advanced if the
                // conversion below throws.
                index += Parameter.Size;

                if (Parameter.DataType == ParameterType.None)
                {
                    // Mirrors Encode, which emits no bytes for this type.
                    Content = "";
                }
                else if (Parameter.DataType == ParameterType.String || Parameter.DataType == ParameterType.ObsoleteStr16)
                {
                    Content = BytesToString(valueBytes);
                }
                else if (Parameter.DataType == ParameterType.Binary)
                {
                    // Gives lowercase hex, two digits per byte, which StringToArray reads back.
                    Content = ArrayToString(valueBytes);
                }
                else if (Parameter.Format < LeProtParameterInfo.DefaultTogglesIndex && Enum.IsDefined(typeof(ParameterFormat), Parameter.Format))
                {
                    // Same format-to-factor mapping as Encode, so a value written with Form1000 is
                    // read back with factor 1000 passed to ScaleValueIfNeeded.
                    switch ((ParameterFormat)Parameter.Format)
                    {
                        case ParameterFormat.FormNone:
                        case ParameterFormat.FormBoolean:
                        case ParameterFormat.FormText:
                        case ParameterFormat.FormText2:
                        case ParameterFormat.FormBinary:
                        case ParameterFormat.FormHex:
                        case ParameterFormat.FormHex2:
                        case ParameterFormat.FormHex4:
                        case ParameterFormat.FormHex6:
                        case ParameterFormat.FormHex8:
                        case ParameterFormat.FormHex10:
                        case ParameterFormat.FormHex12:
                        case ParameterFormat.Form00:
                        case ParameterFormat.Form000:
                        case ParameterFormat.Form0000:
                        case ParameterFormat.Form1:
                        case ParameterFormat.FormMS:
                        case ParameterFormat.FormTimeDos:
                        case ParameterFormat.FormDateDos:
                        case ParameterFormat.FormIp:
                        case ParameterFormat.FormAlarm:
                        case ParameterFormat.FormTimeHHMM:
                        case ParameterFormat.FormTimeHHMMSS:
                        case ParameterFormat.FormDateDDMMYY:
                        case ParameterFormat.FormDateDDMMYYYY:
                        case ParameterFormat.FormDateTimeS:
                            Content = DecodeByDataType(valueBytes, 1);
                            break;
                        // FormUTF8 holds zero-padded UTF-8 text, as Encode writes it.
                        case ParameterFormat.FormUTF8:
                            Content = DecodeUTF8Data(valueBytes);
                            break;
                        case ParameterFormat.Form10:
                            Content = DecodeByDataType(valueBytes, 10);
                            break;
                        case ParameterFormat.Form100:
                            Content = DecodeByDataType(valueBytes, 100);
                            break;
                        case ParameterFormat.Form1000:
                            Content = DecodeByDataType(valueBytes, 1000);
                            break;
                        case ParameterFormat.Form10000:
                            Content = DecodeByDataType(valueBytes, 10000);
                            break;
                        case ParameterFormat.Form100000:
                            Content = DecodeByDataType(valueBytes, 100000);
                            break;
                        case ParameterFormat.Form1000000:
                            Content = DecodeByDataType(valueBytes, 1000000);
                            break;
                        case ParameterFormat.Form24:
                            Content = DecodeByDataType(valueBytes, 24);
                            break;
                        case ParameterFormat.Form60:
                            Content = DecodeByDataType(valueBytes, 60);
                            break;
                        case ParameterFormat.Form1440:
                            Content = DecodeByDataType(valueBytes, 1440);
                            break;
                        case ParameterFormat.Form3600:
                            Content = DecodeByDataType(valueBytes, 3600);
                            break;
                        case ParameterFormat.Form86400:
                            Content = DecodeByDataType(valueBytes, 86400);
                            break;

                    }
                }
                else
                {
                    Content = DecodeByDataType(valueBytes, 1);
                }
            }
            catch (Exception ex)
            {
                
                // A missing or short buffer raises CommunicationException above, which is caught
                // here and wrapped again, so its text ends up inside the outer message.
                throw new CommunicationException(String.Format("Unable to encode data for '{0}' ({1}).", Information.Id, ex.Message));
            }
        }

        /// <summary>
        /// Takes the longest prefix of text, at most Size characters, whose UTF-8 form fits in Size
        /// bytes, then pads with zeros to exactly Size. E.g. Size 4 and "ääa": 3 chars give 5 bytes
        /// and 2 chars give 4, so the result is the 4 bytes of "ää". Empty text gives Size zero
        /// bytes.
        /// </summary>
        private byte[] EncodeUTF8Data(string text)
        {
            byte[] bytes;
            int countmin = Math.Min(text.Length, Information.Size);
            // countmin-- uses the current count and then lowers it, so each retry drops one
            // trailing character until the bytes fit or the prefix is empty.
            do bytes = Encoding.UTF8.GetBytes(text.Substring(0, countmin--));
            while (bytes.Length > Information.Size && bytes.Length > 0);
            return bytes.Concat(Enumerable.Repeat((byte)0, Information.Size)).Take(Information.Size).ToArray();
            
                
        }

        private object DecodeUTF8Data(byte[] valueBytes)
        {
            // Stops at the first zero byte, e.g. 0x41 0x42 0x00 0x00 gives "AB"; bytes without a
            // zero are used whole.
            return Encoding.UTF8.GetString(valueBytes.TakeWhile(ch => ch != 0).ToArray());
        }

        public override void Parse(string stringValue)
        {
            // Parsing, comparison and display all delegate to the parameter description; this
            // class only handles the byte side.
            Content = Parameter.ParseContent(stringValue);
        }

        public override bool ContentEquals(object other)
        {
            return Parameter.ContentEquals(Content, other);
        }


        public override string ToString()
        {
            return Parameter.ContentToString(Content);
        }

        /// <summary>
        /// Float32 and Float64 take Content unscaled. Every other type multiplies by Scaling when
        /// set, else by factor. Convert.ToX rounds to the nearest integer with midpoints to even,
        /// and throws OverflowException outside the type's range. BitConverter writes in the
        /// machine's byte order.
        /// </summary>
        private byte[] EncodeByDataType(uint factor)
        {
            double value = Convert.ToDouble(Content);


            if (Parameter.DataType != ParameterType.Float32 && Parameter.DataType != ParameterType.Float64)
            {
                // E.g. UShort with factor 10 and Content 2.5 gives 25; with Scaling 1000 the same
                // content gives 2500 whatever the factor.
                value *= Parameter.Scaling.HasValue ? Parameter.Scaling.Value : factor;
            }

            switch (Parameter.DataType)
            {
                case ParameterType.None:
                    return new byte[1];
                case ParameterType.UChar:
                    if (Parameter.BcdEncoded)
                    {
                        // Unsigned types can be BCD-packed through BcdBitConverter, while every
                        // signed type throws instead.
                        return BcdBitConverter.GetBytes(Convert.ToByte(value));
                    }
                    else
                    {
                        // Convert.ToByte rounds like the wider types below and throws
                        // OverflowException outside the range, e.g. for 300.
                        return new byte[1] { Convert.ToByte(value) };
                    }
                case ParameterType.Char:
                    if (Parameter.BcdEncoded)
                    {
                        throw new CommunicationException("No support for BCD encoded signed ints.");
                    }
                    else
                    {
                        // The signed byte keeps its two's-complement bits, e.g. -5 becomes 0xFB.
                        return new byte[1] { (byte)Convert.ToSByte(value) };
                    }
                case ParameterType.UShort:
                case ParameterType.ObsoleteUShort:
                    if (Parameter.BcdEncoded)
                    {
                        return BcdBitConverter.GetBytes(Convert.ToUInt16(value));
                    }
                    else
                    {
                        return BitConverter.GetBytes(Convert.ToUInt16(value));
                    }
                case ParameterType.Short:
                case ParameterType.ObsoleteShort:
                    if (Parameter.BcdEncoded)
                    {
                        throw new CommunicationException("No support for BCD encoded signed ints.");
                    }
                    else
                    {
                        return BitConverter.GetBytes(Convert.ToInt16(value));
                    }
                case ParameterType.UInt:
                    if (Parameter.BcdEncoded)
                    {
                        return BcdBitConverter.GetBytes(Convert.ToUInt32(value));
                    }
                    else
                    {
                        return BitConverter.GetBytes(Convert.ToUInt32(value));
                    }
                case ParameterType.Int:
                    if (Parameter.BcdEncoded)
                    {
                        throw new CommunicationException("No support for BCD encoded signed ints.");
                    }
                    else
                    {
                        return BitConverter.GetBytes(Convert.ToInt32(value));
                    }

                case ParameterType.Float32:
                    return BitConverter.GetBytes(Convert.ToSingle(value));
                case ParameterType.Float64:
                    return BitConverter.GetBytes(Convert.ToDouble(value));
                case ParameterType.ULong64:
                    if (Parameter.BcdEncoded)
                    {
                        return BcdBitConverter.GetBytes(Convert.ToUInt64(value));
                    }
                    else
                    {
                        return BitConverter.GetBytes(Convert.ToUInt64(value));
                    }
                case ParameterType.Long64:
                    if (Parameter.BcdEncoded)
                    {
                        throw new CommunicationException("No support for BCD encoded signed ints.");
                    }
                    else
                    {
                        return BitConverter.GetBytes(Convert.ToInt64(value));
                    }
                default:
                    throw new CommunicationException("Unsupported parameter type.");
            }
        }

        /// <summary>
        /// Reads the raw number from the start of data, which must hold at least the type's width
        /// (e.g. 2 bytes for UShort) or BitConverter throws. The raw value and the format factor
        /// then go to Parameter.ScaleValueIfNeeded, whose result is returned. None decodes as 0.
        /// </summary>
        private double DecodeByDataType(byte[] data, uint factor)
        {
            double value;
            switch (Parameter.DataType)
            {
                case ParameterType.None:
                    value = 0;
                    break;
                case ParameterType.UChar:
                    value = Parameter.BcdEncoded ? BcdBitConverter.ToUInt8(data, 0) : data[0];
                    break;
                case ParameterType.Char:
                    if (Parameter.BcdEncoded)
                    {
                        throw new CommunicationException("Signed BCD encoding nut supported.");
                    }
                    else
                    {
                        // The cast reinterprets the byte as signed, e.g. 0xFB gives -5.
                        value = (sbyte)data[0];

                        break;
                    }
                case ParameterType.UShort:
                case ParameterType.ObsoleteUShort:
                    value = Parameter.BcdEncoded ? BcdBitConverter.ToUInt16(data, 0) : BitConverter.ToUInt16(data, 0);
                    break;
                case ParameterType.Short:
                case ParameterType.ObsoleteShort:
                    if (Parameter.BcdEncoded)
                    {
                        throw new CommunicationException("Signed BCD encoding nut supported.");
                    }
                    else
                    {
                        value = BitConverter.ToInt16(data, 0);
                    }
                    break;
                case ParameterType.UInt:
                    value = Parameter.BcdEncoded ? BcdBitConverter.ToUInt32(data, 0) : BitConverter.ToUInt32(data, 0);
                    break;
                case ParameterType.Int:
                    value = BitConverter.ToInt32(data, 0);
                    break;
                case ParameterType.Float32:
                    value = BitConverter.ToSingle(data, 0);
                    break;
                case ParameterType.Float64:
                    value = BitConverter.ToDouble(data, 0);
                    break;
                case ParameterType.ULong64:
                    value = Parameter.BcdEncoded ? BcdBitConverter.ToUInt64(data, 0) : BitConverter.ToUInt64(data, 0);
                    break;
                case ParameterType.Long64:
                    if (Parameter.BcdEncoded)
                    {
                        throw new CommunicationException("Signed BCD encoding nut supported.");
                    }
                    else
                    {
                        value = BitConverter.ToInt64(data, 0);
                    }
                    break;
                default:
                    throw new CommunicationException("Unsupported parameter type.");
            }

            return Parameter.ScaleValueIfNeeded(value, factor).Value;
        }

        private string ArrayToString(byte[] data)
        {
            // E.g. {0x0A, 0xFF} gives "0aff".
            StringBuilder builder = new StringBuilder(data.Length * 2);

            foreach (byte d in data)
            {
                builder.AppendFormat("{0:x2}", d);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reads two hex digits per byte in either case. An empty string gives an empty array. An
        /// odd length such as "abc" makes the final Substring throw, which Encode wraps.
        /// </summary>
        private byte[] StringToArray(string value)
        {
            int NumberChars = value.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(value.Substring(i, 2), 16);
            return bytes;
        }

    }
}
