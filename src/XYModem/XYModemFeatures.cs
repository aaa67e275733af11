namespace ObbeNia.XYModem
{
    using System;

    /// <summary>
    /// Protocol features of an XModem/YModem transfer; plain XModem has none of them.
    /// </summary>
    [Flags]
    public enum XYModemFeatures
    {
        /// <summary>
        /// CRC-16 instead of the one-byte checksum.
        /// </summary>
        Crc = 0x0001,

        /// <summary>
        /// Data blocks of 1024 bytes instead of 128.
        /// </summary>
        OneKiloBlocks = 0x0002,

        /// <summary>
        /// YModem block 0 with the file name and size.
        /// </summary>
        FileInfoBlock = 0x0004
    }
}
