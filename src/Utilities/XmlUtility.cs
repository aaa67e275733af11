/*
 * Extension methods that read a named child of an XElement and convert its text to a value. Each
 * parser takes the first child with that name. If the child is missing and mandatory,
 * MissingElement throws an XmlException; if its text fails to convert, InvalidValue throws one
 * whose message names the value, parent and child. A missing optional child gives a default:
 * false, 0 or null. ParseUShort, ParseInt and ParseString have no mandatory flag and always
 * require the child.
 */
namespace ObbeNia.Utilities
{
    using System;
    using System.Globalization;
    using System.Xml;
    using System.Xml.Linq;

    internal static class XmlUtility
    {
        #region Properties
        /// <summary>
        /// Unlike the parsers, an empty child counts as absent here, so &lt;Name&gt;&lt;/Name&gt;
        /// gives false and nothing throws.
        /// </summary>
        internal static bool Exist(this XElement parentElement, string childName)
        {
            var childElement = parentElement.Element(childName);
            if (childElement == null || String.IsNullOrEmpty(childElement.Value)) return false;
            return true;
        }
        /// <summary>
        /// Only "1" or "true", ignoring case, gives true, and "0" or "false" false. Any other value
        /// throws.
        /// </summary>
        internal static bool ParseBool(this XElement parentElement, string childName, bool mandatory = true)
        {
            bool value = false;
            var childElement = parentElement.Element(childName);
            // An empty child is not treated as missing; its empty text fails both tests and throws
            // through InvalidValue.
            if (childElement != null)
            {
                if (string.Compare(childElement.Value, "1", StringComparison.InvariantCultureIgnoreCase) == 0 || 
                    string.Compare(childElement.Value, "true", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    value = true;
                }
                else if (string.Compare(childElement.Value, "0", StringComparison.InvariantCultureIgnoreCase) != 0 &&
                    string.Compare(childElement.Value, "false", StringComparison.InvariantCultureIgnoreCase) != 0)
                    InvalidValue(childElement.Value, parentElement.Name, childElement.Name);
            }
            else if (mandatory) MissingElement(childName, parentElement.Name);
            else value = false;
            return value;
        }

        internal static byte ParseByte(this XElement parentElement, string childName, bool mandatory = true)
        {
            byte value = 0;
            var childElement = parentElement.Element(childName);
            if (childElement != null)
            {
                // byte.TryParse uses the current culture and accepts only 0 to 255, so "256" or
                // "-1" fails and throws.
                if (!byte.TryParse(childElement.Value, out value)) InvalidValue(childElement.Value, parentElement.Name, childElement.Name);
            }
            else if (mandatory) MissingElement(childName, parentElement.Name);
            return value;
        }

        internal static ushort ParseUShort(this XElement parentElement, string childName)
        {
            ushort value = 0;
            var childElement = parentElement.Element(childName);
            if (childElement != null)
            {
                // Accepts 0 to 65535; empty text fails and throws.
                if (!ushort.TryParse(childElement.Value, out value)) InvalidValue(childElement.Value, parentElement.Name, childElement.Name);
            }
            else MissingElement(childName, parentElement.Name);
            return value;
        }

        internal static double? ParseDouble(this XElement parentElement, string childName, bool mandatory = true)
        {
            double? value = null;
            var childElement = parentElement.Element(childName);
            if (childElement != null)
            {
                var tempValue = 0.00;
                // NumberStyles.Any with the invariant culture accepts a period as the decimal
                // point, exponents and thousands separators, so "1,000.5" parses to 1000.5.
                if (double.TryParse(childElement.Value, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out tempValue))
                {
                    value = tempValue;
                }
                else InvalidValue(childElement.Value, parentElement.Name, childElement.Name);
            }
            else if (mandatory) MissingElement(childName, parentElement.Name);
            return value;
        }

        internal static int ParseInt(this XElement parentElement, string childName)
        {
            int value = 0;
            var childElement = parentElement.Element(childName);
            if (childElement != null)
            {
                if (!int.TryParse(childElement.Value, out value)) InvalidValue(childElement.Value, parentElement.Name, childElement.Name);
            }
            else MissingElement(childName, parentElement.Name);
            return value;
        }

        internal static uint? ParseUInt(this XElement parentElement, string childName, bool mandatory)
        {
            // Null rather than 0 for a missing optional child, so callers can tell it apart from a
            // written 0.
            uint? value = null;
            var childElement = parentElement.Element(childName);
            if (childElement != null)
            {
                uint tempValue;
                // Negative numbers fail TryParse and throw.
                if (uint.TryParse(childElement.Value, out tempValue)) value = tempValue;
                else InvalidValue(childElement.Value, parentElement.Name, childElement.Name);
            }
            else if (mandatory) MissingElement(childName, parentElement.Name);
            return value;
        }

        internal static string ParseString(this XElement parentElement, string childName)
        {
            var value = string.Empty;
            var childElement = parentElement.Element(childName);
            // Value joins the text of all descendant text nodes, and an empty element gives an
            // empty string without error.
            if (childElement != null) value = childElement.Value;
            else MissingElement(childName, parentElement.Name);
            return value;
        }
        #endregion Properties
        #region Utilities
        /// <summary>
        /// Always throws an XmlException, so the parse methods never reach their return after
        /// calling it.
        /// </summary>
        internal static void InvalidValue(string value, XName parentName, XName childName)
        {
            throw new XmlException(string.Format("Value '{0}' is invalid for <{1}><{2}>", value, parentName.ToString(), childName.ToString()));
        }
        /// <summary>
        /// Takes the child name first, the reverse of InvalidValue's parent-then-child order, so
        /// argument order matters at each call.
        /// </summary>
        internal static void MissingElement(XName childName, XName parentName)
        {
            throw new XmlException(string.Format("Missing mandatory element <{0}> in <{1}>", childName.ToString(), parentName.ToString()));
        }
        #endregion Utilities
    }
}
