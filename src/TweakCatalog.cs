/*
 * Defines registry-based tweaks and the fixed list of them that the program offers. A
 * RegistryTweak checks, applies and reverts a group of registry values through Reg. Before its
 * first write, it saves each original into a KeyStore under that value's backup key, and Revert
 * restores from there and then clears the keys. TweakCatalog.All builds the whole list afresh on
 * every call and drops tweaks the running build can't use, unless the store still holds an
 * original for them. Revert only restores the exact prior value after an Apply. Without one, it
 * falls back to each value's Default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace RenlaNix
{
    // A tweak made of registry values that are written together.
    internal class RegistryTweak : Tweak
    {
        /// <summary>
        /// Every value here is written by Apply, and IsApplied needs all of them to match. Each
        /// entry carries its own hive, key, name, kind, target Value and Default.
        /// </summary>
        public RegValue[] Values;
        /// <summary>
        /// The lowest Windows build the tweak works on. 0 means any build.
        /// </summary>
        public int MinBuild;

        public override bool Available
        {
            get
            {
                // With MinBuild 0 the registry is never read, so most tweaks stay available even
                // if the build can't be read.
                if (MinBuild == 0) return true;
                // Read as SysInfo reads it. A build that can't be read counts as older.
                int build;
                // If TryParse fails, build stays 0 and fails every nonzero MinBuild. For example,
                // "18363" against 19041 gives false, while "22631" gives true.
                int.TryParse(Convert.ToString(Reg.Read(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild")), out build);
                return build >= MinBuild;
            }
        }

        public override bool IsApplied()
        {
            // Reg.Same compares the string forms ignoring case, so an int read back from a DWord
            // matches the int target, and "high" matches "High". A missing value (null) never
            // matches a non-null target.
            return Values.All(v => Reg.Same(Reg.Read(v.Hive, v.Key, v.Name), v.Value));
        }

        public override void Apply(KeyStore backup)
        {
            foreach (RegValue v in Values)
            {
                // The original is saved once, so a second Apply keeps the value from before the
                // first. A missing value is saved as ABSENT.
                RegistryValueKind kind;
                // The kind is read along with the value so that Revert can restore the original
                // kind even if it differs from v.Kind.
                object current = Reg.Read(v.Hive, v.Key, v.Name, out kind);
                // Reg.Serialize turns a missing value (null) into "ABSENT", which Revert treats as
                // "delete". SetOnce leaves an existing entry untouched.
                backup.SetOnce(v.BackupKey, Reg.Serialize(current, kind));
                // Writing happens after the save for each value in turn. If a later write fails,
                // the earlier values are already changed, but their originals are stored.
                Reg.Write(v.Hive, v.Key, v.Name, v.Value, v.Kind);
            }
        }

        public override void Revert(KeyStore backup)
        {
            foreach (RegValue v in Values)
            {
                // The saved entry is checked first, and only when there is none does the Default
                // branch apply.
                string saved = backup.Get(v.BackupKey);
                if (saved == "ABSENT") Reg.Delete(v.Hive, v.Key, v.Name);
                else if (saved != null)
                {
                    RegistryValueKind kind;
                    // The stored text carries its own kind, so the value goes back exactly as it
                    // was, for example "400" as String.
                    object value = Reg.Deserialize(saved, out kind);
                    Reg.Write(v.Hive, v.Key, v.Name, value, kind);
                }
                // With nothing saved, the Windows default goes back, or the value goes when
                // there is no default.
                else if (v.Default != null) Reg.Write(v.Hive, v.Key, v.Name, v.Default, v.Kind);
                else Reg.Delete(v.Hive, v.Key, v.Name);
                // The entry is removed for every value on every path, so afterwards HasBackup is
                // false and a later Apply saves a fresh original.
                backup.Remove(v.BackupKey);
            }
        }

        public override bool HasBackup(KeyStore backup)
        {
            // Any, not All: even a single saved value counts, so a partly saved tweak still shows
            // as having a backup and stays in the list from All.
            return Values.Any(v => backup.Has(v.BackupKey));
        }
    }

    internal static class TweakCatalog
    {
        /// <summary>
        /// Three tweaks share this key, and gamepriority writes under its Tasks\Games subkey.
        /// </summary>
        private const string Multimedia = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

        /// <summary>
        /// Default is what Revert writes when nothing was saved. A null Default makes Revert delete
        /// the value instead.
        /// </summary>
        private static RegValue V(RegistryHive hive, string key, string name, RegistryValueKind kind, object value, object def)
        {
            return new RegValue { Hive = hive, Key = key, Name = name, Kind = kind, Value = value, Default = def };
        }

        /// <summary>
        /// Cu and Lm only fix the hive, CurrentUser or LocalMachine, and pass everything else
        /// through to V.
        /// </summary>
        private static RegValue Cu(string key, string name, RegistryValueKind kind, object value, object def) { return V(RegistryHive.CurrentUser, key, name, kind, value, def); }
        private static RegValue Lm(string key, string name, RegistryValueKind kind, object value, object def) { return V(RegistryHive.LocalMachine, key, name, kind, value, def); }

        /// <summary>
        /// Each call builds new tweaks. A tweak this PC can't use is left out unless the store
        /// still holds its original, so a change the program made can always be undone.
        /// </summary>
        public static List<Tweak> All(KeyStore backup)
        {
            // Short names that keep the entries below on one line. The fifth argument of each
            // entry is the applied value and the sixth is the Default.
            const RegistryValueKind D = RegistryValueKind.DWord, S = RegistryValueKind.String;
            // Nine entries are Recommended, which TweakTests relies on. Only gpusched sets
            // MinBuild, so it is the only one that can be filtered out.
            var all = new List<RegistryTweak>
            {
                new RegistryTweak { Id = "gamedvr", Category = "Gaming", Recommended = true,
                    Title = "Turn off background recording", Description = "Stops Game Bar from recording your games in the background.",
                    Values = new[] { Cu(@"System\GameConfigStore", "GameDVR_Enabled", D, 0, 1),
                                     Cu(@"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", D, 0, null) } },

                new RegistryTweak { Id = "gamepriority", Category = "Gaming", Recommended = true,
                    Title = "Give games priority", Description = "Windows schedules games ahead of background work.",
                    Values = new[] { Lm(Multimedia + @"\Tasks\Games", "Priority", D, 6, 2),
                                     Lm(Multimedia + @"\Tasks\Games", "Scheduling Category", S, "High", "Medium"),
                                     Lm(Multimedia + @"\Tasks\Games", "SFIO Priority", S, "High", "Normal") } },

                new RegistryTweak { Id = "gpusched", Category = "Gaming", NeedsRestart = true, MinBuild = 19041,
                    Title = "Hardware-accelerated GPU scheduling", Description = "The graphics card manages its own memory. Needs a recent GPU driver.",
                    Values = new[] { Lm(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", D, 2, 1) } },

                new RegistryTweak { Id = "mouseaccel", Category = "Gaming",
                    Title = "Turn off mouse acceleration", Description = "The pointer moves the same distance however fast you move the mouse.",
                    Values = new[] { Cu(@"Control Panel\Mouse", "MouseSpeed", S, "0", "1"),
                                     Cu(@"Control Panel\Mouse", "MouseThreshold1", S, "0", "6"),
                                     Cu(@"Control Panel\Mouse", "MouseThreshold2", S, "0", "10") } },

                new RegistryTweak { Id = "responsiveness", Category = "System", Recommended = true, NeedsRestart = true,
                    Title = "Reserve less CPU for background tasks", Description = "Background work gets 10% of the CPU instead of 20%.",
                    Values = new[] { Lm(Multimedia, "SystemResponsiveness", D, 10, 20) } },

                new RegistryTweak { Id = "startupdelay", Category = "System", Recommended = true,
                    Title = "Start apps without a delay", Description = "Startup apps start as soon as you sign in.",
                    Values = new[] { Cu(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize", "StartupDelayInMSec", D, 0, null) } },

                new RegistryTweak { Id = "menudelay", Category = "System", Recommended = true, NeedsRestart = true,
                    Title = "Faster menus", Description = "Menus open after 100 ms instead of 400 ms.",
                    Values = new[] { Cu(@"Control Panel\Desktop", "MenuShowDelay", S, "100", "400") } },

                new RegistryTweak { Id = "powerthrottling", Category = "System", NeedsRestart = true,
                    Title = "Turn off power throttling", Description = "Background apps keep full speed. Uses more battery on laptops.",
                    Values = new[] { Lm(@"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", D, 1, null) } },

                new RegistryTweak { Id = "netthrottling", Category = "Network", Recommended = true, NeedsRestart = true,
                    Title = "Turn off network throttling", Description = "Network traffic is no longer slowed down while media plays.",
                    Values = new[] { Lm(Multimedia, "NetworkThrottlingIndex", D, -1, 10) } },

                new RegistryTweak { Id = "deliveryopt", Category = "Network", Recommended = true,
                    Title = "Stop sharing updates with other PCs", Description = "Windows Update no longer uploads updates over your connection.",
                    Values = new[] { Lm(@"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode", D, 0, null) } },

                new RegistryTweak { Id = "adid", Category = "Privacy", Recommended = true,
                    Title = "Turn off the advertising ID", Description = "Apps can't use your ID to show personalized ads.",
                    Values = new[] { Cu(@"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", D, 0, 1) } },

                new RegistryTweak { Id = "telemetry", Category = "Privacy", Recommended = true,
                    Title = "Send only required diagnostic data", Description = "Windows sends the least data about how you use your PC.",
                    Values = new[] { Lm(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", D, 1, null) } },

                new RegistryTweak { Id = "websearch", Category = "Privacy",
                    Title = "No web results in Start search", Description = "Start search looks through your PC only.",
                    Values = new[] { Cu(@"Software\Microsoft\Windows\CurrentVersion\Search", "BingSearchEnabled", D, 0, null) } },
            };
            // The tweak's own HasBackup decides, so a tweak applied on a newer build and then seen
            // on an older one is still listed and can be reverted.
            return all.Where(t => t.Available || t.HasBackup(backup)).Cast<Tweak>().ToList();
        }
    }
}
