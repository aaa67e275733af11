/*
 * Defines a CommunicationException subtype for deprecated firmware; each of its three constructors
 * passes its arguments unchanged to the matching base constructor.
 */
namespace ObbeNia
{
  /// <summary>
  /// Firmware is deprecated.
  /// </summary>
  public class UnsupportedFirmwareException : CommunicationException
  {
    #region Constructors.

    public UnsupportedFirmwareException() : base() { }
    public UnsupportedFirmwareException(string message) : base(message) { }
    public UnsupportedFirmwareException(string message, System.Exception innerException) : base(message, innerException) { }

    #endregion
  }
}
