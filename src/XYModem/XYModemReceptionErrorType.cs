namespace ObbeNia.XYModem
{
    /// <summary>
    /// Why a file reception failed.
    /// </summary>
    public enum XYModemReceptionErrorType
    {
        /// <summary>
        /// The reason is not known.
        /// </summary>
        Unknown,

        /// <summary>
        /// Too many timeouts waiting for the sender.
        /// </summary>
        Timeout,

        /// <summary>
        /// Too many packets with errors.
        /// </summary>
        InvalidPacket,

        /// <summary>
        /// Neither the sender nor the caller gave a file name.
        /// </summary>
        NoFileName,

        /// <summary>
        /// The received file could not be written.
        /// </summary>
        FileWriteError,

        /// <summary>
        /// Cancelled here by CancelTransfer.
        /// </summary>
        CancelLocal,

        /// <summary>
        /// Cancelled by the sender.
        /// </summary>
        CancelRemote
    }
}
