using System;

namespace ObbeNia
{
    ///<summary>
    ///     Exception thrown when something went wrong with the communication with the Ixnemex device.
    ///</summary>
    public class CommunicationException : Exception
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="CommunicationException" /> class.
        /// </summary>
        public CommunicationException()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="CommunicationException" /> class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        public CommunicationException(string message)
            : base(message)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="CommunicationException" /> class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        public CommunicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
