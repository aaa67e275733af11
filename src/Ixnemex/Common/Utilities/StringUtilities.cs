using System.Collections.Generic;
using System.Linq;

namespace Ixnemex.Common.Utilities
{
    /// <summary>
    /// Text helpers for logging.
    /// </summary>
    public static class StringUtilities
    {
        /// <summary>
        /// A hex dump of the bytes, bytesPerLine a line, each line starting with indent.
        /// </summary>
        public static IEnumerable<string> FormatBytes(this IEnumerable<byte> data, string indent, int bytesPerLine = 16)
        {
            var bytes = data.ToArray();
            for (int i = 0; i < bytes.Length; i += bytesPerLine)
            {
                yield return indent + string.Join(" ", bytes.Skip(i).Take(bytesPerLine).Select(b => b.ToString("X2")));
            }
        }
    }
}
