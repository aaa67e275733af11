using System;
using Ixnemex.Core.Data;

namespace ObbeNia.Behavior.ParameterUpdateStrategies
{
    /// <summary>
    /// Caches every new value and reports it only when its content changed, or as a time-only
    /// change when just its time stamp did.
    /// </summary>
    public class UpdateOnChangedStrategy<TValue> : ParameterValueUpdateStrategy<TValue> where TValue : Value
    {
        public override void UpdateValue(TValue newValue, ValueCache<TValue> cache, Action<TValue, bool> updateAction)
        {
            var oldValue = cache.Get(newValue.Information);
            cache.Set(newValue);

            if (oldValue == null || !newValue.ContentEquals(oldValue.Content))
            {
                updateAction(newValue, false);
            }
            else if (oldValue.TimeStamp != newValue.TimeStamp)
            {
                updateAction(newValue, true);
            }
        }
    }
}
