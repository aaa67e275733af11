using System;

namespace ObbeNia
{
    /// <summary>
    ///     Response timeout event argument.
    /// </summary>
    public class ResponseTimeoutEventArgs : EventArgs
    {
        /// <summary>
        ///     Address of the device involved in the response timeout.
        /// </summary>
        public int Address { get; private set; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="ResponseTimeoutEventArgs"/> class.
        /// </summary>
        /// <param name="address">Address.</param>
        public ResponseTimeoutEventArgs(int address)
        {
            // Set only here, so the address stays fixed once the args are created.
            Address = address;
        }
    }
}
