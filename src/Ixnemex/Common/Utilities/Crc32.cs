using System.IO;

namespace Ixnemex.Common.Utilities
{
    /// <summary>
    /// The standard CRC-32 (IEEE 802.3), as System.IO.Hashing computes it.
    /// </summary>
    public static class Crc32
    {
        /// <summary>
        /// The CRC of the stream from its position to its end.
        /// </summary>
        public static uint ComputeCrc32(Stream stream)
        {
            var crc = new System.IO.Hashing.Crc32();
            crc.Append(stream);
            return crc.GetCurrentHashAsUInt32();
        }
    }
}
