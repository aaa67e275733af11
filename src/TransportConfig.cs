namespace ObbeNia
{
    /// <summary>
    /// Port starts as an empty string rather than null, so readers can test it for length without a
    /// null check.
    /// </summary>
    public abstract class TransportConfig : ITransportConfig
    {
        /// <summary>
        ///     Windows: (see the serial port names with "MODE" on the command line)
        ///         COM1         // Port 1
        ///
        ///     Apple (MacBook/iPad)
        ///         /dev/cu.*    // Only devices, applications should use /dev/cu.*
        ///
        ///         /dev/cu.MODEM
        ///         /dev/cu.Bluetooth-PDA-Sync
        ///         /dev/cu.KeySerial1
        ///
        ///     Linux:
        ///         /dev/ttyS0
        ///         /dev/ttyS1
        ///         /dev/ttyS2
        ///         /dev/ttyS3
        ///
        ///     Android:
        ///         /dev/ttyS0
        ///         /dev/ttyS1
        ///         /dev/ttyS2
        ///         /dev/ttyS3
        /// </summary>
        public string Port { get; set; } = string.Empty;

        /// <summary>
        ///     Whether to reconnect after a Firmware Upgrade has completed successfully
        ///     
        ///     <seealso cref="MiroTra.ProtocolLdc131.FirmwareUpgrade"/>
        /// </summary>
        public bool ReconnectAfterFWUpgrade { get; set; } = false;

        /// <summary>
        ///     Constructor
        /// </summary>
        protected TransportConfig ()
        {
        }
    }
}
