/*
 * Thin helpers over the 64-bit registry view for reading, writing and deleting single values. It
 * also provides a text form of values used for backups and a loose equality check. Each call opens
 * and disposes its own base key and subkey.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace RenlaNix
{
    internal static class Reg
    {
        public static RegistryKey Base(RegistryHive h)
        {
            // With Registry64, WOW6432Node paths must be written out explicitly to reach 32-bit
            // keys.
            return RegistryKey.OpenBaseKey(h, RegistryView.Registry64);
        }

        public static object Read(RegistryHive h, string key, string name, out RegistryValueKind kind)
        {
            kind = RegistryValueKind.Unknown;
            // A missing key or value returns null with kind left as Unknown.
            using (RegistryKey b = Base(h), k = b.OpenSubKey(key))
            {
                if (k == null) return null;
                // Environment names stay unexpanded, so ExpandString values read back as they are
                // stored.
                object v = k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (v == null) return null;
                kind = k.GetValueKind(name);
                return v;
            }
        }

        public static object Read(RegistryHive h, string key, string name)
        {
            RegistryValueKind k;
            return Read(h, key, name, out k);
        }

        public static void Write(RegistryHive h, string key, string name, object value, RegistryValueKind kind)
        {
            // CreateSubKey creates any missing keys along the path and opens the key as writable.
            using (RegistryKey b = Base(h), k = b.CreateSubKey(key))
                k.SetValue(name, value, kind);
        }

        public static void Delete(RegistryHive h, string key, string name)
        {
            using (RegistryKey b = Base(h), k = b.OpenSubKey(key, true))
            {
                // A missing key or value is ignored.
                if (k != null) k.DeleteValue(name, false);
            }
        }

        // Backups are plain text "kind|data", or "ABSENT" when there was
        // no value.
        public static string Serialize(object v, RegistryValueKind kind)
        {
            // For example, DWord 1 gives "DWord|1"; a multi-string is joined with NUL characters,
            // which Deserialize splits on again.
            if (v == null) return "ABSENT";
            switch (kind)
            {
                case RegistryValueKind.Binary:
                    return "Binary|" + Convert.ToBase64String((byte[])v);
                case RegistryValueKind.MultiString:
                    return "MultiString|" + string.Join("\0", (string[])v);
                default:
                    return kind + "|" + Convert.ToString(v);
            }
        }

        public static object Deserialize(string s, out RegistryValueKind kind)
        {
            int i = s.IndexOf('|');
            // s must contain a '|'; "ABSENT" has none and must be handled before this call. The
            // data is everything after the first '|', so it may itself contain '|'.
            kind = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), s.Substring(0, i));
            string rest = s.Substring(i + 1);
            switch (kind)
            {
                case RegistryValueKind.DWord: return int.Parse(rest);
                case RegistryValueKind.QWord: return long.Parse(rest);
                case RegistryValueKind.Binary: return Convert.FromBase64String(rest);
                case RegistryValueKind.MultiString: return rest.Split('\0');
                default: return rest;
            }
        }

        public static bool Same(object current, object desired)
        {
            // Null matches only null. Otherwise both sides are compared as text ignoring case, so
            // DWord 1 matches the string "1".
            if (current == null || desired == null) return current == desired;
            return string.Equals(Convert.ToString(current), Convert.ToString(desired),
                                 StringComparison.OrdinalIgnoreCase);
        }
    }
}
