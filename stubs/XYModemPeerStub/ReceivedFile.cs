// Part of the stand-in for the remote X/YMODEM end: one file as the peer received it.
namespace XYModemPeerStub
{
    /// <summary>
    /// A file received by XYModemPeer.
    /// </summary>
    public sealed class ReceivedFile
    {
        public ReceivedFile(string name, long? size, byte[] data)
        {
            Name = name;
            Size = size;
            Data = data;
        }

        /// <summary>
        /// Name from YMODEM's block 0; null by XMODEM.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Size from YMODEM's block 0; null by XMODEM or when the sender gave none.
        /// </summary>
        public long? Size { get; }

        /// <summary>
        /// The data: cut to Size when known, else with the padding of the last block.
        /// </summary>
        public byte[] Data { get; }
    }
}
