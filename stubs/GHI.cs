// Stand-in for GHI's board libraries: the real-time clock and the array search.
using System;

namespace GHI.Processor
{
    public static class RealTimeClock
    {
        /// <summary>This machine's local time, as the board's battery-backed clock.</summary>
        public static DateTime GetDateTime() { return DateTime.Now; }
    }
}

namespace GHI.Utilities
{
    public static class Arrays
    {
        /// <summary>Index of the first occurrence of pattern in source, -1 where there is none.</summary>
        public static int Contains(byte[] source, byte[] pattern)
        {
            return source.AsSpan().IndexOf(pattern);
        }
    }
}
