using System.IO;

namespace ObbeNia
{
    /// <summary>
    /// A transport registered with TransportFactory.Add for configurations the factory does not know.
    /// </summary>
    public interface ICommunicationProvider
    {
        string Name { get; }

        /// <summary>
        /// The stream for the configuration, or null if this provider does not serve it.
        /// </summary>
        Stream CreatePort(ITransportConfig transportConfig);
    }
}
