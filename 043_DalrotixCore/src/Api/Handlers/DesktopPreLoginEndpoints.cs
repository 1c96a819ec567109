using System.Collections.Frozen;
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Http;

namespace Dalrotix.Core.Api.Handlers;

/// <summary>
/// The list of API endpoints (relative URL paths) that may be called
/// before the user has logged in.
/// </summary>
public static class DesktopPreLoginEndpoints
{
    /// <summary>
    /// The endpoint paths allowed before login, compared ordinal-ignore-case.
    /// </summary>
    private static readonly FrozenSet<string> Paths = new HashSet<string>(
        [
            "/Settings/GetProxySettings",
            "/Settings/SaveProxySettings",
            "/Settings/HasInternetConnection",
            "/Application/UpdateApplicationMode",
            "/Application/IsUpdateAvailable",
            "/Application/ConnectedToLicenseService",
            "/Application/GetMachineId",
            "/Account/CurrentSubscriptionLicense",
            "/Application/Init",
            "/Application/Close",
            "/Application/UpdateLocale",
            "/Settings/Version",
            "/Settings/TruncatedVersion",
            "/Application/GetChromeInfo",
            "/Application/CheckSystemCompliance",
            "/Application/ForceClose",
            "/Account/DesktopLogin",
            "/Account/WebLogin",
            "/Account/ResetPassword"
        ],
        StringComparer.OrdinalIgnoreCase).ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets the paths deliberately left off the allowlist.
    /// </summary>
    public static ReadOnlyCollection<string> DeliberatelyExcluded { get; } = new ReadOnlyCollection<string>(
    [
        "/Settings/GetSettings",
        "/Settings/GetServerSettings",
        "/Settings/ReloadSettings",
        "/Application/SaveFile"
    ]);

    /// <summary>
    /// Gets the full set of paths allowed before login.
    /// </summary>
    public static ReadOnlyCollection<string> All { get; } = Paths.ToList().AsReadOnly();

    /// <summary>
    /// Whether <paramref name="path"/> is on the allowlist.
    /// </summary>
    public static bool Allows(PathString path)
    {
        // A missing path is never allowed.
        if (!path.HasValue) return false;

        // Normalise a trailing slash off so that appending one cannot
        // side-step this check.
        var value = path.Value!;
        // The length check keeps a bare "/" from being trimmed to an empty string. Every trailing
        // slash is removed, so "/Settings/Version//" matches "/Settings/Version".
        if (value.Length > 1 && value.EndsWith('/')) value = value.TrimEnd('/');

        // Matching is exact apart from letter case, so a prefix or sub-path of a listed entry does
        // not match.
        return Paths.Contains(value);
    }
}
