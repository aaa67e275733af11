using System;
using System.Collections.Generic;

namespace Ixnemex.Core.Data
{
    /// <summary>
    /// Raised on a device's ValueChanged event when it sends all its cached values again.
    /// </summary>
    public class ResendUpdateEventArgs : EventArgs
    {
        public ResendUpdateEventArgs(IEnumerable<Value> values)
        {
            Values = values;
        }

        public IEnumerable<Value> Values { get; }
    }
}
