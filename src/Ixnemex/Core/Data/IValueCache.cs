namespace Ixnemex.Core.Data
{
    /// <summary>
    /// A device's store of the last values read, handed to an update strategy without its value type.
    /// </summary>
    public interface IValueCache
    {
    }
}
