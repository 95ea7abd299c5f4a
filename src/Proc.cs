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
                // Stderr is read alongside stdout, so a full stderr pipe can't stall the child.
                // The result is stdout followed by stderr.
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd() + error.Result;
                // The exit code is not checked. Only the output text is returned.
                p.WaitForExit(30000);
                return output;
            }
        }
    }
}
