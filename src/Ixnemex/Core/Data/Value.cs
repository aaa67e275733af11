using System;
using System.Globalization;
using System.Text;
using Ixnemex.Common.Extensions;

namespace Ixnemex.Core.Data
{
    /// <summary>
    /// One value of a device: its ValueInfo, its content and when it was read. Subclasses give
    /// the device's own byte encoding; the base class encodes the content as text.
    /// </summary>
    public class Value
    {
        public Value(ValueInfo information) : this(information, null)
        {
        }

        public Value(ValueInfo information, object content)
        {
            Information = information;
            Content = content;
        }

        public ValueInfo Information { get; }

        public object Content { get; set; }

        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// The content as a number, or null when it is not set or is not a number.
        /// </summary>
        public double? ToDouble()
        {
            try
            {
                return Content == null ? (double?)null : Convert.ToDouble(Content, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return null;
            }
        }

        public virtual byte[] Encode()
        {
            return StringToBytes(ToString());
        }

        public virtual void Decode(byte[] data)
        {
            Parse(BytesToString(data));
        }

        public virtual void Parse(string stringValue)
        {
            Content = Information.ParseContent(stringValue);
        }

        public virtual bool ContentEquals(object other)
        {
            return Information.ContentEquals(Content, other);
        }

        public override string ToString()
        {
            return Information.ContentToString(Content);
        }

        /// <summary>
        /// UTF-8 bytes of the text, without a terminator.
        /// </summary>
        protected static byte[] StringToBytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// The text before the first NUL, so padding after it is dropped.
        /// </summary>
        protected static string BytesToString(byte[] data)
        {
            return data.BytesToString();
        }
    }
}
