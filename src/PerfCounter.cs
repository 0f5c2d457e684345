using System;

namespace ILRewriteProfilerHelper
{
    /// <summary>
    /// Times of hooked calls, in microseconds since the Unix epoch: the clock of the transaction
    /// start, so that the times handed to the native side compare.
    /// </summary>
    internal static class PerfCounter
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long Start()
        {
            return (DateTime.UtcNow - UnixEpoch).Ticks / 10L;
        }

        public static long Duration(long start)
        {
            return Start() - start;
        }
    }
}
