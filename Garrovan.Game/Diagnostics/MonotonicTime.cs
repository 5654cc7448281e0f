using System.Diagnostics;

namespace Garrovan.Game.Diagnostics
{
    public static class MonotonicTime
    {
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. For example, at Frequency 10,000,000 the
        /// factor is 0.0001, so timestamp 25,000,000 gives 2500 ms.
        /// </summary>
        private static readonly double TimestampToMilliseconds =
            1000d / Stopwatch.Frequency;
        public static long NowMilliseconds =>
            (long)(Stopwatch.GetTimestamp() * TimestampToMilliseconds);
    }
}
