using System.Diagnostics;

namespace RenlaNix
{
    internal static class Proc
    {
        public static string Run(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using (var p = Process.Start(psi))
            {
                // Reads all of stdout, then all of stderr. The result is stdout followed by
                // stderr.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                // The exit code is not checked. Only the output text is returned.
                p.WaitForExit(30000);
                return output;
            }
        }
    }
}
