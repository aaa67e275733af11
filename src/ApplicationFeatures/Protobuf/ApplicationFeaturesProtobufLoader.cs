using System.IO;

namespace ObbeNia.ApplicationFeatures.Protobuf
{
    /// <summary>
    /// Loads a device's application features file ("AppFeat", protobuf encoded).
    /// </summary>
    public static class ApplicationFeaturesProtobufLoader
    {
        /// <summary>
        /// Reads the file from the stream's position to its end.
        /// </summary>
        public static DeviceApplicationFeatures Load(Stream stream)
        {
            using (var data = new MemoryStream())
            {
                stream.CopyTo(data);
                return new DeviceApplicationFeatures(data.ToArray());
            }
        }
    }
}
