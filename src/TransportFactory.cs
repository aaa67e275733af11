using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObbeNia.IO;

namespace ObbeNia
{
  /// <summary>
  /// Instantiate underlaying transport layers from a configuration.
  /// </summary>
  public class TransportFactory : ITransportFactory
  {
    /// <summary>
    /// Shared by all factory instances; the list is not synchronised for concurrent Add.
    /// </summary>
    private static List<ICommunicationProvider> _providers = new List<ICommunicationProvider>();

    /// <summary>
    /// Adds a new transport port create.
    /// </summary>
    /// <param name="provider">A custom communication provider.</param>
    public static void Add(ICommunicationProvider provider)
    {
      // The first provider registered under a name wins; later duplicates are silently ignored.
      if (!_providers.Any(p => p.Name == provider.Name))
      {
        _providers.Add(provider);
      }
    }


    /// <summary>
    /// Creates the stream for the given transport configuration.
    /// </summary>
    /// <param name="transportConfig">The transport configuration.</param>
    /// <returns>The stream, or null if no provider supports the configuration.</returns>
    public static Stream CreatePort(ITransportConfig transportConfig)
    {
      Stream port = null;

      switch (transportConfig)
      {
        // Order matters: TransportConfigWifi derives from TransportConfigTcp, so it is handled by
        // the TCP case and never reaches custom providers.
        case TransportConfigCom serialConfig:

          port = new SerialStream(serialConfig);
          break;

        case TransportConfigTcp tcpIpConfig:
          port = new TcpIpStream(tcpIpConfig);
          break;
        default:
          // Providers are tried in registration order; the first non-null stream is used,
          // otherwise the result stays null.
          foreach (var provider in _providers)
          {
            port = provider.CreatePort(transportConfig);
            if (port != null) break;
          }
          break;
      }
      return port;
    }

    /// <summary>
    /// Explicit interface member so instances can be injected while the static method stays usable
    /// directly.
    /// </summary>
    Stream ITransportFactory.CreatePort(ITransportConfig transportConfig)
    {
      return CreatePort(transportConfig);
    }
  }
}
