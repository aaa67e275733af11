namespace ObbeNia
{
  /// <summary>
  /// Stub transport configuration.
  /// </summary>
  public class TransportConfigStub : TransportConfig
  {
    public override string ToString()
    {
      // A null Port yields just ":STUB".
      return Port + ":STUB";
    }
  }
}
