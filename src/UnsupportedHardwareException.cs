namespace ObbeNia
{
  /// <summary>
  /// Hardware does not match expected.
  /// </summary>
  public class UnsupportedHardwareException : CommunicationException
  {
    /// <summary>
    /// The expected device identifier.
    /// </summary>
    public string ExpectedIdentifier { get; }

    /// <summary>
    /// The found device identifier.
    /// </summary>
    public string FoundIdentifier { get; }

    #region Constructors.

    public UnsupportedHardwareException(string message) : base(message) { }
    public UnsupportedHardwareException(string message, System.Exception innerException) : base(message, innerException) { }
    /// <summary>
    /// Carries both identifiers so callers can report the mismatch; the shorter constructors leave
    /// them null.
    /// </summary>
    public UnsupportedHardwareException(string message, string expectedIdentifier, string foundIdentifier, System.Exception innerException = null)
      : base(message, innerException)
    {
      FoundIdentifier = foundIdentifier;
      ExpectedIdentifier = expectedIdentifier;
    }

    #endregion
  }
}
