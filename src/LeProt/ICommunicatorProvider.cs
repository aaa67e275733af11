namespace ObbeNia.LeProt
{
    /// <summary>
    /// Creates LeProt communicators for transport configurations that LeProtBaseCommunicator does not
    /// serve itself; registered with LeProtBaseCommunicator.Add.
    /// </summary>
    public interface ICommunicatorProvider
    {
        /// <summary>
        /// Providers are unique by name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The communicator for the configuration, or null if this provider does not serve it.
        /// </summary>
        Communicator CreateCommunicator(ITransportConfig transportConfig);
    }
}
