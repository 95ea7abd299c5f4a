/*
 * Collects autorun entries from the user and machine Run keys, including the 32-bit machine key,
 * and from both Startup folders. Each entry's on/off state is read from a binary value under
 * StartupApproved, named after the entry. SetEnabled writes that value, so the entry itself is
 * never touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace RenlaNix
{
    internal class StartupItem
    {
        public string Name;
        public string Command;
        public string Location;    // where the entry lives, for the user
        /// <summary>
        /// Hive and key of the StartupApproved value holding this entry's state; the value's name
        /// is Name.
        /// </summary>
        public RegistryHive ApprovedHive;
        public string ApprovedKey; // The "is it enabled" switch next door
        public bool Enabled;
    }

    // Autorun entries and their on/off switch (StartupApproved, the same
    // mechanism Task Manager itself uses). Disabling never deletes anything.
    internal static class StartupManager
    {
        /// <summary>
        /// The switches live under this key in each hive, in the subkeys Run, Run32 and
        /// StartupFolder.
        /// </summary>
        private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        private static bool IsEnabled(RegistryHive hive, string key, string name)
        {
            byte[] b = Reg.Read(hive, key, name) as byte[];
            // A missing or empty value counts as enabled. Otherwise a set low bit in the first
            // byte marks the entry disabled: 0x02 means enabled, 0x03 means disabled.
            return b == null || b.Length == 0 || (b[0] & 0x1) == 0;
        }

        private static void AddRun(List<StartupItem> list, RegistryHive hive, string runKey, string location, string approved)
        {
            // Any registry error quietly ends this key's scan, and entries already added stay in
            // the list.
            try
            {
                using (RegistryKey b = Reg.Base(hive), k = b.OpenSubKey(runKey))
                {
                    if (k == null) return;
                    foreach (string name in k.GetValueNames())
                    {
                        // The unnamed default value is skipped.
                        if (string.IsNullOrEmpty(name)) continue;
                        list.Add(new StartupItem
                        {
                            Name = name,
                            Command = Convert.ToString(k.GetValue(name)),
                            Location = location,
                            ApprovedHive = hive,
                            ApprovedKey = approved,
                            Enabled = IsEnabled(hive, approved, name)
                        });
                    }
                }
            }
            catch { }
        }

        private static void AddFolder(List<StartupItem> list, string folder, RegistryHive hive, string location)
        {
            try
            {
                if (!Directory.Exists(folder)) return;
                foreach (string f in Directory.GetFiles(folder))
                {
                    string name = Path.GetFileName(f);
                    // desktop.ini is folder metadata, not a startup entry.
                    if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    list.Add(new StartupItem
                    {
                        Name = name,
                        Command = f,
                        Location = location,
                        ApprovedHive = hive,
                        ApprovedKey = Approved + "StartupFolder",
                        Enabled = IsEnabled(hive, Approved + "StartupFolder", name)
                    });
                }
            }
            catch { }
        }

        public static List<StartupItem> List()
        {
            var list = new List<StartupItem>();
            // Each list checks the StartupApproved key in its own hive; 32-bit machine entries use
            // Run32.
            AddRun(list, RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", "You", Approved + @"Run");
            AddRun(list, RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "All users", Approved + @"Run");
            AddRun(list, RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "All users", Approved + @"Run32");
            AddFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), RegistryHive.CurrentUser, "Startup folder");
            AddFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), RegistryHive.LocalMachine, "Startup folder");
            // Sorted by name ignoring case; entries with the same name from different places are
            // all kept.
            return list.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static void SetEnabled(StartupItem it, bool on)
        {
            // 12 bytes; the first says enabled or disabled, then a timestamp.
            var data = new byte[12];
            // Uses the same encoding IsEnabled reads: a clear low bit means on.
            data[0] = on ? (byte)0x02 : (byte)0x03;
            if (!on)
            {
                // Disabling stores the current time as a FILETIME in bytes 4–11; enabling leaves
                // those bytes zero.
                byte[] now = BitConverter.GetBytes(DateTime.Now.ToFileTime());
                Array.Copy(now, 0, data, 4, 8);
            }
            // Writing to the LocalMachine hive can throw without administrator rights; Enabled
            // changes only after the write succeeds.
            Reg.Write(it.ApprovedHive, it.ApprovedKey, it.Name, data, RegistryValueKind.Binary);
            it.Enabled = on;
        }
    }
}
