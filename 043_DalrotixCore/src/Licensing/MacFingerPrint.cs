/*
 * Reads the macOS platform UUID by running ioreg and pulling the IOPlatformUUID value out of its
 * text output.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Dalrotix.Core.Licensing
{
    internal static class MacFingerPrint
    {
        ///<summary>
        /// Returns the machine-id by running the ioreg -c IOPlatformExpertDevice utility
        ///</summary>
        internal static string Id()
        {
            using (var process = new Process())
            {
                var pattern = new Regex("\"IOPlatformUUID\" = \"(\\S+)\"");
                // UseShellExecute is off because redirecting standard output requires it, and the
                // whole output is read before matching.
                process.StartInfo = new ProcessStartInfo("/usr/sbin/ioreg", "-c IOPlatformExpertDevice")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                process.Start();
                using (var standardOutput = process.StandardOutput)
                {
                    var result = standardOutput.ReadToEnd();
                    var match = pattern.Match(result);
                    // Group 1 holds the run of non-whitespace characters inside the quotes after
                    // IOPlatformUUID =. With no match, its Captures collection is empty and
                    // indexing [0] throws ArgumentOutOfRangeException.
                    return match.Groups[1].Captures[0].Value;
                }
            }
        }
    }
}
