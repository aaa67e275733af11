namespace ObbeNia.ApplicationFeatures
{
    /// <summary>
    /// The application features of a device, as the bytes of its features file; null when it has none.
    /// </summary>
    public class DeviceApplicationFeatures : IDeviceApplicationFeatures
    {
        public DeviceApplicationFeatures(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }
}
