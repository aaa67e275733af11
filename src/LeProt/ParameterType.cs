namespace ObbeNia.LeProt
{
    /// <summary>
    /// Data type of a parameter, as the device reports it in Upload1 and Upload2 records and as
    /// SetPar sends it. Group marks an Upload2 entry that names a group.
    /// </summary>
    public enum ParameterType : byte
    {
        None = 0,
        UChar = 1,
        Char = 2,
        UShort = 3,
        Short = 4,
        UInt = 5,
        Int = 6,
        Float32 = 7,
        Float64 = 8,
        ULong64 = 9,
        Long64 = 10,
        Binary = 11,
        String = 12,
        ObsoleteStr16 = 13,
        Group = 14,
        ObsoleteUShort = 15,
        ObsoleteShort = 16
    }
}
