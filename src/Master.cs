namespace ObbeNia
{
    /// <summary>
    ///     Represents a master on the network.
    /// </summary>
    public abstract class Master
    {
    }
}
