namespace ObbeNia.XYModem
{
    /// <summary>
    /// How a file transmission ended.
    /// </summary>
    public enum XYModemTransmissionErrorType
    {
        /// <summary>
        /// No error.
        /// </summary>
        Ok,

        /// <summary>
        /// The receiver did not answer in time.
        /// </summary>
        Timeout,

        /// <summary>
        /// The file to send could not be read.
        /// </summary>
        FileReadError,

        /// <summary>
        /// Cancelled here by CancelTransfer.
        /// </summary>
        CancelLocal,

        /// <summary>
        /// Cancelled by the receiver.
        /// </summary>
        CancelRemote
    }
}
