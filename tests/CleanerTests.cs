/*
 * Xunit tests for Cleaner, each with a fresh Sandbox that Dispose releases. Each test writes files
 * under real environment-variable paths, looks up a target by Id, scans it, and checks the byte
 * and file totals and what Clean frees.
 */
using System;
using System.IO;
using System.Linq;
using RenlaNix;
using Xunit;

namespace RenlaNix.Tests
{
    public class CleanerTests : IDisposable
    {
        private readonly Sandbox box = new Sandbox();

        public void Dispose() { box.Dispose(); }

        /// <summary>
        /// Single throws if the id is missing or appears twice, which fails the test.
        /// </summary>
        private static CleanTarget Target(string id) { return Cleaner.Targets().Single(t => t.Id == id); }

        private static string Expand(string s) { return Environment.ExpandEnvironmentVariables(s); }

        /// <summary>
        /// Parent folders are created first. The file holds the given number of zero bytes, so its
        /// size equals bytes.
        /// </summary>
        private static void Write(string path, int bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[bytes]);
        }

        [Fact]
        public void ScanThenClean_CountsNestedFiles_FreesThem_AndKeepsOnlyTheRoot()
        {
            string root = Expand(@"%LOCALAPPDATA%\D3DSCache");
            Write(Path.Combine(root, "a.bin"), 100);
            Write(Path.Combine(root, "x", "b.bin"), 200);
            Write(Path.Combine(root, "x", "y", "c.bin"), 300);
            string locked = Path.Combine(root, "x", "y", "ro.bin");
            Write(locked, 400);
            // The read-only file still counts and still gets removed. The totals are
            // 100+200+300+400 = 1000 bytes over 4 files.
            File.SetAttributes(locked, FileAttributes.ReadOnly);

            CleanTarget t = Target("dxcache");
            Cleaner.Scan(t);
            Assert.True(t.Scanned);
            Assert.Equal(1000, t.Size);
            Assert.Equal(4, t.Files);

            Assert.Equal(1000, Cleaner.Clean(t));
            // Clean returns the freed bytes and keeps the root folder itself, but the subfolders x
            // and y are gone too.
            Assert.True(Directory.Exists(root));
            Assert.Empty(Directory.GetFileSystemEntries(root));
        }

        [Fact]
        public void BrowserTarget_TakesOnlyDefaultAndNumberedProfiles()
        {
            string data = Expand(@"%LOCALAPPDATA%\Google\Chrome\User Data");
            Write(Path.Combine(data, "Default", "Cache", "f"), 10);
            Write(Path.Combine(data, "Profile 2", "Code Cache", "f"), 20);
            Write(Path.Combine(data, "System Profile", "Cache", "f"), 40);
            Write(Path.Combine(data, "Default", "History"), 80);

            CleanTarget t = Target("browser");
            Cleaner.Scan(t);
            // Only Default and "Profile 2" count, giving 10+20 = 30 bytes in 2 files. "System
            // Profile" (40) is skipped, and so is History (80) because it sits outside Cache and
            // Code Cache.
            Assert.Equal(30, t.Size);
            Assert.Equal(2, t.Files);
        }

        [Fact]
        public void MissingFolders_ScanToZero_AndCleanFreesNothing()
        {
            // Nothing is written for this target, so its folders may not exist. Scan must then
            // give zero rather than fail.
            CleanTarget t = Target("amdcache");
            Cleaner.Scan(t);
            Assert.Equal(0, t.Size);
            Assert.Equal(0, Cleaner.Clean(t));
        }
    }
}
