using System;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;
using Ixnemex.Core.Data;

namespace ObbeNia
{
    /// <summary>
    ///     This is the actual implementation of all the low level communication needed to communicate with the Ixnemex
    ///     products.
    /// </summary>
    public abstract class Communicator
    {
        /// <summary>
        ///     Gets whether the IConnection is open.
        /// </summary>
        public abstract bool IsOpen { get; }

        /// <summary>
        ///     Gets or sets the timeout (in milliseconds) before a response to a request is considered timed out.
        /// </summary>
        public abstract Int32 ResponseTimeout { get; set; }

        /// <summary>
        ///     Asynchronous version of Open.
        /// </summary>
        /// <param name="port">Port name of the serial port where the converter is attached. Example "COM1" or "/dev/ttys011".</param>
        /// <param name="token"></param>
        /// <returns></returns>
        public abstract Task OpenAsync(String port, CancellationToken token);

        /// <summary>
        ///     Creates a Device object representing a device at address
        /// </summary>
        /// <param name="address">Device address.</param>
        /// <param name="valueInfos">Value infos</param>
        /// <returns></returns>
        public abstract Device CreateDevice (int address, ValueInfo[] valueInfos);

        /// <summary>
        ///     Closes the communication with a specific device.
        /// </summary>
        public abstract void Close(IDevice device);

        /// <summary>
        ///     Closes the communication with the connected device.
        /// </summary>
        public abstract void Close();

        // Property to check if we should use a fake Ixnemex
        protected bool IsFake
        {
            // The setting is read again on every access, so a change to the app config that
            // ConfigurationManager picks up takes effect without a restart.
            get
            {
                string turnOn = ConfigurationManager.AppSettings["FakeModbus"];
                // Only the text "true", in any letter case, turns this on. A missing key or any
                // other value means false.
                if (turnOn != null && turnOn.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        ///     Opens the connection to the device at port.
        /// </summary>
        /// <param name="port">Port name.</param>
        /// <param name="token">Token</param>
        public void Open(String port, CancellationToken token = default)
        {
            // This blocks the calling thread until the open finishes. A failure comes out wrapped
            // in an AggregateException, not as the original exception.
            OpenAsync(port, token).Wait();
        }

        /// <summary>
        ///     Creates a Device object representing a device at address
        /// </summary>
        /// <param name="address">Device address.</param>
        /// <returns></returns>
        public Device CreateDevice(int address)
        {
            // A null valueInfos is passed through, and the concrete communicator decides what that
            // means.
            return CreateDevice(address, null);
        }

        /// <summary>
        ///     Create device
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public Device CreateDevice(string address)
        {
            // A non-numeric address gives null rather than an exception, so callers must check the
            // result.
            if (int.TryParse(address, out int addressValue))
            {
                return CreateDevice(addressValue, null);
            }

            return null;
        }
    }
}
