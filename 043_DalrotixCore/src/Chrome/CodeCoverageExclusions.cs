using System.Buffers;
using System.Collections.Frozen;
using System.Linq;

namespace Dalrotix.Core.Chrome;

/// <summary>
/// Detects resources that come from third-party tooling or from the platform or framework a site runs on:
/// bot protection, tag managers, analytics, consent, monitoring, testing, and platform or framework runtimes.
/// The site neither authors nor can act on the unused code in such resources.
/// <para>
/// The matching avoids building paths or slicing strings into new ones. Paths are <see cref="ReadOnlySpan{T}"/>
/// of <see cref="char"/>, and the rules live in frozen data structures for alternate lookup.
/// The result is a decision made without allocating.
/// </para>
/// </summary>
internal static class CodeCoverageExclusions
{
    /// <summary>
    /// First path segments that mark a resource as excluded, each with the prefixes the rest of the path must start with.
    /// An empty prefix excludes everything under the segment.
    /// </summary>
    private static readonly FrozenDictionary<string, string[]> ByFirstSegment =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["cdn-cgi"]            = [""], // Cloudflare.
            ["akam"]               = [""], // Akamai.
            ["_Incapsula_Resource"]= [""], // Incapsula/Imperva.
            ["149e9513-01fa-4fb0-aad4-566afd725d1b"] = ["/2d206a39-8ed7-437e-a3be-862e0f06eea3/"],

            ["_vercel"]   = ["/insights/", "/speed-insights/"], // Vercel Web Analytics and Speed Insights.
            [".netlify"]  = ["/scripts/"],                      // Netlify.

            ["cdn"]        = ["/shopifycloud/", "/wpm/", "/s/trekkie."],  // Shopify platform scripts.
            ["checkouts"]  = ["/internal/"],                               // Shopify checkout.
            [".well-known"]= ["/shopify/"],                                // Shopify web pixels.

            ["hs"]         = ["/hsstatic/", "/scriptloader/", "/cta/"],    // HubSpot.
            ["_hcms"]      = [""],                                         // HubSpot CMS.

