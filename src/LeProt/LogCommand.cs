namespace ObbeNia.LeProt
{
    /// <summary>
    /// Data log command, sent in the offset byte of a Log telegram. First, Next and Range are the
    /// names the master uses for ReadFirst, ReadNext and ReadSame.
    /// </summary>
    public enum LogCommand : byte
    {
        ReadFirst = 1,
        ReadNext = 2,
        ReadSame = 3,
        Config = 4,
        ClearLog = 5,
        Status = 6,
        First = ReadFirst,
        Next = ReadNext,
        Range = ReadSame
    }
}
