/*
 * Reads the Mac's hardware UUID by running ioreg for IOPlatformExpertDevice and extracting the
 * quoted IOPlatformUUID value from its output.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Dalrotix.Licensing
{
    public static class MacFingerPrint
    {
        public static string Id()
        {
            string ret;
            using (Process p = new Process())
            {
                Regex r = new Regex("\"IOPlatformUUID\" = \"(\\S+)\"");
                p.StartInfo = new ProcessStartInfo("/usr/sbin/ioreg", "-c IOPlatformExpertDevice");
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.Start();

                using (var sr = p.StandardOutput)
                {
                    string commandResult = sr.ReadToEnd();
                    // If the output has no match, Captures is empty and indexing it throws
                    // ArgumentOutOfRangeException instead of returning null.
                    ret = r.Match(commandResult).Groups[1].Captures[0].Value;
                }
            }

            return ret;
        }
    }
}
