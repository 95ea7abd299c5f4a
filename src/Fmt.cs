/*
 * Formats a byte count as text in binary, 1024-step units up to TB.
 */
namespace RenlaNix
{
    internal static class Fmt
    {
        public static string Bytes(long b)
        {
            if (b < 1024) return b + " B";
            double v = b;
            string[] units = { "KB", "MB", "GB", "TB" };
            int i = -1;
            do { v /= 1024; i++; } while (v >= 1024 && i < units.Length - 1);
            // One decimal shows below 100, so 1536 gives "1.5 KB" and 153600 gives "150 KB"; past
            // TB the number simply grows.
            return v.ToString(v >= 100 ? "0" : "0.0") + " " + units[i];
        }
    }
}
