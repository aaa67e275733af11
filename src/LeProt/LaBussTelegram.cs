namespace ObbeNia.LeProt
{
    /// <summary>
    /// Telegram type of a La-Buss frame, sent in the high nibble of data info 1. Call is 0, so an
    /// acknowledge (type call, no offset, no data) is a frame whose info and length bytes are all zero.
    /// </summary>
    public enum LaBussTelegram : byte
    {
        Call = 0,
        SwId = 1,
        UnitId = 2,
        Command = 3,
        Fumogram = 4,
        Log = 5,
        FileXfer = 6
    }
}
