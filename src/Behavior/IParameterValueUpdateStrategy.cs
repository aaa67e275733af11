using System;
using Ixnemex.Core.Data;

namespace ObbeNia.Behavior
{
    /// <summary>
    /// Decides how a newly read value reaches a device's cache and its ValueChanged event.
    /// </summary>
    public interface IParameterValueUpdateStrategy
    {
        void UpdateValue(Value newValue, IValueCache cache, Action<Value, bool> updateAction);
    }
}
