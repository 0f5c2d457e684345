using System.Collections.Concurrent;
using System.Threading;

namespace ILRewriteProfilerHelper
{
    /// <summary>
    /// Data that flows with the logical call, so that async continuations of the same flow find it.
    /// </summary>
    internal static class CallContext
    {
        private static readonly ConcurrentDictionary<string, AsyncLocal<object>> slots = new ConcurrentDictionary<string, AsyncLocal<object>>();

        public static object GetData(string name)
        {
            return slots.TryGetValue(name, out AsyncLocal<object> slot) ? slot.Value : null;
        }

        public static void SetData(string name, object data)
        {
            slots.GetOrAdd(name, _ => new AsyncLocal<object>()).Value = data;
        }
    }
}
