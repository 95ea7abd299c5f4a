/*
 * Reads physical memory figures through GlobalMemoryStatusEx. It frees memory by asking Windows to
 * empty the working set of each other process it can open. Trim measures available memory before
 * and after that pass and reports the gain.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace RenlaNix
{
    internal static class Memory
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class MEMORYSTATUSEX
        {
            /// <summary>
            /// The call requires dwLength to hold the structure's size before it runs, so the field
            /// initializer fills it in.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX buffer);

        [DllImport("psapi.dll")]
        private static extern bool EmptyWorkingSet(IntPtr process);

        public static void Status(out long total, out long available)
        {
            var ms = new MEMORYSTATUSEX();
            GlobalMemoryStatusEx(ms);
            total = (long)ms.ullTotalPhys;
            available = (long)ms.ullAvailPhys;
        }

        public static long Trim()
        {
            long total, before, after;
            Status(out total, out before);
            int me = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcesses())
            {
                // Skips this process and process ids up to 4. Processes whose handle cannot be
                // opened throw here and are passed over.
                try { if (p.Id != me && p.Id > 4) EmptyWorkingSet(p.Handle); }
                catch { }
                finally { p.Dispose(); }
            }
            Thread.Sleep(400);
            Status(out total, out after);
            // The gain is clamped at zero; for example, 2,000 MB available before and 2,600 MB
            // after returns 600 MB in bytes, while a drop returns 0.
            return Math.Max(0, after - before);
        }
    }
}
