using Ixnemex.Core.Data;

namespace ObbeNia
{
    /// <summary>
    /// A device that wraps another device.
    /// </summary>
    public interface IDeviceDecorator
    {
        IDevice DecoratedDevice { get; }
    }
}
