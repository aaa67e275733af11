/*
 * Translates LK300 parameter values between their stored numeric encoding and the strings users
 * read and type, under the rules set by each parameter's data type and format byte. The format
 * byte falls into one of three ranges: plain formats, shared toggles or application toggles.
 * ParseContent turns text into a double (or keeps strings), and ContentToString turns a value back
 * into text. Both use the same bit layouts for IP addresses, times and dates, so a change to one
 * side must be mirrored in the other. ContentEquals compares values rounded to the format's
 * decimals, and the constructor divides the min and max limits by the format factor or an explicit
 * scaling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Ixnemex.Common.Communication;
using Ixnemex.Core.Data;

namespace ObbeNia.LeProt
{
    /// <summary>
    ///     All storing and communication of parameters in the LK300 is done using 8 bit datatypes.
    ///     They have a defined format with a limited number of different ones. Each data format has
    ///     a defined translation from a 8 bit field to the real format with a different datatype.
    ///     One public task for this conversion is to generate a string and a matching unit from a
    ///     captured 8 bit field. However, e.g. parameteraccess code want to perform data checks and needs
    ///     to get a real 32 bit float (which is different from the underlying encoding) at certain places.
    /// </summary>
    public class LeProtParameterInfo : ValueInfo
    {
        /// <summary>
        /// Format bytes below 0x64 (100) are read as ParameterFormat, bytes from 0x64 up to 0xA9 as
        /// ParameterToggle, and bytes from 0xAA (170) up as application toggles, which this class
        /// only handles as plain integers.
        /// </summary>
        internal const byte DefaultTogglesIndex = 0x64;
        internal const byte ApplicationTogglesIndex = 0xAA;

        public readonly static byte[,] CAccessLevels =
        {
            /* UNKNOWN_PARAMETER_TYPE */ { 0,   0},
            /* UCHAR   */ { 255, 255 },
            /* CHAR    */ { 0,   1   },
            /* USHORT  */ { 0,   2   },
            /* SHORT   */ { 2,   2   },
            /* UINT    */ { 2,   3   },
            /* INT     */ { 3,   3   },
            /* FLOAT32 */ { 1,   3   },
            /* FLOAT64 */ { 1,   2   },
            /* ULONG64 */ { 0,   3   },
            /* LONG64  */ { 0,   255 },
            /* BINARY  */ { 1,   1   },
            /* STRING  */ { 2,   255 },
            /* GROUP   */ { 1,   255 },
            /* OBSOLETE_STR16 */  { 3,  255 },
            /* OBSOLETE_UCHAR2 */ { 255, 255 },       
        };

        public ParameterIndex Index { get; }

        public ParameterType DataType { get; }

        /// <summary>
        /// Holds a ParameterFormat, a ParameterToggle or an application toggle value, depending on
        /// which range of the two index constants it falls into.
        /// </summary>
        public byte Format { get; }

        /// <summary>
        /// When set, it is used as the divisor for non-float limits instead of the factor derived
        /// from Format.
        /// </summary>
        public uint? Scaling { get; }

        public DfFlags Flags { get; }

        /// <summary>
        /// The group is everything before the last dot, e.g. "A.B.C" gives "A.B". If Id holds no
        /// dot, the group name is empty.
        /// </summary>
        public string GroupName()
        {
            var groupIndex = Id.LastIndexOf('.');
            return groupIndex < 0 ? string.Empty : Id.Substring(0, groupIndex);
        }

        /// <summary>
        /// Takes everything after the last dot, e.g. "A.B.C" gives "C". With no dot, LastIndexOf
        /// returns -1, so the whole Id is returned.
        /// </summary>
        public string ItemName()
        {
            var itemIndex = Id.LastIndexOf('.');
            return Id.Substring(itemIndex + 1);
        }

        public byte AccessLevelRead { get; }

        public byte AccessLevelWrite { get; }

        /// <summary>
        /// Already divided by Scaling or by the format factor in the constructor, unless DataType
        /// is a float type.
        /// </summary>
        public double? MinValue { get; }

        public double? MaxValue { get; }

        public double? DefaultValue { get; }

        public bool BcdEncoded { get; }

        /// <summary>
        /// DataTypeAsType chooses string or double as the base value type before any fields are
        /// set. Only MinValue and MaxValue go through scaling; DefaultValue is stored as given.
        /// </summary>
        public LeProtParameterInfo(string name, ParameterIndex index, ParameterType dataType, byte format,
            int size, DfFlags flags,
            byte accessLevelRead, byte accessLevelWrite, double? minValue, double? maxValue,
            double? defaultValue, uint? scaling, bool bcdEncoded)
            : base(name, DataTypeAsType(dataType, format), size)
        {
            Index = index;
            DataType = dataType;
            Format = format;
            MinValue = ScaleValueIfNeeded(minValue, format, dataType, scaling);
            MaxValue = ScaleValueIfNeeded(maxValue, format, dataType, scaling);
            DefaultValue = defaultValue;
            Scaling = scaling;
            BcdEncoded = bcdEncoded;
            Flags = flags;
            AccessLevelRead = accessLevelRead;
            AccessLevelWrite = accessLevelWrite;
        }

        /// <summary>
        /// Uses this instance's DataType and Scaling with a divisor chosen by the caller, e.g.
        /// factor 100 turns 2500 into 25 unless Scaling is set or the type is Float32 or Float64.
        /// </summary>
        public double? ScaleValueIfNeeded(double? unscaledValue, uint factor)
        {
            return ScaleValueIfNeeded(unscaledValue, DataType, Scaling, factor);
        }


        #region Parsing of value

        /// <summary>
        /// Gives the byte size of a value of the given type. Only String and Binary take
        /// definedSize, ObsoleteStr16 is fixed at 16, None and Group take no bytes, and any other
        /// type throws ArgumentException.
        /// </summary>
        public static int ValueSize(ParameterType dataType, int definedSize)
        {
            switch (dataType)
            {
                case ParameterType.None:
                case ParameterType.Group:
                    return 0;

                case ParameterType.UChar:
                case ParameterType.Char:
                    return 1;

                case ParameterType.UShort:
                case ParameterType.Short:
                case ParameterType.ObsoleteUShort:
                case ParameterType.ObsoleteShort:
                    return 2;

                case ParameterType.UInt:
                case ParameterType.Int:
                case ParameterType.Float32:
                    return 4;

                case ParameterType.Float64:
                case ParameterType.ULong64:
                case ParameterType.Long64:
                    return 8;

                case ParameterType.String:
                    return definedSize;
                case ParameterType.Binary:
                    return definedSize;

                case ParameterType.ObsoleteStr16:
                    return 16;

                default:
                    throw new ArgumentException("Unknown Parameter type.");
            }
        }

        /// <summary>
        /// Tries ParameterFormat names first, then ParameterToggle names, and falls back to the
        /// decimal digits of the byte. ParseFormat reverses this lookup.
        /// </summary>
        public static string GetFormat(byte format)
        {
            if (Enum.IsDefined(typeof(ParameterFormat), format))
            {
                return Enum.GetName(typeof(ParameterFormat), format);
            }
            return Enum.IsDefined(typeof(ParameterToggle), format)
                ? Enum.GetName(typeof(ParameterToggle), format)
                : format.ToString();
        }

        /// <summary>
        /// Enum.IsDefined on a string matches names case-sensitively, so a name with different case
        /// reaches the numeric fallback below.
        /// </summary>
        public static byte ParseFormat(string value)
        {
            if (Enum.IsDefined(typeof(ParameterFormat), value))
            {
                return (byte)Enum.Parse(typeof(ParameterFormat), value);
            }
            if (Enum.IsDefined(typeof(ParameterToggle), value))
            {
                return (byte)Enum.Parse(typeof(ParameterToggle), value);
            }
            // When TryParse fails, result is left at 0, so an unknown name or number out of byte
            // range yields format 0.
            byte.TryParse(value, out var result);
            return result;
        }

        /// <summary>
        /// Text formats, toggles and the bit-packed time, date and IP layouts are turned into a
        /// double. String types come back unchanged, and parse failures either throw or return
        /// null, depending on the branch.
        /// </summary>
        public override object ParseContent(string stringValue)
        {
            switch (DataType)
            {

                case ParameterType.UChar:
                case ParameterType.Char:
                case ParameterType.UShort:
                case ParameterType.Short:
                case ParameterType.ObsoleteUShort:
                case ParameterType.ObsoleteShort:
                case ParameterType.UInt:
                case ParameterType.Int:
                case ParameterType.Float32:
                case ParameterType.Float64:
                case ParameterType.ULong64:
                case ParameterType.Long64:
                    // Which range Format lies in decides between a plain format, a shared toggle
                    // name or an application toggle.
                    if (Format < DefaultTogglesIndex)
                    {
                        var format = (ParameterFormat)Format;

                        switch (format)
                        {

                            case ParameterFormat.FormBoolean:
                                // Only "On" in any case, or exactly "1", gives 1. Every other
                                // text, including "Off" or "true", gives 0.
                                return string.Equals(stringValue, "On", StringComparison.OrdinalIgnoreCase) || stringValue == "1" ? 1d : 0d;

                            case ParameterFormat.FormBinary:
                                {
                                    // Reads the text as base-2 digits from the left, e.g. "101"
                                    // goes 0→1→2→5 and gives 5. An empty string gives 0.
                                    var result = 0;
                                    for (var i = 0; i < stringValue.Length; ++i)
                                    {
                                        switch (stringValue[i])
                                        {
                                            case '0':
                                                result *= 2;
                                                break;
                                            case '1':
                                                result = (result * 2) + 1;
                                                break;
                                            default:
                                                // Any character other than 0 or 1, including spaces,
                                                // is rejected.
                                                throw new FormatException("BIN_8 does only support 0 and 1");
                                        }
                                    }
                                    return Convert.ToDouble(result);
                                }

                            case ParameterFormat.FormHex:
                            case ParameterFormat.FormHex2:
                            case ParameterFormat.FormHex4:
                            case ParameterFormat.FormHex6:
                            case ParameterFormat.FormHex8:
                            case ParameterFormat.FormHex10:
                            case ParameterFormat.FormHex12:
                                {
                                    // AllowHexSpecifier does not accept a "0x" prefix, so the
                                    // prefix is stripped first, e.g. "0x1F" and "1F" both give 31.
                                    if (stringValue.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                                    {
                                        return Convert.ToDouble(uint.Parse(stringValue.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier));
                                    }
                                    return Convert.ToDouble(uint.Parse(stringValue, System.Globalization.NumberStyles.AllowHexSpecifier));
                                }
                            case ParameterFormat.FormNone:
                            case ParameterFormat.Form00:
                            case ParameterFormat.Form000:
                            case ParameterFormat.Form0000:
                            case ParameterFormat.Form1:
                            case ParameterFormat.Form10:
                            case ParameterFormat.Form100:
                            case ParameterFormat.Form1000:
                            case ParameterFormat.Form10000:
                            case ParameterFormat.Form100000:
                            case ParameterFormat.Form1000000:
                            case ParameterFormat.Form24:
                            case ParameterFormat.Form60:
                            case ParameterFormat.Form1440:
                            case ParameterFormat.Form3600:
                            case ParameterFormat.Form86400:
                            case ParameterFormat.FormMS:
                            case ParameterFormat.FormTimeDos:
                            case ParameterFormat.FormDateDos:
                                {
                                    // Only the first character of each culture separator is used
                                    // in the check below.
                                    var culture = System.Globalization.CultureInfo.CurrentCulture;
                                    var decimalSeparator = culture.NumberFormat.NumberDecimalSeparator[0];
                                    var thousandSeparator = culture.NumberFormat.NumberGroupSeparator[0];

                                    // A single group separator with no decimal separator is read
                                    // as a decimal point, e.g. under a culture with ',' decimals
                                    // and '.' groups, "1.5" becomes "1,5" and parses as 1.5. This
                                    // also makes "1.000" parse as 1, not 1000.
                                    if (stringValue.Count(x => x == thousandSeparator) == 1 &&
                                        stringValue.Count(x => x == decimalSeparator) == 0)
                                    {
                                        stringValue = stringValue.Replace(thousandSeparator, decimalSeparator);
                                    }

                                    return Convert.ToDouble(stringValue);
                                }

                            case ParameterFormat.FormText:
                            case ParameterFormat.FormText2:
                            case ParameterFormat.FormUTF8:
                                throw new Exception("Texts cannot be stored in numerics");

                            case ParameterFormat.FormIp:
                                {
                                    var ip = stringValue.Split('.');
                                    if (ip.Length == 4)
                                    {
                                        return Convert.ToDouble((Convert.ToUInt32(ip[0]) << 24) +
                                                        (Convert.ToUInt32(ip[1]) << 16) +
                                                        (Convert.ToUInt32(ip[2]) << 8) +
                                                        Convert.ToUInt32(ip[3]));
                                    }

                                    return null;
                                }

                            // Hours start at bit 27 and minutes at bit 21, the same layout
                            // ContentToString reads back with shifts and 0x3F masks.
                            case ParameterFormat.FormTimeHHMM:
                                {
                                    var timeStr = stringValue.Split(':');
                                    if (timeStr.Length == 2)
                                    {
                                        var hours = Convert.ToUInt32(timeStr[0]);
                                        var mins = Convert.ToUInt32(timeStr[1]);

                                        // E.g. "12:30" gives (12<<27)+(30<<21) =
                                        // 1610612736+62914560 = 1673527296.
                                        return Convert.ToDouble((hours << 27) + (mins << 21));
                                    }

                                    return null;
                                }

                            case ParameterFormat.FormTimeHHMMSS:
                                {
                                    var timeStr = stringValue.Split(':');
                                    if (timeStr.Length == 3)
                                    {
                                        var hours = Convert.ToUInt32(timeStr[0]);
                                        var mins = Convert.ToUInt32(timeStr[1]);
                                        var secs = Convert.ToUInt32(timeStr[2]);

                                        // Seconds start at bit 15, below the minutes, so
                                        // "00:00:01" gives 32768.
                                        return Convert.ToDouble((hours << 27) + (mins << 21) + (secs << 15));
                                    }

                                    return null;
                                }

                            case ParameterFormat.FormDateDDMMYY:
                                {
                                    var dateStr = stringValue.Split('-');
                                    if (dateStr.Length == 3)
                                    {
                                        var days = Convert.ToUInt32(dateStr[0]);
                                        var month = Convert.ToUInt32(dateStr[1]);

                                        // Day takes bits 0–4, month bits 5–8 and year bits 9 and
                                        // up, e.g. "15-06-24" gives (24<<9)+(6<<5)+15 = 12495.
                                        return Convert.ToDouble((Convert.ToUInt32(dateStr[2]) << 9) + (month << 5) + days);
                                    }

                                    return null;
                                }

                            case ParameterFormat.FormDateDDMMYYYY:
                                {
                                    var dateStr = stringValue.Split('-');
                                    if (dateStr.Length == 3)
                                    {
                                        var days = Convert.ToUInt32(dateStr[0]);
                                        var month = Convert.ToUInt32(dateStr[1]);

                                        // The four-digit year is stored as an offset from 2000, so
                                        // "15-06-2024" gives the same 12495 as the two-digit form.
                                        return Convert.ToDouble(((Convert.ToUInt32(dateStr[2])-2000) << 9) + (month << 5) + days);
                                    }

                                    return null;
                                }
                            // Expects "day-month-year hour:minute:second" with one space between
                            // the parts, read as UTC and returned as Unix seconds. This is the
                            // same order that ContentToString writes.
                            case ParameterFormat.FormDateTimeS:
                                try
                                {
                                    var dt = stringValue.Split(' ').Select(str => str.Trim()).ToArray();
                                    if (dt.Length != 2)
                                        return null;

                                    var date = dt[0].Split('-');
                                    var time = dt[1].Split(':');

                                    if (date.Length != 3 || time.Length != 3)
                                        return null;

                                    var day = Convert.ToInt32(date[0]);
                                    var month = Convert.ToInt32(date[1]);
                                    var year = Convert.ToInt32(date[2]);
                                    var hour = Convert.ToInt32(time[0]);
                                    var minute = Convert.ToInt32(time[1]);
                                    var second = Convert.ToInt32(time[2]);

                                    var val = new DateTimeOffset(year, month, day, hour, minute, second,TimeSpan.Zero);
                                    return Convert.ToDouble(val.ToUnixTimeSeconds());
                                }
                                catch
                                {
                                    // Any conversion failure or out-of-range date or time part
                                    // gives null rather than an exception.
                                    return null;
                                }

                            case ParameterFormat.FormAlarm:
                                throw new NotImplementedException("FORM_ALARM not supported for setting values");
                            default:
                                throw new NotImplementedException();
                        }

                    }
                    else if (Format < ApplicationTogglesIndex)
                    {
                        try
                        {
                            // If the toggle lookup throws InvalidOperationException, a plain
                            // integer string is still accepted below. Any other text then gives
                            // null.
                            return ParameterToggles.GetNumber((ParameterToggle)Format, stringValue);
                        }
                        catch (InvalidOperationException)
                        {
                            if (int.TryParse(stringValue, out var result))
                            {
                                return Convert.ToDouble(result);
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                    else
                    {
                        // We don't have the application specific toggles here
                        if (int.TryParse(stringValue, out var result))
                        {
                            return Convert.ToDouble(result);
                        }
                        else
                        {
                            // For application toggles only integer text can be parsed, and other
                            // text throws.
                            throw new NotImplementedException("Reverse lookup in application toggles not implemented yet");
                        }
                    }

                case ParameterType.ObsoleteStr16:
                case ParameterType.String:
                    // String values are passed on unchanged. None, Group and Binary reach the
                    // default case below and throw.
                    return stringValue;
                default:
                    throw new NotImplementedException($"Unhandled parameter type {DataType}.");
            }
        }

        #endregion

        /// <summary>
        /// Two nulls are equal and one null is not. Two non-string values are compared as doubles
        /// rounded to the decimals of a Form1 to Form1000000 format. Every other case, and any
        /// conversion failure swallowed by the empty catch, falls through to the base comparison.
        /// </summary>
        public override bool ContentEquals(object content, object other)
        {
            if (content == null && other == null)
            {
                return true;
            }

            if (content == null && other != null || content != null && other == null)
            {
                return false;
            }

            try
            {

                // If either side is a string, the rounding comparison is skipped.
                if (!(content is string) && !(other is string))
                {

                    var thisValue = Convert.ToDouble(content);

                    var otherValue = Convert.ToDouble(other);

                    var format = (ParameterFormat) Format;
                    switch (format)
                    {
                        case ParameterFormat.Form1:
                            // Each FormN compares to one less decimal than N has digits, e.g.
                            // Form10 uses one decimal, so 1.04 and 1.01 both round to 1.0 and
                            // count as equal.
                            return EqualsWithDecimals(thisValue, otherValue, 0);
                        case ParameterFormat.Form10:
                            return EqualsWithDecimals(thisValue, otherValue, 1);
                        case ParameterFormat.Form100:
                            return EqualsWithDecimals(thisValue, otherValue, 2);
                        case ParameterFormat.Form1000:
                            return EqualsWithDecimals(thisValue, otherValue, 3);
                        case ParameterFormat.Form10000:
                            return EqualsWithDecimals(thisValue, otherValue, 4);
                        case ParameterFormat.Form100000:
                            return EqualsWithDecimals(thisValue, otherValue, 5);
                        case ParameterFormat.Form1000000:
                            return EqualsWithDecimals(thisValue, otherValue, 6);
                    }

                }
            }
            catch
            {
            }

            return base.ContentEquals(content, other);

            bool EqualsWithDecimals(double value1, double value2, int decimals)
            {
                // Math.Round(double, int) rounds midpoints to even, so 0.25 and 0.2 are equal at
                // one decimal.
                return Math.Round(value1, decimals).Equals(Math.Round(value2, decimals));
            }

        }

        /// <summary>
        /// A null value gives an empty string. Any exception raised while formatting is rethrown as
        /// a CommunicationException that names the parameter Id and carries the original message.
        /// </summary>
        public override string ContentToString(object content)
        {
            var ret = string.Empty;
            try
            {
                if (content != null)
                {
                    if (DataType == ParameterType.None)
                        ret = content.ToString();
                    else if (DataType == ParameterType.String || DataType == ParameterType.Binary)
                        ret = content.ToString();
                    else
                    {
                        // The same three-way range split by format byte as in ParseContent.
                        if (Format < DefaultTogglesIndex)
                        {
                            var format = (ParameterFormat)Format;
                            switch (format)
                            {
                                case ParameterFormat.FormBoolean:
                                    // Any nonzero value prints as "1", which ParseContent reads
                                    // back as 1.
                                    ret = Convert.ToDouble(content) == 0 ? "0" : "1";
                                    break;

                                case ParameterFormat.FormBinary:
                                    // Prints base-2 digits without leading zeros, e.g. 5 gives
                                    // "101" and 0 gives an empty string.
                                    ret = Convert.ToInt32(content).ConvertToBinary();
                                    break;

                                case ParameterFormat.FormHex:
                                    // A value that GetUnsignedLongValue cannot read prints as 0.
                                    // Plain FormHex has no "0x" prefix, e.g. 255 gives "FF", while
                                    // the numbered hex forms below pad to 2 to 12 digits after
                                    // "0x".
                                    ret = $"{GetUnsignedLongValue(content).GetValueOrDefault():X2}";
                                    break;

                                case ParameterFormat.FormHex2:
                                    ret = $"0x{GetUnsignedLongValue(content).GetValueOrDefault():X2}";
                                    break;

                                case ParameterFormat.FormHex4:
                                    ret = $"0x{GetUnsignedLongValue(content).GetValueOrDefault():X4}";
                                    break;

                                case ParameterFormat.FormHex6:
                                    ret = $"0x{GetUnsignedLongValue(content).GetValueOrDefault():X6}";
                                    break;

                                case ParameterFormat.FormHex8:
                                    ret = $"0x{GetUnsignedLongValue(content).GetValueOrDefault():X8}";
                                    break;

                                case ParameterFormat.FormHex10:
                                    ret = $"0x{GetUnsignedLongValue(content).GetValueOrDefault():X10}";
                                    break;

                                case ParameterFormat.FormHex12:
                                    ret = $"0x{GetUnsignedLongValue(content).GetValueOrDefault():X12}";
                                    break;

                                case ParameterFormat.Form00:
                                    // Zero-pads the integer value, e.g. 5 gives "05" with D2.
                                    ret = $"{Convert.ToInt64(content):D2}";
                                    break;

                                case ParameterFormat.Form000:
                                    ret = $"{Convert.ToInt64(content):D3}";
                                    break;

                                case ParameterFormat.Form0000:
                                    ret = $"{Convert.ToInt64(content):D4}";
                                    break;

                                case ParameterFormat.Form1:
                                case ParameterFormat.FormMS:
                                    // The F format specifiers apply the current culture, and
                                    // EnsureDot turns a ',' decimal into '.', e.g. 3.14159 with
                                    // Form100 under a ',' culture gives "3,14" and then "3.14".
                                    ret = EnsureDot(string.Format("{0:F0}", content));
                                    break;

                                case ParameterFormat.Form10:
                                    ret = EnsureDot(string.Format("{0:F1}", content));
                                    break;

                                case ParameterFormat.Form100:
                                    ret = EnsureDot(string.Format("{0:F2}", content));
                                    break;

                                case ParameterFormat.Form1000:
                                    ret = EnsureDot(string.Format("{0:F3}", content));
                                    break;

                                case ParameterFormat.Form10000:
                                    ret = EnsureDot(string.Format("{0:F4}", content));
                                    break;

                                case ParameterFormat.Form100000:
                                    ret = EnsureDot(string.Format("{0:F5}", content));
                                    break;

                                case ParameterFormat.Form1000000:
                                    ret = EnsureDot(string.Format("{0:F6}", content));
                                    break;

                                case ParameterFormat.Form24:
                                case ParameterFormat.Form60:
                                case ParameterFormat.Form1440:
                                case ParameterFormat.Form3600:
                                case ParameterFormat.Form86400:
                                    // Only a boxed double is rounded to a whole number. Other
                                    // numeric types are printed as they are.
                                    ret = EnsureDot(content is double
                                        ? Math.Round((double) content).ToString()
                                        : content.ToString());
                                    break;

                                case ParameterFormat.FormNone:
                                    // The dot is enforced only when a Scaling is set and
                                    // ParameterTypeExtension.IsNumber accepts the data type.
                                    ret = Scaling != null && ParameterTypeExtension.IsNumber(DataType) ? EnsureDot(content.ToString()) : content.ToString();
                                    break;

                                case ParameterFormat.FormText:
                                case ParameterFormat.FormText2:
                                case ParameterFormat.FormTimeDos:
                                case ParameterFormat.FormDateDos:
                                case ParameterFormat.FormUTF8:
                                    ret = content.ToString();
                                    break;

                                case ParameterFormat.FormIp:
                                    ret =
                                        $"{Convert.ToUInt32(content) >> 24 & 0xFF:D3}.{Convert.ToUInt32(content) >> 16 & 0xFF:D3}.{Convert.ToUInt32(content) >> 8 & 0xFF:D3}.{Convert.ToUInt32(content) & 0xFF:D3}";
                                    break;

                                case ParameterFormat.FormTimeHHMM:
                                    {
                                        var time = GetUnsignedIntValue(content);
                                        // Hours are the bits from 27 up, with no mask, and minutes
                                        // are the six bits from 21, e.g. 1673527296 gives "12:30".
                                        ret = time == null ? string.Empty : $"{time.Value >> 27:D2}:{time.Value >> 21 & 0x3F:D2}";
                                        break;
                                    }

                                case ParameterFormat.FormTimeHHMMSS:
                                    {
                                        var time = GetUnsignedIntValue(content);
                                        ret = time == null ? string.Empty : $"{time.Value >> 27:D2}:{time.Value >> 21 & 0x3F:D2}:{time.Value >> 15 & 0x3F:D2}";
                                        break;
                                    }

                                case ParameterFormat.FormDateDDMMYY:
                                    {
                                        var date = GetUnsignedIntValue(content);
                                        // Masks out day (5 bits) and month (4 bits), then prints
                                        // the year bits modulo 100, e.g. 12495 gives "15-06-24".
                                        ret = date == null ? string.Empty : $"{date.Value & 0x1F:D2}-{date.Value >> 5 & 0x0F:D2}-{(date.Value >> 9) % 0x64:D2}";
                                        break;
                                    }

                                case ParameterFormat.FormDateDDMMYYYY:
                                    {
                                        var date = GetUnsignedIntValue(content);
                                        // Adds 2000 back to the stored year offset, e.g. 12495
                                        // gives "15-06-2024".
                                        ret = date == null ? string.Empty : $"{date.Value & 0x1F:D2}-{date.Value >> 5 & 0x0F:D2}-{2000+((date.Value >> 9) % 0x64):D4}";
                                        break;
                                    }

                                case ParameterFormat.FormDateTimeS:
                                    {
                                        // FromUnixTimeSeconds gives a UTC value, printed in the
                                        // same order ParseContent expects.
                                        ret = DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(content)).ToString("dd-MM-yyyy HH:mm:ss");
                                        break;
                                    }

                                case ParameterFormat.FormAlarm:
                                    {
                                        var alarm = GetUnsignedIntValue(content);
                                        // Alarm values print as hexadecimal with at least four
                                        // digits after "0x".
                                        ret = alarm == null ? string.Empty : $"0x{alarm.Value:X4}";
                                        break;
                                    }

                                default:
                                    ret = content != null ? content.ToString() : string.Empty;
                                    break;
                            }
                        }
                        else if (Format < ApplicationTogglesIndex)
                        {
                            // If the toggle has no name for this value, the raw value is printed
                            // instead.
                            if (!ParameterToggles.TryGetName((ParameterToggle)Format, Convert.ToDouble(content), out var name))
                            {
                                ret = content != null ? content.ToString() : "";
                            }
                            else
                            {
                                ret = name;
                            }
                        }
                        else
                        {
                             // We don't have the application specific toggles.
                             ret = content != null ? content.ToString() : "";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Every inner failure, such as an overflow or a bad cast, surfaces as this one
                // exception type.
                throw new CommunicationException($"Format failed for parameter '{Id}' ({e.Message}).");
            }
            return ret;
        }

        #region Conversions

        /// <summary>
        /// Text-like data types and the text formats map to string, and every other combination
        /// maps to double, including both toggle ranges and undefined format bytes.
        /// </summary>
        private static Type DataTypeAsType(ParameterType dataType, byte format)
        {
            switch (dataType)
            {
                case ParameterType.None:
                case ParameterType.String:
                case ParameterType.ObsoleteStr16:
                case ParameterType.Binary:
                    return typeof(string);
                default:
                    if ((format < 45) && Enum.IsDefined(typeof(ParameterFormat), format))
                    {
                        switch ((ParameterFormat)format)
                        {
                            case ParameterFormat.FormText:
                            case ParameterFormat.FormText2:
                            case ParameterFormat.FormUTF8:
                                return typeof(string);
                            default:
                                return typeof(double);
                        }
                    }
                    else if (format >= DefaultTogglesIndex)
                    {
                        return typeof(double);
                    }

                    return typeof(double);
            }
        }

        /// <summary>
        /// Keeps only the low 32 bits of the unsigned 64-bit reading, e.g. a long -1 gives
        /// 4294967295.
        /// </summary>
        private uint? GetUnsignedIntValue(object content)
        {
            var val = GetUnsignedLongValue(content);
            if (val == null)
            {
                return null;
            }

            // The mask drops the upper half instead of failing on large values.
            return (uint)(val.Value & uint.MaxValue);
        }

        /// <summary>
        /// Reads a boxed number as an unsigned 64-bit pattern. Negative signed values keep the
        /// width of their type, e.g. sbyte -1 gives 255 and short -1 gives 65535. Null, NaN and
        /// non-numeric types give null.
        /// </summary>
        private ulong? GetUnsignedLongValue(object content)
        {
            if (content == null)
            {
                return null;
            }

            if (content is double)
            {
                var val = (double)content;
                if (double.IsNaN(val))
                {
                    return null;
                }

                // Non-negative doubles are rounded to the nearest integer, ties to even, and throw
                // OverflowException above long.MaxValue. Negative ones become two's complement,
                // e.g. -1.0 gives 0xFFFFFFFFFFFFFFFF.
                return (ulong)(val >= 0 ? Convert.ToInt64(Convert.ToUInt64(val)) : Convert.ToInt64(val));
            }

            if (content is float)
            {
                var val = (float)content;
                if (float.IsNaN(val))
                {
                    return null;
                }

                return (ulong)(val >= 0 ? Convert.ToInt64(Convert.ToUInt64(val)) : Convert.ToInt64(val));
            }

            if (content is decimal)
            {
                var val = (decimal)content;

                // Decimal has no NaN, so it skips that check but is otherwise converted like
                // double and float.
                return (ulong)(val >= 0 ? Convert.ToInt64(Convert.ToUInt64(val)) : Convert.ToInt64(val));
            }

            if (content is byte)
            {
                var val = (byte)content;

                return val;
            }

            if (content is sbyte)
            {
                var val = (sbyte)content;

                return (byte)val;
            }

            if (content is ushort)
            {
                var val = (ushort)content;

                return val;
            }

            if (content is short)
            {
                var val = (short)content;

                return (ushort)val;
            }

            if (content is uint)
            {
                var val = (uint)content;

                return val;
            }

            if (content is int)
            {
                var val = (int)content;

                return (uint)val;
            }

            if (content is ulong)
            {
                var val = (ulong)content;

                return val;
            }

            if (content is long)
            {
                var val = (long)content;

                return (ulong)val;
            }

            return null;
        }

        /// <summary>
        /// Maps the format byte to its divisor and delegates. Only the Form10 to Form1000000 and
        /// Form24 to Form86400 formats give a divisor above 1.
        /// </summary>
        internal static double? ScaleValueIfNeeded(double? unscaledValue, byte format, ParameterType dataType, uint? scaling)
        {
            if (unscaledValue == null)
            {
                return unscaledValue;
            }

            uint GetFactor()
            {
                switch (format)
                {
                    case (byte)ParameterFormat.Form10:
                        return 10;
                    case (byte)ParameterFormat.Form100:
                        return 100;
                    case (byte)ParameterFormat.Form1000:
                        return 1000;
                    case (byte)ParameterFormat.Form10000:
                        return 10000;
                    case (byte)ParameterFormat.Form100000:
                        return 100000;
                    case (byte)ParameterFormat.Form1000000:
                        return 1000000;
                    case (byte)ParameterFormat.Form24:
                        return 24;
                    case (byte)ParameterFormat.Form60:
                        return 60;
                    case (byte)ParameterFormat.Form1440:
                        return 1440;
                    case (byte)ParameterFormat.Form3600:
                        return 3600;
                    case (byte)ParameterFormat.Form86400:
                        return 86400;
                    default:
                        return 1;
                }
            }

            // E.g. a raw limit of 90 with Form60 and no Scaling gives 1.5.
            return ScaleValueIfNeeded(unscaledValue, dataType, scaling, GetFactor());
        }

        /// <summary>
        /// Float32 and Float64 values come back unscaled. Every other type is divided by Scaling
        /// when it is set, and otherwise by factor.
        /// </summary>
        private static double? ScaleValueIfNeeded(double? unscaledValue, ParameterType dataType, uint? scaling, uint factor)
        {
            Debug.Assert(factor > 0);

            if (unscaledValue == null)
            {
                return unscaledValue;
            }

            switch (dataType)
            {
                case ParameterType.Float32:
                case ParameterType.Float64:
                    return unscaledValue;
            }

            // Scaling replaces the format factor rather than adding to it, e.g. 2500 with Form100
            // and Scaling 4 gives 625, not 6.25.
            return unscaledValue.Value / (scaling != null ? scaling.Value : factor);
        }

        /// <summary>
        /// Replaces every comma, not just the decimal one, so it relies on the F format specifiers
        /// writing no group separators.
        /// </summary>
        string EnsureDot(string text)
        {
            return text.Replace(',', '.');
        }

        #endregion
    }
}
