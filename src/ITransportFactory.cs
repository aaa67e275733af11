using System.IO;

namespace ObbeNia
{
    /// <summary>
    /// Creates the unopened stream of a transport from its configuration.
    /// </summary>
    public interface ITransportFactory
    {
        Stream CreatePort(ITransportConfig transportConfig);
    }
}
