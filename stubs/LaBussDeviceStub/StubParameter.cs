// Stand-in for a La-Buss device: one parameter of its parameter table.
using ObbeNia.LeProt;

namespace LaBussDeviceStub
{
    /// <summary>
    /// One parameter of the stand-in's table: its definition and its raw value, the bytes GetRaw
    /// answers with and SetPar overwrites.
    /// </summary>
    public sealed class StubParameter
    {
        public StubParameter(string name, ParameterType type, byte format, uint scale, int min, int max, byte[] raw)
        {
            Name = name;
            Type = type;
            Format = format;
            Scale = scale;
            Min = min;
            Max = max;
            Raw = raw;
        }

        public string Name { get; }

        public ParameterType Type { get; }

        /// <summary>
        /// A ParameterFormat or a ParameterToggle.
        /// </summary>
        public byte Format { get; }

        /// <summary>
        /// The divisor Upload1 reports; Upload2 reports the matching FormN format instead.
        /// </summary>
        public uint Scale { get; }

        public int Min { get; }

        public int Max { get; }

        /// <summary>
        /// Its length is the value size on the wire.
        /// </summary>
        public byte[] Raw { get; }
    }
}
