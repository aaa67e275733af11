namespace ObbeNia.ApplicationFeatures
{
    /// <summary>
    /// The application features a device reports.
    /// </summary>
    public interface IDeviceApplicationFeatures
    {
    }
}
