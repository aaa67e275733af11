using System;

namespace ObbeNia
{
    /// <summary>
    ///     This exception is thrown when attempting to communicate with a device protected by a password.
    /// </summary>
    public class CommunicationPasswordException : CommunicationException
    {
        /// <summary>
        /// Set by whoever throws the exception, so the catching code can tell which kind of
        /// password protection was met. The exception itself never reads it.
        /// </summary>
        public bool TLSPSK { get; set; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="CommunicationPasswordException" /> class.
        /// </summary>
        public CommunicationPasswordException()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="CommunicationPasswordException" /> class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        public CommunicationPasswordException(string message)
            : base(message)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="CommunicationPasswordException" /> class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        public CommunicationPasswordException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
