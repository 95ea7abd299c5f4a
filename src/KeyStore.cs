/*
 * Keeps string pairs in memory and mirrors them to a file in Paths.DataDir. Each line holds the
 * key, a tab, then the value as base64 of its UTF-8 bytes. The constructor loads the file once.
 * Every change rewrites the whole file while holding the same lock that guards reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RenlaNix
{
    // Small text file of key/value pairs, values base64 so they survive
    // any character.
    internal class KeyStore
    {
        private readonly string file;
        private readonly Dictionary<string, string> map = new Dictionary<string, string>();
        private readonly object gate = new object();

        public KeyStore(string fileName)
        {
            file = Path.Combine(Paths.DataDir, fileName);
            try
            {
                if (!File.Exists(file)) return;
                foreach (string line in File.ReadAllLines(file))
                {
                    int i = line.IndexOf('\t');
                    // Lines without a tab, or starting with one, are skipped.
                    if (i <= 0) continue;
                    map[line.Substring(0, i)] = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(i + 1)));
                }
            }
            catch { }
        }

        private void Save()
        {
            File.WriteAllLines(file, map.Select(kv => kv.Key + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(kv.Value))).ToArray());
        }

        public bool Has(string k) { lock (gate) return map.ContainsKey(k); }
        /// <summary>
        /// A missing key gives null.
        /// </summary>
        public string Get(string k) { string v; lock (gate) return map.TryGetValue(k, out v) ? v : null; }
        public void Set(string k, string v) { lock (gate) { map[k] = v; Save(); } }
        /// <summary>
        /// An existing value is kept, so the first value written for a key wins.
        /// </summary>
        public void SetOnce(string k, string v) { lock (gate) { if (map.ContainsKey(k)) return; map[k] = v; Save(); } }
        public void Remove(string k) { lock (gate) { if (map.Remove(k)) Save(); } }
        /// <summary>
        /// Prefix matching is ordinal and case-sensitive; the list is a copy taken under the lock.
        /// </summary>
        public List<string> KeysStartingWith(string prefix) { lock (gate) return map.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList(); }
    }
}
