namespace Ixnemex.Common.Utilities
{
    /// <summary>
    /// ASCII control characters used by the line protocols.
    /// </summary>
    public static class AsciiCodes
    {
        public const byte SOH = 0x01;
        public const byte STX = 0x02;
        public const byte EOT = 0x04;
        public const byte Ack = 0x06;
        public const byte Nak = 0x15;

        /// <summary>
        /// 'C', with which an XMODEM receiver asks for CRC-16 instead of the checksum.
        /// </summary>
        public const byte CCRC = 0x43;
    }
}
