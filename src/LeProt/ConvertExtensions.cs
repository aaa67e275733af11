using System;

namespace ObbeNia.LeProt
{
    public static class ConvertExtensions
    {
        /// <summary>
        /// Gives the bits with no leading zeros, e.g. 5 gives "101". 0 gives an empty string, and a
        /// negative value all 32 bits.
        /// </summary>
        public static string ConvertToBinary(this int value)
        {
            var result = new char[32];
            var count = 0;
            for (; value != 0; value >>>= 1)
            {
                result[count++] = ((value & 1) == 1 ? '1' : '0');
            }
            Array.Reverse(result, 0, count);
            // Trim drops the unused tail of the 32-char buffer.
            return new string(result).Trim('\0');
        }
    }
}
