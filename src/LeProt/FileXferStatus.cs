namespace ObbeNia.LeProt
{
    /// <summary>
    /// Status byte a device answers a file transfer request with.
    /// </summary>
    public enum FileXferStatus
    {
        OK = 0,

        /// <summary>
        /// The device holds no file of the name asked for.
        /// </summary>
        NotFound = 1
    }
}
