using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Dalrotix.HtmlParser;

namespace Dalrotix.Core.Extensions;

public static class ApplicationVersionExtensions
{
    public static Version CurrentVersion = Assembly.GetAssembly(typeof(IAssemblyMarker)).GetName().Version;
    public static Version CurrentNormalisedVersion = new Version(CurrentVersion.Major, CurrentVersion.Minor);

    public static string ThreePartVersionNumber(string versionNumber)
    {
        // The unescaped dot matches any character, so "1x2x3x4" also matches; a three-part input
        // is returned unchanged.
        if (Regex.IsMatch(versionNumber, @"(^[0-9]+.[0-9]+.[0-9]+.[0-9]+$)"))
        {
            //  cut off last version number if it is 4 part version.
            var lastPointPosition = versionNumber.LastIndexOf('.');
            if (lastPointPosition >= 0)
                versionNumber = versionNumber.Substring(0, lastPointPosition);
        }

        return versionNumber;
    }

    public static FileVersionInfo GetFileVersion()
    {
        try
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetAssembly(typeof(IAssemblyMarker)).Location);
        }
        catch
        {
            //  do nothing.
        }

        // Null when the assembly location cannot be read; callers must handle it.
        return null;
    }

    public static string GetFileVersionAsString()
    {
        return GetFileVersion()?.ProductVersion;
    }

    public static string GetVersionBuildDataAsString()
    {

        try
        {
            var fileInfo = new FileInfo(Assembly.GetAssembly(typeof(IAssemblyMarker)).Location);
            // Creation time of the assembly file stands in for the build time.
            var timestamp = fileInfo.CreationTime;
            //  Use the round-trip format specifier "o" instead of long date format here ("g") - the long date format did not work with Spanish and other traditional date formats.
            return timestamp.ToString("o");
        }
        catch
        {
            //  do nothing.
        }

        return "Unknown";
    }

    public static bool WasAuditedWithPreviousVersion(this Core.WebsiteAuditor.WebsiteAuditCrawl websiteAuditCrawl)
    {
        var wasAuditedVersion = new Version(websiteAuditCrawl.VersionMajor, websiteAuditCrawl.VersionMinor);
        // Compares major and minor only, so 9.2 against a current 9.3 is true and the same minor
        // is false.
        return wasAuditedVersion.CompareTo(CurrentNormalisedVersion) < 0;
    }
}
