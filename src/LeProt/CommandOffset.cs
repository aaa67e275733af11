namespace ObbeNia.LeProt
{
    /// <summary>
    /// Command of a Command telegram, sent in its offset byte.
    /// </summary>
    public enum CommandOffset : byte
    {
        /// <summary>
        /// Switches the line speed; the data byte is the speed step (see LaBussProtocol.SpeedSteps).
        /// </summary>
        ChangeBaudrate = 1
    }
}
