/*
 * Every public overload takes its byte count from the integer width and goes through the one ulong
 * encoder or the one ulong decoder. A ushort therefore always takes two bytes, which hold four
 * digits.
 */
namespace Ixnemex.Common.Utilities
{
    /// <summary>
    /// Packed BCD, two decimal digits a byte, least significant byte first (the order of
    /// BitConverter on the devices).
    /// </summary>
    public static class BcdBitConverter
    {
        public static byte[] GetBytes(byte value) => GetBytes(value, sizeof(byte));

        public static byte[] GetBytes(ushort value) => GetBytes(value, sizeof(ushort));

        public static byte[] GetBytes(uint value) => GetBytes(value, sizeof(uint));

        public static byte[] GetBytes(ulong value) => GetBytes(value, sizeof(ulong));

        public static byte ToUInt8(byte[] data, int index) => (byte)ToUInt64(data, index, sizeof(byte));

        public static ushort ToUInt16(byte[] data, int index) => (ushort)ToUInt64(data, index, sizeof(ushort));

        public static uint ToUInt32(byte[] data, int index) => (uint)ToUInt64(data, index, sizeof(uint));

        public static ulong ToUInt64(byte[] data, int index) => ToUInt64(data, index, sizeof(ulong));

        /// <summary>
        /// Digits that do not fit the size are dropped.
        /// </summary>
        private static byte[] GetBytes(ulong value, int size)
        {
            var bytes = new byte[size];
            for (int i = 0; i < size; i++)
            {
                // The units digit goes in the low nibble and the tens digit in the high one. For
                // ushort 1234, the first pass stores 0x34 and leaves 12, and the second pass
                // stores 0x12, giving {0x34, 0x12}.
                bytes[i] = (byte)(value % 10 | (value / 10 % 10) << 4);
                value /= 100;
            }
            return bytes;
        }

        private static ulong ToUInt64(byte[] data, int index, int size)
        {
            ulong value = 0;
            // Goes from the last byte, which holds the most significant digits, back to index. For
            // {0x34, 0x12} this gives 12, then 12*100+34 = 1234.
            for (int i = size - 1; i >= 0; i--)
            {
                var b = data[index + i];
                value = value * 100 + (ulong)(b >> 4) * 10 + (ulong)(b & 0x0F);
            }
            return value;
        }
    }
}
