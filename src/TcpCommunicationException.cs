using System;

namespace ObbeNia
{
    /// <summary>
    ///     Exception thrown when something went wrong with the communication with the Ixnemex device using Tcp.
    /// </summary>
    public class TcpCommunicationException : Exception
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="TcpCommunicationException" /> class.
        /// </summary>
        public TcpCommunicationException()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="TcpCommunicationException" /> class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        public TcpCommunicationException(string message)
            : base(message)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="TcpCommunicationException" /> class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        public TcpCommunicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
