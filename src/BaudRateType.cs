namespace ObbeNia
{
    /// <summary>
    /// The serial baud rates; the name after "Baud" is the rate.
    /// </summary>
    public enum BaudRateType
    {
        Baud9600,
        Baud19200,
        Baud38400,
        Baud115200,
        Baud230400,
        Baud460800,
        Baud576000,
        Baud921600
    }
}
