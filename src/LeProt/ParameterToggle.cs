/*
 * Maps numeric parameter values to labels through fixed toggle tables, and labels back to numbers.
 * ParameterToggles builds every table once in its static constructor. Lookups then only read the
 * tables, so a value shows by its label or parses from one. ParameterTypeExtension classifies
 * ParameterType values by whether they are numeric, whether they are unsigned, and their fixed
 * byte width.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObbeNia.LeProt
{ 
    /// <summary>
    /// Built-in toggle tables, the Format bytes from LeProtParameterInfo.DefaultTogglesIndex up to
    /// ApplicationTogglesIndex. A parameter with such a format shows its value by the table's label.
    /// </summary>
    public enum ParameterToggle : byte
    {
        /// <summary>
        /// The thirteen members run consecutively from 0x64 (100) to 0x70 (112), and the static
        /// constructor of ParameterToggles fills a table for every one of them.
        /// </summary>
        ToggleOn = 0x64,
        ToggleRun = 0x65,
        ToggleSpeed = 0x66,
        ToggleReset = 0x67,
        ToggleTrue = 0x68,
        ToggleStart = 0x69,
        ToggleYes = 0x6A,
        ToggleAlarmState = 0x6B,
        ToggleAlarmSeverity = 0x6C,
        ToggleAlarmSeverityBit = 0x6D,
        ToggleAlarmReset = 0x6E,
        ToggleMonState = 0x6F,
        ToggleEnvZone = 0x70
    }

    #region internal implementation

    internal static class ParameterToggles
    {
        /// <summary>
        /// Outer key is the table and inner key is the raw value. Keys are doubles, so a lookup
        /// needs exact equality: 1.0 finds a label, while 1.5 finds none.
        /// </summary>
        static Dictionary<ParameterToggle, Dictionary<double, string>> Toggles=new Dictionary<ParameterToggle, Dictionary<double, string>>();
        /// <summary>
        /// A duplicate value in this list makes AddToggleValue throw inside the static constructor,
        /// which then surfaces as a TypeInitializationException on the first use of
        /// ParameterToggles.
        /// </summary>
        static ParameterToggles()
        {
            AddToggleValue(ParameterToggle.ToggleOn, 0, "Off");
            AddToggleValue(ParameterToggle.ToggleOn, 1, "On");
            AddToggleValue(ParameterToggle.ToggleRun, 0, "Stop");
            AddToggleValue(ParameterToggle.ToggleRun, 1, "Start");
            AddToggleValue(ParameterToggle.ToggleSpeed, 0, "Off");
            AddToggleValue(ParameterToggle.ToggleSpeed, 1, "Low");
            AddToggleValue(ParameterToggle.ToggleSpeed, 2, "High");
            AddToggleValue(ParameterToggle.ToggleSpeed, 3, "Alarm");
            AddToggleValue(ParameterToggle.ToggleReset, 0, "Power loss");
            AddToggleValue(ParameterToggle.ToggleReset, 1, "Unknown");
            AddToggleValue(ParameterToggle.ToggleReset, 2, "Watchdog");
            AddToggleValue(ParameterToggle.ToggleReset, 3, "Software");
            AddToggleValue(ParameterToggle.ToggleReset, 4, "User");
            AddToggleValue(ParameterToggle.ToggleReset, 5, "Brown out");
            AddToggleValue(ParameterToggle.ToggleTrue, 0, "False");
            AddToggleValue(ParameterToggle.ToggleTrue, 1, "True");
            AddToggleValue(ParameterToggle.ToggleStart, 0, "Stop");
            AddToggleValue(ParameterToggle.ToggleStart, 1, "Start");
            AddToggleValue(ParameterToggle.ToggleYes, 0, "No");
            AddToggleValue(ParameterToggle.ToggleYes, 1, "Yes");
            AddToggleValue(ParameterToggle.ToggleAlarmState, 0, "Clear");
            AddToggleValue(ParameterToggle.ToggleAlarmState, 1, "Inactive");
            AddToggleValue(ParameterToggle.ToggleAlarmState, 2, "Active");
            AddToggleValue(ParameterToggle.ToggleAlarmState, 3, "Set");
            AddToggleValue(ParameterToggle.ToggleAlarmSeverity, 0, "None");
            AddToggleValue(ParameterToggle.ToggleAlarmSeverity, 1, "Log");
            AddToggleValue(ParameterToggle.ToggleAlarmSeverity, 2, "Event");
            AddToggleValue(ParameterToggle.ToggleAlarmSeverity, 3, "Info");
            AddToggleValue(ParameterToggle.ToggleAlarmSeverity, 4, "Warning");
            AddToggleValue(ParameterToggle.ToggleAlarmSeverity, 5, "Critical");
            AddToggleValue(ParameterToggle.ToggleAlarmSeverity, 6, "Fault");
            // Keys are 0 to 7 plus the single bits 0x08, 0x10 and 0x20. A combined value such as
            // 0x18 (24) has no entry, so TryGetName returns false for it.
            AddToggleValue(ParameterToggle.ToggleAlarmSeverityBit, 0x00, "None");
            AddToggleValue(ParameterToggle.ToggleAlarmSeverityBit, 0x01, "Log");
            AddToggleValue(ParameterToggle.ToggleAlarmSeverityBit, 0x02, "Event");
            AddToggleValue(ParameterToggle.ToggleAlarmSeverityBit, 0x03, "Info");
            AddToggleValue(ParameterToggle.ToggleAlarmSeverityBit, 0x04, "");
            AddToggleValue(ParameterToggle.ToggleAlarmSeverityBit, 0x05, "");
            AddToggleValue(ParameterToggle.ToggleAlarmSeverityBit, 0x06, "");
            AddToggleValue(ParameterToggle.ToggleAlarmSeverityBit, 0x07, "");
            AddToggleValue(ParameterToggle.ToggleAlarmSeverityBit, 0x08, "Warning");
            AddToggleValue(ParameterToggle.ToggleAlarmSeverityBit, 0x10, "Critical");
            AddToggleValue(ParameterToggle.ToggleAlarmSeverityBit, 0x20, "Fault");
            AddToggleValue(ParameterToggle.ToggleAlarmReset, 0, "NA");
            AddToggleValue(ParameterToggle.ToggleAlarmReset, 1, "Auto");
            AddToggleValue(ParameterToggle.ToggleAlarmReset, 2, "Timer");
            AddToggleValue(ParameterToggle.ToggleAlarmReset, 3, "Extern");
            AddToggleValue(ParameterToggle.ToggleAlarmReset, 4, "Restart");
            AddToggleValue(ParameterToggle.ToggleMonState, 0, "Off");
            AddToggleValue(ParameterToggle.ToggleMonState, 1, "Run");
            AddToggleValue(ParameterToggle.ToggleMonState, 2, "Warning");
            AddToggleValue(ParameterToggle.ToggleMonState, 3, "Alarm");
            AddToggleValue(ParameterToggle.ToggleEnvZone, 0, "Inside");
            AddToggleValue(ParameterToggle.ToggleEnvZone, 1, "SucLowDisLow(1)");
            AddToggleValue(ParameterToggle.ToggleEnvZone, 2, "SucLow(2)");
            AddToggleValue(ParameterToggle.ToggleEnvZone, 3, "SucLowDisHigh(3)");
            AddToggleValue(ParameterToggle.ToggleEnvZone, 4, "DisHigh(4)");
            AddToggleValue(ParameterToggle.ToggleEnvZone, 5, "SucHighDisHigh(5)");
            AddToggleValue(ParameterToggle.ToggleEnvZone, 6, "SucHigh(6)");
            AddToggleValue(ParameterToggle.ToggleEnvZone, 7, "SucHighDisLow(7)");
            AddToggleValue(ParameterToggle.ToggleEnvZone, 8, "DisLow(8)");
        }

        /// <summary>
        /// Unlike TryGetName, a missing table or value becomes a CommunicationException; for
        /// example, ToggleSpeed with 4 throws.
        /// </summary>
        internal static string GetName(ParameterToggle format, double value)
        {
            string name;
            if (TryGetName(format, value, out name))
                return name;
            throw new CommunicationException("Unknown toggle value.");
        }

        /// <summary>
        /// A format with no table and a value with no entry both give false with name set to null,
        /// so callers need not check the table first.
        /// </summary>
        internal static bool TryGetName(ParameterToggle format, double value, out string name)
        {
            Dictionary<double, string> toggle;
            Toggles.TryGetValue(format, out toggle);
            if (toggle != null && toggle.TryGetValue(value, out name))
                return true;
            name = null;
            return false;
        }

        /// <summary>
        /// When the table exists, the label must match an entry ignoring case in the current
        /// culture: ToggleSpeed with "high" returns 2. If nothing matches, First throws
        /// InvalidOperationException, and numeric text such as "2" is not parsed here.
        /// </summary>
        internal static double GetNumber(ParameterToggle format, string value)
        {
            Dictionary<double, string> toggle;
            if (Toggles.TryGetValue(format, out toggle))
                return toggle.First(t => string.Equals(t.Value, value, StringComparison.CurrentCultureIgnoreCase)).Key;

            // Reached only for a byte cast to ParameterToggle with no table; for example,
            // (ParameterToggle)0x71 with "5" returns 5, and text that is not an integer gets the
            // FormatException below.
            int intvalue;
            if (int.TryParse(value, out intvalue))
                return intvalue;
            throw new FormatException(string.Format("Toggle format {0} does not exist", format.ToString()));
        }

        /// <summary>
        /// Creates a table on first use of a format. Adding a value that is already present throws
        /// instead of replacing its label.
        /// </summary>
        static void AddToggleValue(ParameterToggle format, double value, string name)
        {
            Dictionary<double, string> toggle;
            Toggles.TryGetValue(format, out toggle);
            if (toggle == null)
            {
                toggle = new Dictionary<double, string>();
                Toggles[format] = toggle;
            }
            if (toggle.ContainsKey(value))
                throw new ArgumentException(string.Format("Toggle '{0}' already contains value {1} - '{2}'.", format, value, name));
            toggle[value] = name;
        }
    }
    #endregion internal implementation

    public static class ParameterTypeExtension
    {
        /// <summary>
        /// Twelve types count as numbers and five do not. Any ParameterType missing from this
        /// switch throws, so a new member must also be added to IsUnsigned and GetSizeInBytes.
        /// </summary>
        public static bool IsNumber(this ParameterType type)
        {
            switch (type)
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
                    return true;

                case ParameterType.ObsoleteStr16:
                case ParameterType.Group:
                case ParameterType.Binary:
                case ParameterType.String:
                case ParameterType.None:
                    return false;

                default:
                    throw new InvalidOperationException("Datatype not known to this method");
            }
        }

        /// <summary>
        /// Only unsigned integer types return true, while Float32 and Float64 return false;
        /// non-numeric types also return false rather than throwing.
        /// </summary>
        public static bool IsUnsigned(this ParameterType type)
        {
            switch (type)
            {
                case ParameterType.UChar:
                case ParameterType.UShort:
                case ParameterType.ObsoleteUShort:
                case ParameterType.UInt:
                case ParameterType.ULong64:
                    return true;

                case ParameterType.Char:
                case ParameterType.Short:
                case ParameterType.ObsoleteShort:
                case ParameterType.Int:
                case ParameterType.Float32:
                case ParameterType.ObsoleteStr16:
                case ParameterType.Float64:
                case ParameterType.Long64:
                case ParameterType.Group:
                case ParameterType.Binary:
                case ParameterType.String:
                case ParameterType.None:
                    return false;

                default:
                    throw new InvalidOperationException("Datatype not known to this method");
            }
        }

        /// <summary>
        /// Fixed-width types give their width in bytes, so Float32 gives 4 and ObsoleteUShort gives
        /// 2. Variable-length and typeless kinds give null, and unknown values throw.
        /// </summary>
        public static int? GetSizeInBytes(this ParameterType type)
        {
            switch (type)
            {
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

                case ParameterType.ObsoleteStr16:
                case ParameterType.Group:
                case ParameterType.Binary:
                case ParameterType.String:
                case ParameterType.None:
                    return null;

                default:
                    throw new InvalidOperationException("Datatype not known to this method");
            }
        }
    }
}
