using System;
using System.Globalization;
using System.Net;

namespace ObbeNia
{
  /// <summary>
  /// Description of TransportConfigTcp.
  /// </summary>
  public class TransportConfigTcp : TransportConfig
  {
    public IPEndPoint EndPoint { get; private set; }
    
    public string Name { get; set; }

    /// <summary>
    /// Receive timeout
    /// </summary>
    public int ReceiveTimeout { get; set; } = 1000;

    /// <summary>
    /// Send timeout
    /// </summary>
    public int SendTimeout { get; set; } = 1000;

    /// <summary>
    /// Initializes a new instance of the <see cref="TransportConfigTcp"/> class.
    /// </summary>
    public TransportConfigTcp()
    {}

    /// <summary>
    /// Initializes a new instance of the <see cref="TransportConfigTcp"/> class.
    /// </summary>
    /// <param name="endpoint">The endpoint of the client.</param>
    /// <param name="name">The name of the transport layer.</param>
    public TransportConfigTcp(IPEndPoint endpoint, string name = null)
    {
      EndPoint = endpoint;
      // Port holds the endpoint text so the base configuration has an identifier.
      Port = endpoint.ToString();
      Name = name;
    }

    /// <summary>
    /// Creates an IPEndPoint from an endpoint string.
    /// </summary>
    /// <param name="endPoint"></param>
    /// <returns></returns>
    public static IPEndPoint CreateIPEndPoint(string endPoint)
    {
      // Splitting on ':' rejects IPv6 addresses, which contain several colons.
      string[] ep = endPoint.Split(':');
      if (ep.Length != 2) throw new FormatException("Invalid endpoint format");
      if (!IPAddress.TryParse(ep[0], out IPAddress ip)) throw new FormatException("Invalid ip-adress");
      // NumberStyles.None refuses signs and whitespace; an out-of-range value such as 70000 passes
      // parsing but makes the IPEndPoint constructor throw.
      if (!int.TryParse(ep[1], NumberStyles.None, NumberFormatInfo.CurrentInfo, out int port)) throw new FormatException("Invalid port");
      return new IPEndPoint(ip, port);
    }

    /// <summary>
    /// Name or EndPoint string
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      // The parameterless constructor leaves EndPoint null, so without a Name this is empty.
      return string.Concat(Name ?? EndPoint?.ToString());
    }
  }
}
