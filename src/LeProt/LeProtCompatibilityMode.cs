namespace ObbeNia.LeProt
{
    /// <summary>
    /// Selects the frame sizes used with a device: how many value bytes a GetRaw may ask for and how
    /// large a file part is.
    /// </summary>
    public enum LeProtCompatibilityMode
    {
        /// <summary>
        /// The full 241-byte buffer, or the extended length the device reports.
        /// </summary>
        None,

        /// <summary>
        /// 240 bytes, for devices that fail with a full buffer.
        /// </summary>
        CsvhBufferBug,

        /// <summary>
        /// The small 70-byte buffer.
        /// </summary>
        Cim5SmallBuffer,

        /// <summary>
        /// The length set in LeProtMaster.CustomFumoLength.
        /// </summary>
        Custom,

        /// <summary>
        /// The extended length the device reports in its soft features.
        /// </summary>
        LeProtExtLength
    }
}
