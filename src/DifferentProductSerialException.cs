using System;

namespace ObbeNia
{
    /// <summary>
    ///     This exception is thrown when connecting to an device that not using the specific serial number.
    /// </summary>
    public class DifferentProductSerialException : CommunicationException
    {
        /// <summary>
        /// The action is supplied by the code that throws, so a handler can stop the connect that
        /// raised this exception.
        /// </summary>
        private Action _cancelConnect;

        /// <summary>
        ///     Initializes a new instance of the <see cref="DifferentProductSerialException" /> class.
        /// </summary>
        /// <param name="cancelConnect"></param>
        public DifferentProductSerialException(Action cancelConnect)
        {
            _cancelConnect = cancelConnect;
        }

        public void CancelConnection()
        {
            // Does nothing when no action was given.
            _cancelConnect?.Invoke();
        }
    }
}
