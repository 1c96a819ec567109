using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Crawler.Shopify;

/// <summary>
/// Defaults applied when an audit targets a password-protected shop; the paths are merged into the
/// audit's exclusion list.
/// </summary>
internal static class ShopifyCrawlDefaults
{
    /// <summary>
    /// The path Shopify uses for its storefront password screen.
    /// </summary>
    public const string PasswordGatePath = "/password";

    /// <summary>
    /// A trailing asterisk is kept as written, so "/checkouts*" covers every checkout sub-path
    /// while the other entries are plain paths.
    /// </summary>
    public static readonly IReadOnlyList<string> ExcludedPaths = new[]
    {
        "/admin",
        "/cart",
        "/checkouts*",
        "/account/login",
        "/account/register",
    };

    /// <summary>
    /// True only for an absolute start URL and an audit carrying at least one of the password or
    /// signature values; a null audit is never treated as a shop.
    /// </summary>
    public static bool AppliesTo(string startUrl, WebsiteAudit audit)
    {
        if (audit is null)
        {
            return false;
        }

        if (!Uri.TryCreate(startUrl, UriKind.Absolute, out _))
        {
            return false;
        }

        return !string.IsNullOrEmpty(audit.ShopifyPassword)
            || !string.IsNullOrEmpty(audit.ShopifySignature)
            || !string.IsNullOrEmpty(audit.ShopifySignatureInput);
    }

    /// <summary>
    /// The path comparison is ordinal, so "/Password" or "/password/" does not count as the gate.
    /// </summary>
    public static bool IsPasswordGateRedirect(string redirectedUrl) =>
        Uri.TryCreate(redirectedUrl, UriKind.Absolute, out var landing)
        && string.Equals(landing.AbsolutePath, PasswordGatePath, StringComparison.Ordinal);

    /// <summary>
    /// Uses the redirected URL unless the first response landed on the password gate. In that case
    /// the audit start URL is kept when it is on the same origin, its path is moved onto the gate's
    /// origin when only the scheme or port differ, and the shop root is used for any other host.
    /// </summary>
    public static string ResolveAuditUrlAfterRedirect(string? originalUrl, string? redirectedUrl)
    {
        // Without a redirect the original URL is returned unchanged, which may itself be null.
        if (string.IsNullOrEmpty(redirectedUrl))
        {
            return originalUrl!;
        }

        if (!IsPasswordGateRedirect(redirectedUrl))
        {
            return redirectedUrl;
        }

        var landing = new Uri(redirectedUrl);
        var fallback = landing.GetLeftPart(UriPartial.Authority);

        if (!Uri.TryCreate(originalUrl, UriKind.Absolute, out var original)
            || !string.Equals(original.Host, landing.Host, StringComparison.OrdinalIgnoreCase))
        {
            return fallback + "/";
        }

        return string.Equals(
                original.GetLeftPart(UriPartial.Authority),
                fallback,
                StringComparison.OrdinalIgnoreCase)
            ? originalUrl!
            : fallback + original.PathAndQuery;
    }

    /// <summary>
    /// Merges the default exclusions into <paramref name="existing"/> (newline list). User entries
    /// are kept and missing defaults are appended; leading and trailing blank lines are dropped.
    /// Returns the defaults that were actually added so the caller can log them.
    /// </summary>
    public static (string Updated, IReadOnlyList<string> Added) MergeExcludedPaths(string? existing)
    {
        // Lines are trimmed of CR, spaces and tabs, so CRLF input comes back joined with bare
        // "\n".
        var resultLines = (existing ?? string.Empty)
            .Split('\n')
            .Select(line => line.Trim('\r', ' ', '\t'))
            .ToList();

        // Matching is case-insensitive, so a user entry "/Admin" stops "/admin" being added again.
        var present = new HashSet<string>(
            resultLines.Where(l => l.Length > 0),
            StringComparer.OrdinalIgnoreCase);

        var added = new List<string>();
        foreach (var requiredPath in ExcludedPaths)
        {
            // Add also records the default, so a repeated entry in the defaults list would be
            // appended only once.
            if (!present.Add(requiredPath))
            {
                continue;
            }

            resultLines.Add(requiredPath);
            added.Add(requiredPath);
        }

        // Drop blank lines at the start and end so the value does not keep growing across retests.
        while (resultLines.Count > 0 && resultLines[0].Length == 0)
        {
            resultLines.RemoveAt(0);
        }

        // Interior blank lines are kept; only the ends are trimmed.
        while (resultLines.Count > 0 && resultLines[resultLines.Count - 1].Length == 0)
        {
            resultLines.RemoveAt(resultLines.Count - 1);
        }

        return (string.Join('\n', resultLines), added);
    }
}
