using System.Net;

namespace ObbeNia
{
  /// <summary>
  /// Adds support for SSID and password.
  /// </summary>
  public class TransportConfigWifi : TransportConfigTcp
  {
    /// <summary>
    /// SSID
    /// </summary>
    public string SSID { get; set; }

    /// <summary>
    /// Password for WiFi network.
    /// </summary>
    public string Password { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="TransportConfigWifi"/> class.
    /// </summary>
    public TransportConfigWifi()
    {}

    /// <summary>
    /// Initializes a new instance of the <see cref="TransportConfigWifi"/> class.
    /// </summary>
    /// <param name="ssid"></param>
    /// <param name="password"></param>
    /// <param name="endpoint"></param>
    /// <param name="name"></param>
    public TransportConfigWifi(string ssid, string password, IPEndPoint endpoint, string name = null)
      : base(endpoint, name)
    {
      // Both values are stored as given; the password is kept as plain text in the object.
      SSID = ssid;
      Password = password;
    }
  }
}
