/*
 * Xunit test for StartupManager against the current user's Run key and its StartupApproved\Run
 * entry. A uniquely named value is registered with the Sandbox before being written. The test then
 * switches it off and on again and reads the listing back after each change.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using RenlaNix;
using Xunit;

namespace RenlaNix.Tests
{
    public class StartupTests : IDisposable
    {
        private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        private readonly Sandbox box = new Sandbox();
        /// <summary>
        /// A new GUID on every run keeps the value from colliding with real startup entries.
        /// </summary>
        private readonly string name = "RenlaNixTest" + Guid.NewGuid().ToString("N");

        public StartupTests()
        {
            // Both values are handed to the sandbox before the test writes either of them.
            box.Keep(RegistryHive.CurrentUser, Run, name);
            box.Keep(RegistryHive.CurrentUser, Approved, name);
        }

        public void Dispose() { box.Dispose(); }

        private StartupItem Find() { return StartupManager.List().Single(i => i.Name == name); }

        [Fact]
        public void RunValue_IsListedForYou_AndSwitchesOffAndBackOn()
        {
            // A String value under the CurrentUser Run key is listed with Location "You" and its
            // command exactly as written.
            Reg.Write(RegistryHive.CurrentUser, Run, name, @"C:\Apps\app.exe --tray", RegistryValueKind.String);
            StartupItem it = Find();
            Assert.Equal("You", it.Location);
            Assert.Equal(@"C:\Apps\app.exe --tray", it.Command);
            Assert.True(it.Enabled);

            StartupManager.SetEnabled(it, false);
            // Switching off writes binary data to StartupApproved, and the test expects its first
            // byte to be 0x03.
            Assert.Equal(0x03, ((byte[])Reg.Read(RegistryHive.CurrentUser, Approved, name))[0]);
            Assert.False(Find().Enabled);

            StartupManager.SetEnabled(Find(), true);
            Assert.True(Find().Enabled);
            // The Run value survives the round trip, so switching off never deletes the command
            // itself.
            Assert.NotNull(Reg.Read(RegistryHive.CurrentUser, Run, name));
        }
    }
}
