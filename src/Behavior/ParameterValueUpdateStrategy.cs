using System;
using Ixnemex.Core.Data;

namespace ObbeNia.Behavior
{
    /// <summary>
    /// A base implementation of IParameterValueUpdateStrategy for values of type TValue.
    /// </summary>
    public abstract class ParameterValueUpdateStrategy<TValue>: IParameterValueUpdateStrategy where TValue: Value
    {
        /// <summary>
        /// This must be implemented by subclasses.
        /// </summary>
        public abstract void UpdateValue(TValue newValue, ValueCache<TValue> cache, Action<TValue, bool> updateAction);
        
        /// <summary>
        /// Lets callers use the untyped interface. The cache must be a ValueCache&lt;TValue&gt; and
        /// the value a TValue, or this throws InvalidCastException.
        /// </summary>
        void IParameterValueUpdateStrategy.UpdateValue(Value newValue, IValueCache cache, Action<Value, bool> updateAction)
        {
            UpdateValue((TValue)newValue, (ValueCache<TValue>)cache, updateAction);
        }
    }
}
