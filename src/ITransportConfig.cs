namespace ObbeNia
{
    /// <summary>
    /// The configuration of a transport: the port it opens and what the transport needs beside it.
    /// </summary>
    public interface ITransportConfig
    {
        string Port { get; set; }
    }
}
