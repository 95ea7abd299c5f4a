using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using RenlaNix;
using Xunit;

// The tests change process-wide folders and share the registry, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenlaNix.Tests
{
    // Points the data folder and %LOCALAPPDATA% at a temp folder, and puts back every registry
    // value and key the test touches, so a test leaves nothing behind.
    internal sealed class Sandbox : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "renlanix-test-" + Guid.NewGuid().ToString("N"));
        private readonly string[] oldEnv;
        private static readonly string[] EnvNames = { "XDG_DATA_HOME", "LOCALAPPDATA" };
        private readonly List<Tuple<RegValue, object, RegistryValueKind>> values = new List<Tuple<RegValue, object, RegistryValueKind>>();
        private readonly List<Tuple<RegistryHive, string>> newKeys = new List<Tuple<RegistryHive, string>>();

        public Sandbox()
        {
            Directory.CreateDirectory(Root);
            oldEnv = EnvNames.Select(Environment.GetEnvironmentVariable).ToArray();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Root, "local"));
        }

        // Remembers a value as it is now, and the first key on its path that doesn't exist yet.
        public void Keep(RegistryHive hive, string key, string name)
        {
            RegistryValueKind kind;
            object v = Reg.Read(hive, key, name, out kind);
            values.Add(Tuple.Create(new RegValue { Hive = hive, Key = key, Name = name }, v, kind));
            string[] parts = key.Split('\\');
            for (int i = 1; i <= parts.Length; i++)
            {
                string path = string.Join("\\", parts.Take(i));
                using (RegistryKey b = Reg.Base(hive), k = b.OpenSubKey(path))
                    if (k == null) { newKeys.Add(Tuple.Create(hive, path)); return; }
            }
        }

        public void Keep(IEnumerable<RegValue> vs) { foreach (RegValue v in vs) Keep(v.Hive, v.Key, v.Name); }

        public void Dispose()
        {
            foreach (var t in Enumerable.Reverse(values))
            {
                if (t.Item2 == null) Reg.Delete(t.Item1.Hive, t.Item1.Key, t.Item1.Name);
                else Reg.Write(t.Item1.Hive, t.Item1.Key, t.Item1.Name, t.Item2, t.Item3);
            }
            foreach (var k in newKeys)
                using (RegistryKey b = Reg.Base(k.Item1)) b.DeleteSubKeyTree(k.Item2, false);
            for (int i = 0; i < EnvNames.Length; i++) Environment.SetEnvironmentVariable(EnvNames[i], oldEnv[i]);
            foreach (string f in Directory.GetFiles(Root, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(Root, true);
        }
    }
}
