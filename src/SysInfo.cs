/*
 * Gathers display strings for the CPU, GPU and Windows edition from WMI and the registry, and
 * formats uptime. The three static fields hold default text until Load replaces what it can find.
 * A lookup that finds nothing keeps the earlier value.
 */
using System;
using Microsoft.Win32;

namespace RenlaNix
{
    internal static class SysInfo
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        public static string Cpu = "Unknown";
        public static string Gpu = "Unknown";
        public static string Os = "Windows";

        /// <summary>
        /// Returns the first non-blank value of prop that passes filter, trimmed; returns null when
        /// nothing matches or the query throws.
        /// </summary>
        private static string First(string query, string prop, Func<string, bool> filter)
        {
            try
            {
                using (var s = new System.Management.ManagementObjectSearcher(query))
                    foreach (System.Management.ManagementObject o in s.Get())
                    {
                        var v = Convert.ToString(o[prop]);
                        if (string.IsNullOrWhiteSpace(v)) continue;
                        if (filter != null && !filter(v)) continue;
                        return v.Trim();
                    }
            }
            catch { }
            return null;
        }

        public static void Load()
        {
            Cpu = First("SELECT Name FROM Win32_Processor", "Name", null) ?? Cpu;
            // Prefers an adapter whose name contains neither "Basic" nor "Virtual", then any
            // adapter, then the existing text.
            Gpu = First("SELECT Name FROM Win32_VideoController", "Name",
                delegate(string v) { return v.IndexOf("Basic", StringComparison.OrdinalIgnoreCase) < 0
                    && v.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) < 0; })
                ?? First("SELECT Name FROM Win32_VideoController", "Name", null) ?? Gpu;
            string os = First("SELECT Caption FROM Win32_OperatingSystem", "Caption", null) ?? Os;
            string rel = Convert.ToString(Reg.Read(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion") ?? "");
            string bld = Convert.ToString(Reg.Read(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild") ?? "");
            // For example, caption "Microsoft Windows Pro", an empty DisplayVersion and build
            // "1000" give "Windows Pro (build 1000)"; each registry part is left out when its
            // value is missing.
            Os = os.Replace("Microsoft ", "") + (rel.Length > 0 ? " " + rel : "") + (bld.Length > 0 ? " (build " + bld + ")" : "");
        }

        public static string Uptime()
        {
            // Milliseconds since boot, held in 64 bits so the count does not wrap.
            var t = TimeSpan.FromMilliseconds(GetTickCount64());
            // Seconds are dropped, so 26 h 5 m gives "1d 2h 5m" and 2 h 5 m gives "2h 5m".
            if (t.TotalDays >= 1) return ((int)t.TotalDays) + "d " + t.Hours + "h " + t.Minutes + "m";
            return t.Hours + "h " + t.Minutes + "m";
        }
    }
}
