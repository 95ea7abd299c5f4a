/*
 * Xunit tests for RegistryTweak and TweakCatalog against the real registry. The constructor sets
 * the build number and hands every catalog value to the Sandbox. Tests then apply and revert
 * tweaks against a backup KeyStore and compare registry contents before and after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using RenlaNix;
using Xunit;

namespace RenlaNix.Tests
{
    public class TweakTests : IDisposable
    {
        private const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private readonly Sandbox box = new Sandbox();
        private readonly KeyStore backup = new KeyStore("backup.txt");

        public TweakTests()
        {
            // CurrentBuild is set to 22631 after being kept, so gpusched (MinBuild 19041) starts
            // out available.
            box.Keep(RegistryHive.LocalMachine, CurrentVersion, "CurrentBuild");
            Reg.Write(RegistryHive.LocalMachine, CurrentVersion, "CurrentBuild", "22631", RegistryValueKind.String);
            // The catalog is built after the build is set, so the values kept here include
            // gpusched's.
            box.Keep(TweakCatalog.All(backup).SelectMany(t => ((RegistryTweak)t).Values));
        }

        public void Dispose() { box.Dispose(); }

        /// <summary>
        /// A new catalog on each call, so objects from one lookup are never reused in the next.
        /// </summary>
        private RegistryTweak Get(string id) { return (RegistryTweak)TweakCatalog.All(backup).Single(t => t.Id == id); }

        private static object Read(RegValue v) { return Reg.Read(v.Hive, v.Key, v.Name); }

        [Fact]
        public void AbsentValue_TurnsOnAndComesBackAbsent()
        {
            RegistryTweak t = Get("startupdelay");
            RegValue v = t.Values[0];
            // Deleting first makes the saved original "ABSENT".
            Reg.Delete(v.Hive, v.Key, v.Name);
            Assert.False(t.IsApplied());
            Assert.False(t.HasBackup(backup));

            t.Apply(backup);
            Assert.True(t.IsApplied());
            Assert.True(t.HasBackup(backup));
            Assert.Equal(0, Read(v));

            t.Revert(backup);
            // Because "ABSENT" was saved, Revert deletes the value rather than writing a Default.
            Assert.Null(Read(v));
            Assert.False(t.IsApplied());
            Assert.False(t.HasBackup(backup));
        }

        [Fact]
        public void ExistingValue_ComesBackWithItsValueAndKind_EvenAfterASecondApply()
        {
            RegistryTweak t = Get("menudelay");
            RegValue v = t.Values[0];
            Reg.Write(v.Hive, v.Key, v.Name, "400", RegistryValueKind.String);

            t.Apply(backup);
            // The second Apply must keep "400" as the original, not "250".
            Reg.Write(v.Hive, v.Key, v.Name, "250", RegistryValueKind.String);
            t.Apply(backup);
            Assert.Equal("100", Read(v));

            t.Revert(backup);
            RegistryValueKind kind;
            // The original kind comes back too, read from the saved entry.
            Assert.Equal("400", Reg.Read(v.Hive, v.Key, v.Name, out kind));
            Assert.Equal(RegistryValueKind.String, kind);
        }

        [Fact]
        public void RevertWithNothingSaved_WritesTheDefault_OrDeletesWhereThereIsNone()
        {
            RegistryTweak t = Get("gamedvr");
            // The tweak's values are written directly, so no backup entry exists.
            foreach (RegValue v in t.Values) Reg.Write(v.Hive, v.Key, v.Name, v.Value, v.Kind);
            Assert.True(t.IsApplied());
            Assert.False(t.HasBackup(backup));

            t.Revert(backup);
            // GameDVR_Enabled gets its Default 1 back, while AppCaptureEnabled has a null Default
            // and is deleted.
            Assert.Equal(1, Read(t.Values[0]));
            Assert.Null(Read(t.Values[1]));
        }

        [Fact]
        public void All_LeavesOutTheNewerBuildTweakOnAnOlderBuild_UnlessItHoldsABackup()
        {
            Assert.Contains("gpusched", TweakCatalog.All(backup).Select(t => t.Id));
            // 18363 is below 19041, so the next catalog leaves gpusched out.
            Reg.Write(RegistryHive.LocalMachine, CurrentVersion, "CurrentBuild", "18363", RegistryValueKind.String);
            Assert.DoesNotContain("gpusched", TweakCatalog.All(backup).Select(t => t.Id));

            // A hand-written entry under the value's backup key is enough for HasBackup to keep
            // the tweak listed.
            backup.Set(@"reg:LocalMachine\SYSTEM\CurrentControlSet\Control\GraphicsDrivers\HwSchMode", "ABSENT");
            Assert.Contains("gpusched", TweakCatalog.All(backup).Select(t => t.Id));
        }

        [Fact]
        public void ApplyRecommended_ThenUndoAll_EndsWhereItBegan()
        {
            // The same calls as MainWindow's "Apply recommended" and "Undo all" loops.
            List<Tweak> tweaks = TweakCatalog.All(backup);
            // Snapshot of every value by backup key, with null standing for a missing value.
            var before = tweaks.SelectMany(t => ((RegistryTweak)t).Values).ToDictionary(v => v.BackupKey, Read);

            foreach (Tweak t in tweaks.Where(t => t.Recommended && !t.IsApplied())) t.Apply(backup);
            Assert.All(tweaks.Where(t => t.Recommended), t => Assert.True(t.IsApplied(), t.Id));
            // Each of the nine recommended tweaks now holds a saved original.
            Assert.Equal(9, tweaks.Count(t => t.HasBackup(backup)));

            // The catalog is rebuilt so that Revert runs on the tweaks that hold backups, as the
            // undo loop does.
            foreach (Tweak t in TweakCatalog.All(backup).Where(t => t.HasBackup(backup))) t.Revert(backup);
            Assert.Empty(backup.KeysStartingWith("reg:"));
            foreach (RegValue v in tweaks.SelectMany(t => ((RegistryTweak)t).Values))
                Assert.Equal(before[v.BackupKey], Read(v));
        }
    }
}
