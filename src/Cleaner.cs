/*
 * Finds and deletes temp and cache files for a fixed list of cleanup targets. Targets builds the
 * list, and each target's Dirs delegate resolves its folders only when it is called, so Scan and
 * Clean see the current environment. Scan totals bytes and file count through Walk and stores them
 * on the target. Clean deletes each file it can, adds up the bytes freed, then prunes emptied
 * subfolders with RemoveEmptyDirs. The recycle-bin target has no folders and is routed to
 * RecycleBin instead. Errors on single files or folders are swallowed, so a locked item is skipped
 * rather than ending the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenlaNix
{
    /// <summary>
    /// Holds a target's settings plus the results of its last Scan; Size, Files and Scanned keep
    /// their defaults until Scan runs on this instance.
    /// </summary>
    class CleanTarget
    {
        public string Id;
        public string Title;
        public string Description;
        public bool DefaultOn;
        /// <summary>
        /// When set, Dirs is ignored and RecycleBin handles both scanning and emptying.
        /// </summary>
        public bool IsRecycleBin;
        /// <summary>
        /// Evaluated anew on each Scan or Clean call; the paths it returns may not exist, which
        /// Walk and Clean tolerate.
        /// </summary>
        public Func<IEnumerable<string>> Dirs;
        public long Size;
        public long Files;
        public bool Scanned;
    }

    static class Cleaner
    {
        static string Env(string s) { return Environment.ExpandEnvironmentVariables(s); }

        /// <summary>
        /// Builds a fresh list with fresh targets on every call, so scan results stored on one list
        /// never show up in another. DefaultOn is true for the first six entries only.
        /// </summary>
        public static List<CleanTarget> Targets()
        {
            return new List<CleanTarget>
            {
                new CleanTarget { Id = "usertemp", Title = "Your temp files", Description = "Leftovers from installers and apps in %TEMP%.",
                    DefaultOn = true, Dirs = () => new[] { Path.GetTempPath() } },

                new CleanTarget { Id = "wintemp", Title = "Windows temp files", Description = "System leftovers in C:\\Windows\\Temp.",
                    DefaultOn = true, Dirs = () => new[] { Env(@"%WINDIR%\Temp") } },

                new CleanTarget { Id = "dxcache", Title = "DirectX shader cache",
                    Description = "Rebuilt automatically. Clearing it fixes stutter after driver updates.",
                    DefaultOn = true, Dirs = () => new[] { Env(@"%LOCALAPPDATA%\D3DSCache") } },

                new CleanTarget { Id = "nvcache", Title = "NVIDIA shader cache", Description = "Old compiled shaders from NVIDIA drivers.",
                    DefaultOn = true, Dirs = () => new[] { Env(@"%LOCALAPPDATA%\NVIDIA\DXCache"), Env(@"%LOCALAPPDATA%\NVIDIA\GLCache"), Env(@"%PROGRAMDATA%\NVIDIA Corporation\NV_Cache") } },

                new CleanTarget { Id = "amdcache", Title = "AMD shader cache", Description = "Old compiled shaders from AMD drivers.",
                    DefaultOn = true, Dirs = () => new[] { Env(@"%LOCALAPPDATA%\AMD\DxCache"), Env(@"%LOCALAPPDATA%\AMD\DxcCache"), Env(@"%LOCALAPPDATA%\AMD\GLCache"), Env(@"%LOCALAPPDATA%\AMD\VkCache") } },

                new CleanTarget { Id = "crash", Title = "Crash dumps and error reports", Description = "Memory dumps and Windows Error Reporting files.",
                    DefaultOn = true, Dirs = () => new[] { Env(@"%LOCALAPPDATA%\CrashDumps"), Env(@"%WINDIR%\Minidump"), Env(@"%PROGRAMDATA%\Microsoft\Windows\WER\ReportArchive"), Env(@"%PROGRAMDATA%\Microsoft\Windows\WER\ReportQueue") } },

                new CleanTarget { Id = "wu", Title = "Windows Update downloads",
                    Description = "Update files that are already installed. Files still in use are skipped.",
                    DefaultOn = false, Dirs = () => new[] { Env(@"%WINDIR%\SoftwareDistribution\Download") } },

                new CleanTarget { Id = "browser", Title = "Browser cache",
                    Description = "Chrome, Edge and Brave cache. Close the browser first. You stay signed in.",
                    DefaultOn = false, Dirs = () => ChromiumProfiles(@"%LOCALAPPDATA%\Google\Chrome\User Data")
                        .Concat(ChromiumProfiles(@"%LOCALAPPDATA%\Microsoft\Edge\User Data"))
                        .Concat(ChromiumProfiles(@"%LOCALAPPDATA%\BraveSoftware\Brave-Browser\User Data")) },

                new CleanTarget { Id = "discord", Title = "Discord cache", Description = "Cached images and code. Close Discord first.",
                    DefaultOn = false, Dirs = () => new[] { Env(@"%APPDATA%\discord\Cache"), Env(@"%APPDATA%\discord\Code Cache"), Env(@"%APPDATA%\discord\GPUCache") } },

                new CleanTarget { Id = "recycle", Title = "Recycle Bin", Description = "Permanently deletes everything in the Recycle Bin.",
                    DefaultOn = false, IsRecycleBin = true, Dirs = () => new string[0] },
            };
        }

        // Browser profile caches live in sub-folders named Default, Profile 1, etc.
        static IEnumerable<string> ChromiumProfiles(string userData)
        {
            string ud = Env(userData);
            // A missing browser data folder, or one that can't be listed, yields no paths rather
            // than an error.
            if (!Directory.Exists(ud)) yield break;
            string[] subs;
            try { subs = Directory.GetDirectories(ud); } catch { yield break; }
            foreach (string s in subs)
            {
                string name = Path.GetFileName(s);
                // Only "Default" and folders starting with "Profile " qualify, so "Guest Profile"
                // or "System Profile" are skipped. Each match yields three cache paths whether or
                // not they exist.
                if (name != "Default" && !name.StartsWith("Profile ")) continue;
                yield return Path.Combine(s, "Cache");
                yield return Path.Combine(s, "Code Cache");
                yield return Path.Combine(s, "GPUCache");
            }
        }

        // Walk a folder tree without following junctions or symlinks.
        static IEnumerable<FileInfo> Walk(string root)
        {
            if (!Directory.Exists(root)) yield break;
            // An explicit stack gives a depth-first walk without recursion, so a deep tree can't
            // overflow the call stack.
            var stack = new Stack<DirectoryInfo>();
            stack.Push(new DirectoryInfo(root));
            while (stack.Count > 0)
            {
                DirectoryInfo d = stack.Pop();
                FileSystemInfo[] entries;
                // A folder that can't be listed, for example because access is denied or it was
                // deleted mid-walk, is skipped along with everything below it.
                try { entries = d.GetFileSystemInfos(); } catch { continue; }
                foreach (FileSystemInfo e in entries)
                {
                    // Reparse entries, whether files or folders, are neither yielded nor descended
                    // into, so nothing a link points to outside the tree is reached.
                    if ((e.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    var sub = e as DirectoryInfo;
                    if (sub != null) { stack.Push(sub); continue; }
                    yield return (FileInfo)e;
                }
            }
        }

        public static void Scan(CleanTarget t)
        {
            long size = 0, files = 0;
            if (t.IsRecycleBin)
            {
                RecycleBin.Query(out size, out files);
            }
            else
            {
                foreach (string dir in t.Dirs())
                {
                    foreach (FileInfo f in Walk(dir))
                    {
                        // Length can throw if the file vanished after listing; such a file is left
                        // out of both totals.
                        try { size += f.Length; files++; } catch { }
                    }
                }
            }
            // Totals are written only after every folder is walked, replacing any earlier scan.
            t.Size = size;
            t.Files = files;
            t.Scanned = true;
        }

        // Returns bytes freed.
        public static long Clean(CleanTarget t)
        {
            if (t.IsRecycleBin)
            {
                long size, files;
                // The size is read before emptying because the bin has nothing left to measure
                // afterwards; it becomes the reported bytes freed.
                RecycleBin.Query(out size, out files);
                RecycleBin.Empty();
                return size;
            }
            long freed = 0;
            foreach (string dir in t.Dirs())
            {
                if (!Directory.Exists(dir)) continue;
                // The whole file list is collected before any deletion starts, so deletions never
                // interleave with the listing.
                foreach (FileInfo f in Walk(dir).ToList())
                {
                    try
                    {
                        long len = f.Length;
                        // A read-only file would refuse deletion, so the flag is cleared first.
                        // The length was read earlier, and it is added only after Delete succeeds,
                        // so freed counts deleted files only.
                        if ((f.Attributes & FileAttributes.ReadOnly) != 0) f.Attributes = FileAttributes.Normal;
                        f.Delete();
                        freed += len;
                    }
                    catch { /* file in use or no permission, skip it */ }
                }
                // Runs once this folder's files are handled; the target folder itself is always
                // kept.
                RemoveEmptyDirs(new DirectoryInfo(dir), true);
            }
            return freed;
        }

        /// <summary>
        /// Post-order: children are pruned first, so a chain of empty folders collapses bottom-up
        /// in one pass. A linked subfolder is neither entered nor removed, which keeps its parent
        /// non-empty.
        /// </summary>
        static void RemoveEmptyDirs(DirectoryInfo dir, bool isRoot)
        {
            DirectoryInfo[] subs;
            try { subs = dir.GetDirectories(); } catch { return; }
            foreach (DirectoryInfo s in subs)
            {
                if ((s.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                RemoveEmptyDirs(s, false);
            }
            if (isRoot) return;
            // Deletion is non-recursive and only tried on an empty folder; any failure leaves the
            // folder in place.
            try { if (!dir.EnumerateFileSystemInfos().Any()) dir.Delete(); } catch { }
        }
    }
}
