using System.Collections.Generic;
using System.Linq;

namespace Ixnemex.Core.Data
{
    /// <summary>
    /// The last value of each ValueInfo, by Id. Safe to use from the device thread and readers at once.
    /// </summary>
    public class ValueCache<T> : IValueCache where T : Value
    {
        private readonly Dictionary<string, T> _values = new Dictionary<string, T>();

        public void Clear()
        {
            lock (_values)
            {
                _values.Clear();
            }
        }

        /// <summary>
        /// False for a null ValueInfo.
        /// </summary>
        public bool Exists(ValueInfo valueInfo)
        {
            return Get(valueInfo) != null;
        }

        /// <summary>
        /// The cached value, or null when there is none.
        /// </summary>
        public T Get(ValueInfo valueInfo)
        {
            lock (_values)
            {
                return valueInfo != null && _values.TryGetValue(valueInfo.Id, out var value) ? value : null;
            }
        }

        /// <summary>
        /// One entry per ValueInfo, in the same order; null where nothing is cached.
        /// </summary>
        public T[] Get(IEnumerable<ValueInfo> valueInfos)
        {
            return valueInfos.Select(Get).ToArray();
        }

        public void Set(T value)
        {
            lock (_values)
            {
                _values[value.Information.Id] = value;
            }
        }

        public void Remove(ValueInfo valueInfo)
        {
            lock (_values)
            {
                _values.Remove(valueInfo.Id);
            }
        }
    }
}
