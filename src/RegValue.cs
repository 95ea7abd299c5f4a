/*
 * Holds one registry value's hive, key path, name and kind, together with a Value and a Default.
 */
using Microsoft.Win32;

namespace RenlaNix
{
    internal class RegValue
    {
        public RegistryHive Hive;
        public string Key;
        public string Name;
        public RegistryValueKind Kind;
        public object Value;
        public object Default;

        /// <summary>
        /// Name used in the backup store; for example, hive CurrentUser, key Software\X and name N
        /// give "reg:CurrentUser\Software\X\N".
        /// </summary>
        public string BackupKey { get { return "reg:" + Hive + @"\" + Key + @"\" + Name; } }
    }
}
