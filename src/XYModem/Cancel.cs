/*
 * Represents the cancel packet: a received packet is valid when it begins with two CAN bytes,
 * while the packet sent is longer, with five CAN bytes followed by five backspaces.
 */
namespace ObbeNia.XYModem
{
    internal class Cancel : XYModemPacket
    {
        #region Packet Layout
        //
        // +---------+---------+
        // | CAN(18H)| CAN(18H)|
        // +---------+---------+
        //      1         1
        //

        #endregion Packet Layout

        #region Construction

        internal Cancel ()
        {
            // A packet built for sending is valid without input bytes.
            Valid = true;
        }

        internal Cancel (System.Collections.Generic.List<byte> bytes, XYModemFeatures features, bool initialBlock)
        {
            // Bytes after the first two are ignored, and features and initialBlock play no part in
            // the check.
            Valid = bytes != null &&
                    bytes.Count >= 2 &&
                    bytes [0] == Can &&
                    bytes [1] == Can;
        }

        #endregion Construction
        #region Packet Information

        internal override string PacketTypeName
        {
            get { return "Cancel"; }
        }

        #endregion Packet Information

        #region Protocol Interface

        internal override byte [] GetBytes (XYModemFeatures features)
        {
            // A received packet that failed the check returns null instead of bytes.
            if(!Valid) return null;
            // Five CAN bytes, more than the two the receiving side checks for, then five
            // backspaces.
            return new byte[] {Can, Can, Can, Can, Can, Bsp, Bsp, Bsp, Bsp, Bsp};
        }

        #endregion Protocol Interface
        #region Utilities
        public override string ToString ()
        {
            return "Cancel";
        }
        #endregion Utilities
    }
}
