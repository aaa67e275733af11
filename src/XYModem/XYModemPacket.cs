/*
 * Base class for transfer packets and the factory that turns received bytes into them. The first
 * received byte decides the packet type and its expected size: one byte for Eot, Ack, Nak or C,
 * two for Cancel, and 128 or 1024 data bytes plus FileBlock.GetOverhead for Soh or Stx blocks.
 * GetPacketSizeFromBytes reports that size, and CreatePacketObjectFromBytes hands the bytes to the
 * matching subclass constructor, which sets Valid. Each subclass names itself through
 * PacketTypeName, which also names its logger, and produces its outgoing bytes through GetBytes.
 */
namespace ObbeNia.XYModem
{
    using Microsoft.Extensions.Logging;
    using System.Collections.Generic;

    internal abstract class XYModemPacket
    {
        #region Construction

        internal XYModemPacket ()
        {
           // PacketTypeName is read here, before the derived constructor runs, so an override must
           // not depend on fields set there; Cancel returns a constant.
           log = Ixnemex.Common.Logging.ApplicationLogging.CreateLogger("Log.ObbeNia.XYModem." + PacketTypeName);
        }
        #endregion Construction
        #region Data Members

        protected readonly ILogger log;

        #endregion Data Members
        #region Packet Information

        internal abstract string PacketTypeName { get; }

        #endregion Packet Information
        #region Protocol Interface

        internal abstract byte [] GetBytes (XYModemFeatures features);

        internal bool Valid { get; set; }

        #endregion Protocol Interface
        #region Utilities

        /// <summary>
        /// Returns 0 for an empty list or an unknown first byte, so 0 means no known packet starts
        /// here.
        /// </summary>
        internal static int GetPacketSizeFromBytes (List<byte> bytes, XYModemFeatures features)
        {
            int packetSize;
            var packetType = GetPacketTypeInfoFromBytes (bytes, features, out packetSize);
            if(packetType == null)
            {
                packetSize = 0;
            }
            return packetSize;
        }

        /// <summary>
        /// Returns null for an empty list or an unknown first byte; it does not check that bytes
        /// already holds the full packet size, and each constructor checks what it gets, as Cancel
        /// does.
        /// </summary>
        internal static XYModemPacket CreatePacketObjectFromBytes (List<byte> bytes, XYModemFeatures features, bool initialBlock)
        {
            int packetSize;
            var packetType = GetPacketTypeInfoFromBytes (bytes, features, out packetSize);
            if(packetType != null && packetType.IsSubclassOf (typeof (XYModemPacket)))
            {
                if(packetType == typeof (Acknowledge))
                {
                    return new Acknowledge (bytes, features, initialBlock);
                }
                if(packetType == typeof (NotAcknowledge))
                {
                    return new NotAcknowledge (bytes, features, initialBlock);
                }
                if(packetType == typeof (FileBlock))
                {
                    return new FileBlock (bytes, features, initialBlock);
                }
                if(packetType == typeof (EndOfTransmission))
                {
                    return new EndOfTransmission (bytes, features, initialBlock);
                }
                if(packetType == typeof (Cancel))
                {
                    return new Cancel (bytes, features, initialBlock);
                }
            }
            return null;
        }

        /// <summary>
        /// Only the first byte is examined; Soh means a 128-byte data block and Stx a 1024-byte
        /// one, each plus FileBlock.GetOverhead(features), e.g. Soh with an overhead of 4 gives
        /// 132.
        /// </summary>
        private static System.Type GetPacketTypeInfoFromBytes (List<byte> bytes, XYModemFeatures features, out int packetSize)
        {
            System.Type packetType = null;
            packetSize = 0;
            if(bytes.Count >= 1)
            {
                switch(bytes [0])
                {
                    case Soh:
                        packetSize = 128 + FileBlock.GetOverhead (features);
                        packetType = typeof (FileBlock);
                        break;
                    case Stx:
                        packetSize = 1024 + FileBlock.GetOverhead (features);
                        packetType = typeof (FileBlock);
                        break;
                    case Eot:
                        packetSize = 1;
                        packetType = typeof (EndOfTransmission);
                        break;
                    case Ack:
                        packetSize = 1;
                        packetType = typeof (Acknowledge);
                        break;
                    case Nak:
                    // Both Nak and the letter C are read as NotAcknowledge packets.
                    case C:
                        packetSize = 1;
                        packetType = typeof (NotAcknowledge);
                        break;
                    case Can:
                        // Two bytes, matching the two CAN bytes the Cancel constructor checks.
                        packetSize = 2;
                        packetType = typeof (Cancel);
                        break;
                }
            }
            return packetType;
        }

        #endregion Utilities

        #region Protocol Contants

        /// <summary>
        /// C is the ASCII letter, 0x43, and GetPacketTypeInfoFromBytes handles it the same way as
        /// Nak.
        /// </summary>
        internal const byte
            Nul = 0x00,
            Soh = 0x01, // start of header
            Stx = 0x02, // start of text
            Eot = 0x04, // end of transmission
            Ack = 0x06,
            Bsp = 0x08, // backspace
            Nak = 0x15,
            Can = 0x18,
            Eof = 0x1a,
            C = (byte)'C';

        #endregion Protocol Constants
    }
}