            ["detroitchicago"] = [""], // Ezoic.
            ["porpoiseant"]    = [""], // Ezoic.
            ["ezais"]          = [""], // Ezoic.
            ["optimizely-edge"]= [""], // Optimizely.
            ["optimizelyjs"]   = [""], // Optimizely.
        }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Prefixes of a first path segment that carries a version or id after the product name.
    /// </summary>
    private static readonly string[] FirstSegmentPrefixes = ["wpm@", "web-pixels@", "web-pixels-manager@", "_fs-ch-"];

    /// <summary>
    /// Folders that are excluded wherever they appear in a path.
    /// </summary>
    private static readonly string[] Folders =
    [
        "/wp-includes/",            // WordPress core.
        "/internal/jscript/dwac-",  // Salesforce Commerce Cloud (Demandware) analytics.
    ];

    /// <summary>
    /// Magento 2 core modules. The path of these is /static/({version}/)({area}/{vendor}/{theme}/{locale}/) followed by the module,
    /// so the rule skips those four segments before matching.
    /// </summary>
    private static readonly string[] MagentoCoreModules =
        ["mage/", "requirejs/", "jquery/", "knockoutjs/", "underscore.js", "Magento_"];

    /// <summary>
    /// Whole filenames, matched ignoring case.
    /// </summary>
    private static readonly FrozenSet<string> FileNames = FrozenSet.ToFrozenSet(
    [
        "utag.js", "utag.sync.js",                                              // Tealium iQ.
        "otSDKStub.js", "otBannerSdk.js",                                       // OneTrust consent.
        "ppms.js",                                                              // Piwik PRO.
        "capig-events.js",                                                      // Meta Conversions API Gateway.
        "AppMeasurement.js", "AppMeasurement.min.js",                           // Adobe Analytics.
        "elastic-apm-rum.umd.js", "elastic-apm-rum.umd.min.js",                 // Elastic APM RUM agent.
        "adrum.js", "adrum-latest.js",                                          // AppDynamics.
        "mpulse.js", "boomerang.js", "boomerang.min.js", "boomerang-latest.js", // mPulse and Boomerang.
        "boomerang-latest.min.js",
        "gtm.js",                                                               // Google Tag Manager (only with a container id in the query).
    ], StringComparer.OrdinalIgnoreCase);

    private static readonly FrozenSet<string>.AlternateLookup<ReadOnlySpan<char>> FileNameLookup
        = FileNames.GetAlternateLookup<ReadOnlySpan<char>>();

    /// <summary>
    /// Prefixes of script filenames that carry a version, variant or id after the product name.
    /// </summary>
    private static readonly string[] FileNamePrefixes =
    [
        "ruxitagentjs_",            // Dynatrace.
        "adrum-",                   // AppDynamics.
        "AppMeasurement_Module_",   // Adobe Analytics modules.
        "nr-loader-", "nr-spa-", "nr-spa.", "nr-full-", "nr-full.", "nr-rum-", "nr-rum.", // New Relic browser agent.
        "vwo_test_", "wingify_test_",   // VWO.
        "trekkie.storefront.",      // Shopify Trekkie.
        "shopify-boomerang-",       // Shopify Boomerang.
        "mpulse.",                  // mPulse.
    ];

    /// <summary>
    /// Filename prefixes followed by a hash or id, whether it is hex or decimal, and the minimum number of its digits.
    /// </summary>
    private static readonly (string Prefix, bool Hex, int Minimum)[] HashedFileNames =
    [
        ("launch-", Hex: true, Minimum: 8),          // Adobe Launch library.
        ("satelliteLib-", Hex: true, Minimum: 8),    // Adobe Dynamic Tag Management library.
        ("utag.", Hex: false, Minimum: 1),           // Tealium utag.{id}.js.
    ];

    /// <summary>
    /// Next.js chunks folder. Only the runtime chunks directly in it are excluded; the app's own chunks are measured.
    /// </summary>
    private const string NextChunks = "/_next/static/chunks/";

    private static readonly string[] NextRuntimeChunks =
        ["webpack-", "framework-", "main-", "main-app-", "polyfills-", "turbopack-"];

    private static readonly SearchValues<char> HexDigits = SearchValues.Create("0123456789abcdefABCDEF");
    private static readonly SearchValues<char> Digits = SearchValues.Create("0123456789");

    /// <summary>
    /// Indicates whether the URL is for a resource whose code coverage is not reported.
    /// </summary>
    public static bool IsExcluded(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return false;
        }

        var path = url.AsSpan();
        var scheme = path.IndexOf("://".AsSpan(), StringComparison.Ordinal);
        if (scheme < 0)
        {
            return false;
        }

        // Split at the path boundary; the host is never matched.
        var authority = path[(scheme + 3)..];
        // No slash before the query or fragment means an empty path, which never matches.
        var pathStart = authority.IndexOfAny("/?#");
        if (pathStart < 0 || authority[pathStart] != '/')
        {
            return false;
        }

        // Segment and filename matching is done on the path alone; the query is passed on separately.
        var afterAuthority = authority[pathStart..];
        var queryStart = afterAuthority.IndexOfAny("?#");
        var requestPath = queryStart < 0 ? afterAuthority : afterAuthority[..queryStart];
        // The fragment is dropped; only text after '?' counts as the query.
        var query = queryStart >= 0 && afterAuthority[queryStart] == '?'
            ? afterAuthority[(queryStart + 1)..]
            : [];

        return MatchesFirstSegment(requestPath)
               || MatchesFolder(requestPath)
               || MatchesFileName(requestPath, query);
    }

    /// <summary>
    /// Matches the first path segment against the segment prefixes and the named segments.
    /// </summary>
    private static bool MatchesFirstSegment(ReadOnlySpan<char> path)
    {
        // The path always starts with '/' here, as IsExcluded checks before calling.
        var afterLeadingSlash = path[1..];
        var segmentEnd = afterLeadingSlash.IndexOf('/');
        var firstSegment = segmentEnd < 0 ? afterLeadingSlash : afterLeadingSlash[..segmentEnd];
        if (firstSegment.IsEmpty)
        {
            return false;
        }

        // Checked before the named segments, since these carry a version or id and cannot be
        // looked up whole.
        foreach (var prefix in FirstSegmentPrefixes)
        {
            if (firstSegment.StartsWith(prefix.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        if (!ByFirstSegment.GetAlternateLookup<ReadOnlySpan<char>>().TryGetValue(firstSegment, out var prefixes))
        {
            return false;
        }

        var rest = afterLeadingSlash[firstSegment.Length..];
        foreach (var prefix in prefixes)
        {
            // An empty prefix matches any rest, including a path that is just the segment.
            if (prefix.Length == 0 || rest.StartsWith(prefix.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool MatchesFolder(ReadOnlySpan<char> path)
    {
        foreach (var folder in Folders)
        {
            if (path.Contains(folder.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        if (IsMagentoCore(path))
        {
            return true;
        }

        // Case-sensitive, unlike the other folders.
        var marker = path.IndexOf(NextChunks.AsSpan(), StringComparison.Ordinal);
        if (marker < 0)
        {
            return false;
        }

        var file = path[(marker + NextChunks.Length)..];

        // Only files directly in the chunks folder, never in a folder beneath it.
        if (file.Contains('/'))
        {
            return false;
        }

        foreach (var runtime in NextRuntimeChunks)
        {
            if (file.StartsWith(runtime.AsSpan(), StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The core modules of a Magento 2 store, under the frontend or the adminhtml area.
    /// </summary>
    private static bool IsMagentoCore(ReadOnlySpan<char> path)
    {
        var marker = path.IndexOf("/static/".AsSpan(), StringComparison.Ordinal);
        if (marker < 0)
        {
            return false;
        }

        var rest = path[(marker + "/static/".Length)..];
        // An optional version segment, e.g. /static/version1700000000/frontend/..., is skipped
        // first.
        if (rest.StartsWith("version".AsSpan(), StringComparison.Ordinal))
        {
            var slash = rest.IndexOf('/');
            if (slash < 0)
            {
                return false;
            }

            rest = rest[(slash + 1)..];
        }

        if (!rest.StartsWith("frontend/".AsSpan(), StringComparison.Ordinal) &&
            !rest.StartsWith("adminhtml/".AsSpan(), StringComparison.Ordinal))
        {
            return false;
        }

        var afterLocale = rest;
        // Skips area, vendor, theme and locale: frontend/Vendor/theme/en_US/ leaves the module
        // path.
        for (var skipped = 0; skipped < 4; skipped++)
        {
            var slash = afterLocale.IndexOf('/');
            if (slash < 0)
            {
                return false;
            }

            afterLocale = afterLocale[(slash + 1)..];
        }

        foreach (var module in MagentoCoreModules)
        {
            // underscore.js must match whole; the others are folder or module-name prefixes.
            if (module == "underscore.js"
                    ? afterLocale.Equals(module.AsSpan(), StringComparison.Ordinal)
                    : afterLocale.StartsWith(module.AsSpan(), StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Is the filename a hashed one described in <see cref="HashedFileNames"/>
    /// </summary>
    private static bool IsHashedFileName(ReadOnlySpan<char> fileName)
    {
        foreach (var (prefix, hex, minimum) in HashedFileNames)
        {
            if (!fileName.StartsWith(prefix.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var hash = fileName[prefix.Length..];
            // Counts the leading run of digits; with none outside the set the run is the whole
            // rest.
            var digits = hash.IndexOfAnyExcept(hex ? HexDigits : Digits);
            if (digits < 0)
            {
                digits = hash.Length;
            }

            // The digits must end the name or be followed by '-' or '.'. For example utag.12.js
            // gives 2 digits then '.', so it matches, while launch-abc.js has 3 hex digits, below
            // 8.
            if (digits >= minimum && (digits == hash.Length || hash[digits] is '-' or '.'))
            {
                return true;
            }
        }

        return false;
    }

    private static bool MatchesFileName(ReadOnlySpan<char> path, ReadOnlySpan<char> query)
    {
        var lastSlash = path.LastIndexOf('/');
        var fileName = path[(lastSlash + 1)..];
        if (fileName.IsEmpty)
        {
            return false;
        }

        // gtag/js is only excluded when the query carries an id.
        if (fileName.Equals("js".AsSpan(), StringComparison.Ordinal))
        {
            // Tested before the set because "js" alone is too common a filename to exclude.
            return path.EndsWith("/gtag/js".AsSpan(), StringComparison.OrdinalIgnoreCase) &&
                   query.Contains("id=".AsSpan(), StringComparison.Ordinal);
        }

        if (FileNameLookup.Contains(fileName))
        {
            // gtm.js is only excluded with a GTM container id in the query.
            return !fileName.Equals("gtm.js".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                   query.Contains("id=GTM-".AsSpan(), StringComparison.Ordinal);
        }

        // Prefix and hash rules apply to scripts only; stylesheets with these names are measured.
        if (!fileName.EndsWith(".js".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        foreach (var prefix in FileNamePrefixes)
        {
            if (fileName.StartsWith(prefix.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return IsHashedFileName(fileName);
    }
}
