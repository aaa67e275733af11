/*
 * Helpers for text in fixed-length byte buffers: decoding keeps only the text before the first
 * zero byte, trimmed, and encoding truncates and zero-pads to exactly the requested length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObbeNia.LeProt
{
    internal static class LeProtExtensions
    {
        public static string ConvertToString(this byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes).Split(new char[] { '\0' })?[0].Trim();
        }

        public static IEnumerable<byte> ConvertToByteArray(this string value, int length, bool zeroTerminated = true)
        {
            // With termination one slot stays reserved for a zero: "abcdef" at length 4 gives a,
            // b, c, 0.
            int charCount = Math.Min(value.Length, zeroTerminated ? length - 1 : length);

            foreach (byte b in value.Take(charCount).Select(c => (byte)c))
            {
                yield return b;
            }
            foreach (byte b in Enumerable.Repeat<byte>(0, length - charCount))
            {
                yield return b;
            }
        }
    }
}
