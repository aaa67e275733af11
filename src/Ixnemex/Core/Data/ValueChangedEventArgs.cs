using System;

namespace Ixnemex.Core.Data
{
    /// <summary>
    /// Raised on a device's ValueChanged event when the content of a value changed.
    /// </summary>
    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(Value changedValue)
        {
            ChangedValue = changedValue;
        }

        public Value ChangedValue { get; }
    }
}
