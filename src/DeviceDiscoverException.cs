using System;

namespace ObbeNia
{
    ///<summary>
    ///     Exception thrown when something went wrong in the discovery process of Ixnemex devices.
    ///</summary>
    public class DeviceDiscoverException : Exception
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="DeviceDiscoverException" /> class.
        /// </summary>
        public DeviceDiscoverException()
        {
        }
    }
}
