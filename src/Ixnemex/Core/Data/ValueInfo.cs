using System;
using System.Globalization;

namespace Ixnemex.Core.Data
{
    /// <summary>
    /// Describes one value of a device: its id, the type of its content and its size in bytes.
    /// </summary>
    public abstract class ValueInfo
    {
        protected ValueInfo(string id, Type contentType, int size = 0)
        {
            Id = id;
            ContentType = contentType;
            Size = size;
        }

        public string Id { get; }

        public Type ContentType { get; }

        public int Size { get; }

        /// <summary>
        /// Converts invariant-culture text to the content type.
        /// </summary>
        public virtual object ParseContent(string stringValue)
        {
            return Convert.ChangeType(stringValue, ContentType, CultureInfo.InvariantCulture);
        }

        public virtual bool ContentEquals(object content, object other)
        {
            return Equals(content, other);
        }

        /// <summary>
        /// Invariant-culture text of the content; null gives an empty string.
        /// </summary>
        public virtual string ContentToString(object content)
        {
            return Convert.ToString(content, CultureInfo.InvariantCulture);
        }
    }
}
