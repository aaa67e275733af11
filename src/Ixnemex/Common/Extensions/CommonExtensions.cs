using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ixnemex.Common.Extensions
{
    /// <summary>
    /// Extension methods shared by the library.
    /// </summary>
    public static class CommonExtensions
    {
        /// <summary>
        /// Calls the handler; an event without subscribers (null) does nothing.
        /// </summary>
        public static void Raise<T>(this EventHandler<T> handler, object sender, T e) where T : EventArgs
        {
            handler?.Invoke(sender, e);
        }

        public static void Iterate<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// UTF-8 text of the bytes before the first NUL.
        /// </summary>
        public static string BytesToString(this byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes.TakeWhile(b => b != 0).ToArray());
        }
    }
}
