// Stand-in for a La-Buss device: one task (parameter group) of its parameter table.
using System.Collections.Generic;

namespace LaBussDeviceStub
{
    /// <summary>
    /// A task of the stand-in's table; its parameters are numbered from 0 in list order.
    /// </summary>
    public sealed class StubTask
    {
        public StubTask(string name, params StubParameter[] parameters)
        {
            Name = name;
            Parameters = parameters;
        }

        public string Name { get; }

        public IReadOnlyList<StubParameter> Parameters { get; }
    }
}
