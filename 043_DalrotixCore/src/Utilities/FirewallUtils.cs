/*
 * Builds netsh advfirewall batch scripts that first delete every rule for a program and then add
 * allow rules for it, and hands each script to ScriptUtils.RunElevatedShellScript, returning its
 * bool. Deleting by program before adding means repeated calls replace the rules instead of
 * stacking copies.
 */
using System.IO;

namespace Dalrotix.Core.Utilities
{
    internal static class FirewallUtils
    {
        public static bool EnsurePortsOpen(string exeName, int[] ports, string ruleName)
        {
            // Inbound only, one TCP and one UDP rule limited to the given local ports; ports {80,
            // 443} become "localport=80,443". After each add, IF ERRORLEVEL 1 EXIT 1 ends the
            // script with code 1 if netsh failed, while the delete has no such check, so having no
            // old rule does not stop the script.
            var shellCommand = string.Format(@"
netsh advfirewall firewall delete rule all program = ""{0}""
netsh advfirewall firewall add rule name=""{1} TCP"" action=allow program = ""{0}"" enable = yes localport={2} remoteport = any protocol = tcp dir = in
IF ERRORLEVEL 1 EXIT 1
netsh advfirewall firewall add rule name=""{1} UDP"" action=allow program = ""{0}"" enable = yes localport={2} remoteport = any protocol = udp dir = in
IF ERRORLEVEL 1 EXIT 1
",
                exeName,
                ruleName,
                string.Join(",", ports));

            return ScriptUtils.RunElevatedShellScript("EnsurePortsOpen", shellCommand);
        }

        public static bool EnsureProgramOpen(string scriptName, string exeName, string ruleName)
        {
            // Adds an outbound and an inbound TCP rule, both named "{1} TCP", with no port limit
            // and no error checks; the leading spaces of the later lines are part of the script
            // text.
            string script = string.Format(@"netsh advfirewall firewall delete rule all program = ""{0}""
                                               netsh advfirewall firewall add rule name=""{1} TCP"" dir=out program=""{0}"" action=allow remoteport = any protocol = tcp
                                               netsh advfirewall firewall add rule name=""{1} TCP"" dir=in program=""{0}"" action=allow remoteport = any protocol = tcp",
                exeName, ruleName);

            return ScriptUtils.RunElevatedShellScript(scriptName, script);
        }

		/// <summary>
		/// Opens two programs found in applicationPath, each getting its display name as the rule
		/// name and an outbound plus an inbound TCP rule for any profile.
		/// </summary>
		public static bool EnsureProgramAndPortsAreOpen(string applicationPath)
		{
            var dalrotixName = "DalroTix Website Auditor";
		    var dalrotixPath = Path.Combine(applicationPath, "Dalrotix.Windows.exe");

            var phantomJsName = "DalroTix JavaScript Crawler";
		    var phantomJsPath = Path.Combine(applicationPath, "phantomjs.exe");

            // Each program's delete line comes right before its own two add lines, so {0}/{1} and
            // {2}/{3} form two independent blocks.
            var shellCommand = string.Format(@"netsh advfirewall firewall delete rule all program = ""{0}""
                                               netsh advfirewall firewall add rule name=""{0}"" profile=any dir=out program=""{1}"" action=allow remoteport=any protocol=tcp
                                               netsh advfirewall firewall add rule name=""{0}"" profile=any dir=in program=""{1}"" action=allow remoteport=any protocol=tcp
                                               netsh advfirewall firewall delete rule all program = ""{2}""
                                               netsh advfirewall firewall add rule name=""{2}"" profile=any dir=out program=""{3}"" action=allow remoteport=any protocol=tcp
                                               netsh advfirewall firewall add rule name=""{2}"" profile=any dir=in program=""{3}"" action=allow remoteport=any protocol=tcp",
                dalrotixName, dalrotixPath, phantomJsName, phantomJsPath);

            return ScriptUtils.RunElevatedShellScript("DalroTix_Allow_Firewall_Rules", shellCommand);
        }

    }
}
