// Stand-in for the .NET Micro Framework's Microsoft.SPOT: the debug output and the machine clock.
using System;
using System.Diagnostics;

namespace Microsoft.SPOT
{
    public static class Debug
    {
        /// <summary>Writes the line to standard output.</summary>
        public static void Print(string text) { Console.WriteLine(text); }
    }
}

namespace Microsoft.SPOT.Hardware
{
    public static class Utility
    {
        private static readonly DateTime started = Process.GetCurrentProcess().StartTime;

        /// <summary>Time since the process started, as the board's time since it booted.</summary>
        public static TimeSpan GetMachineTime() { return DateTime.Now - started; }
    }
}
