/*
 * Measures whole-machine CPU load between consecutive Sample calls. It reads the cumulative idle,
 * kernel and user times from GetSystemTimes and keeps the previous readings in two fields. Because
 * those fields start at zero, the first call reports the average load since the counters began.
 */
using System;
using System.Runtime.InteropServices;

namespace RenlaNix
{
    // Whole-machine CPU load since the previous sample, in percent.
    internal class CpuSampler
    {
        private struct FILETIME
        {
            public uint Low;
            public uint High;
            /// <summary>
            /// Joins the two 32-bit halves into one 64-bit count of 100-nanosecond units.
            /// </summary>
            public ulong Value { get { return (ulong)High << 32 | Low; } }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);

        private ulong lastIdle;
        private ulong lastTotal;

        public double Sample()
        {
            FILETIME idle, kernel, user;
            // A failed call returns 0 and leaves the previous readings in place.
            if (!GetSystemTimes(out idle, out kernel, out user)) return 0;
            ulong total = kernel.Value + user.Value;
            ulong idleDelta = idle.Value - lastIdle;
            ulong totalDelta = total - lastTotal;
            lastIdle = idle.Value;
            lastTotal = total;
            if (totalDelta == 0) return 0;
            // Kernel time includes idle time, so busy time is total minus idle; for example,
            // totalDelta 1000 and idleDelta 250 give 75, and the result is clamped to 0–100.
            return Math.Max(0, Math.Min(100, 100.0 * (totalDelta - idleDelta) / totalDelta));
        }
    }
}
