using System;

namespace Ixnemex.Core.Data
{
    /// <summary>
    /// Raised on a device's ValueChanged event when only the time stamp of a value changed.
    /// </summary>
    public class TimeChangedEventArgs : EventArgs
    {
        public TimeChangedEventArgs(Value changedValue)
        {
            ChangedValue = changedValue;
        }

        public Value ChangedValue { get; }
    }
}
