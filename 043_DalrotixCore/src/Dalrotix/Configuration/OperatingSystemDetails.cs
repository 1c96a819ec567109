/*
 * Reports the OS family, process architecture and OS version as strings, each computed once when
 * the class is first used. The resolve helpers receive the platform checks and runtime values as
 * parameters instead of querying them.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Dalrotix.Configuration;

internal static partial class OperatingSystemDetails
{
    public const string Unknown = "Unknown";

    public static string Family { get; } = ResolveFamily(
        OperatingSystem.IsMacOS(),
        OperatingSystem.IsMacCatalyst(),
        OperatingSystem.IsWindows(),
        OperatingSystem.IsLinux());

    public static string Architecture { get; } = RuntimeInformation.ProcessArchitecture.ToString();
    
    public static string Version { get; } = ResolveVersion(
        OperatingSystem.IsWindows(),
        OperatingSystem.IsMacOS(),
        RuntimeInformation.OSDescription,
        Environment.OSVersion.Version);

    internal static string ResolveFamily(bool macOS, bool macCatalyst, bool windows, bool linux)
    {
        // The first true flag wins, so with several flags set, macOS takes precedence over Mac
        // Catalyst, Windows and Linux.
        if (macOS)
            return "MacOS";
        if (macCatalyst)
            return "Mac Catalyst";
        if (windows)
            return "Windows";
        if (linux)
            return "Linux";
        return Unknown;
    }
    
    internal static string ResolveVersion(bool windows, bool macOS, string description, Version osVersion)
    {
        if (windows)
        {
            // The version is the first run of three dot-separated numbers in the description; for
            // example, "Microsoft Windows 10.0.19045" gives "10.0.19045".
            var match = WindowsVersionPattern().Match(description);
            return match is { Success: true }
                ? match.Value
                : Unknown;
        }
        // Any other platform, Linux included, reports Unknown.
        if (macOS)
            return osVersion.ToString();
        return Unknown;
    }

    /// <summary>
    /// The 250 ms match timeout makes a slow match throw RegexMatchTimeoutException.
    /// </summary>
    [GeneratedRegex(@"\d+\.\d+\.\d+", RegexOptions.None, 250)]
    private static partial Regex WindowsVersionPattern();
}
