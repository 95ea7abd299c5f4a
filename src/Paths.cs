/*
 * Supplies the per-user data folder, RenlaNix under LocalApplicationData.
 */
using System;
using System.IO;

namespace RenlaNix
{
    internal static class Paths
    {
        public static string DataDir
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "RenlaNix");
                // Runs on every read, so the folder exists before any caller writes to it; an
                // existing folder is left as it is.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
