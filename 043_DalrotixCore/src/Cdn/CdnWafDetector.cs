/*
 * Identifies CDN and WAF providers in an HTTP response by testing header names against an
 * exact-name table and a prefix list, searching the x-cdn and server values for product names, and
 * reading cookie names out of Set-Cookie. Every hit is OR-combined into one CdnWafProvider value,
 * so a response can report several providers, and None means nothing matched. Both Detect
 * overloads make one pass over the headers and keep the three values needed later. The value and
 * cookie checks then run once, after the loop. The cookie-name parsing and matching helpers are
 * also exposed for callers that only hold cookie names.
 */
using System.Collections.Frozen;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace Dalrotix.Core.Cdn;

/// <summary>
/// Detects CDN and WAF providers from HTTP response headers.
/// </summary>
public static class CdnWafDetector
{
    // Exact-match headers → provider
    private static readonly FrozenDictionary<string, CdnWafProvider> HeaderToProvider = new Dictionary<string, CdnWafProvider>(StringComparer.OrdinalIgnoreCase)
    {
        ["cf-ray"] = CdnWafProvider.Cloudflare,
        ["cf-cache-status"] = CdnWafProvider.Cloudflare,
        ["cf-mitigated"] = CdnWafProvider.Cloudflare,

        ["x-amz-cf-id"] = CdnWafProvider.AmazonCloudFront,
        ["x-amz-cf-pop"] = CdnWafProvider.AmazonCloudFront,

        ["fastly-debug-digest"] = CdnWafProvider.Fastly,
        ["x-fastly-request-id"] = CdnWafProvider.Fastly,
        ["x-served-by"] = CdnWafProvider.Fastly,

        ["x-akamai-edgescape"] = CdnWafProvider.Akamai,
        ["x-akamai-transformed"] = CdnWafProvider.Akamai,
        ["x-akamai-request-id"] = CdnWafProvider.Akamai,
        ["akamai-origin-hop"] = CdnWafProvider.Akamai,

        ["x-azure-ref"] = CdnWafProvider.AzureCdn,
        ["x-azure-fdid"] = CdnWafProvider.AzureCdn,

        ["x-goog-generation"] = CdnWafProvider.GoogleCloudCdn,

        ["x-edge-location"] = CdnWafProvider.KeyCdn,

        ["cdn-pullzone"] = CdnWafProvider.BunnyCdn,

        ["sg-cdn"] = CdnWafProvider.SiteGroundCdn,

        ["x-vercel-id"] = CdnWafProvider.Vercel,
        ["x-vercel-cache"] = CdnWafProvider.Vercel,

        ["x-llnw-edge"] = CdnWafProvider.LimelightNetworks,

        ["x-sp-edge"] = CdnWafProvider.StackPath,
        ["x-stackpath-edge"] = CdnWafProvider.StackPath,
        ["x-hw"] = CdnWafProvider.StackPath,

        ["ali-swift-global-savetime"] = CdnWafProvider.AlibabaCloudCdn,
        ["eagleid"] = CdnWafProvider.AlibabaCloudCdn,

        ["x-nws-log-uuid"] = CdnWafProvider.TencentCloudCdn,

        ["x-iinfo"] = CdnWafProvider.Imperva,

        ["x-sucuri-id"] = CdnWafProvider.Sucuri,
        ["x-sucuri-cache"] = CdnWafProvider.Sucuri,

        ["x-cf1"] = CdnWafProvider.CacheFly,
        ["x-cf2"] = CdnWafProvider.CacheFly,

        ["x-nf-request-id"] = CdnWafProvider.Netlify,

        ["x-jsd-version"] = CdnWafProvider.JsDelivr,

        ["x-datadome"] = CdnWafProvider.DataDome,
        ["x-dd-bot"] = CdnWafProvider.DataDome,
        ["x-dd-debug"] = CdnWafProvider.DataDome,

        ["zen-host"] = CdnWafProvider.Zenedge,
        ["x-zen-fury"] = CdnWafProvider.Zenedge,
    }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    // Prefix-match headers → provider
    private static readonly (string Prefix, CdnWafProvider Provider)[] HeaderPrefixToProvider =
    [
        ("x-wallarm-", CdnWafProvider.Wallarm),
        ("nimbus-", CdnWafProvider.Wallarm),
        ("fastly-debug-", CdnWafProvider.Fastly),
        ("x-akamai-", CdnWafProvider.Akamai),
    ];

    /// <summary>
    /// Walks AllKeys by index so that headers[i] and GetValues(i) read the same entry.
    /// NameValueCollection joins repeated values of one key with commas in headers[i], which is why
    /// Set-Cookie is read through GetValues and newline-joined instead.
    /// </summary>
    public static CdnWafProvider Detect(NameValueCollection? headers)
    {
        // Null and empty collections return None without touching any lookup table.
        if (headers == null || headers.Count == 0)
        {
            return CdnWafProvider.None;
        }

        // Starts at None and only ever gains flags, since every later step ORs into it.
        var result = CdnWafProvider.None;
        // Only the last value seen for each of these is kept; they are inspected after the loop so
        // each check runs once.
        string? xCdn = null;
        string? server = null;
        string? setCookie = null;

        for (var i = 0; i < headers.AllKeys.Length; i++)
        {
            var key = headers.AllKeys[i];
            // A NameValueCollection can hold a null key; it can match nothing, so it is skipped.
            if (key == null)
            {
                continue;
            }

            // Exact match
            if (HeaderToProvider.TryGetValue(key, out var provider))
            {
                // Exact and prefix matches both run for every key. An overlap, such as
                // x-akamai-request-id hitting both tables, is harmless because OR-ing the same
                // flag twice changes nothing.
                result |= provider;
            }

            // Prefix match
            result |= MatchHeaderPrefix(key);

            // Collect values for value-based detection
            if (string.Equals(key, "x-cdn", StringComparison.OrdinalIgnoreCase))
            {
                xCdn = headers[i];
            }
            else if (string.Equals(key, "server", StringComparison.OrdinalIgnoreCase))
            {
                server = headers[i];
            }
            else if (string.Equals(key, "set-cookie", StringComparison.OrdinalIgnoreCase))
            {
                // Join all Set-Cookie values
                setCookie = JoinValues(headers.GetValues(i));
            }
        }

        // Value-based detection for headers that need content inspection
        result |= CheckValueBasedHeaders(xCdn, server);

        // Set-Cookie detection
        result |= DetectFromSetCookie(setCookie);

        return result;
    }

    /// <summary>
    /// The cast is required: passing the Dictionary straight through would bind to this same
    /// overload and recurse forever.
    /// </summary>
    public static CdnWafProvider Detect(Dictionary<string, string>? headers) =>
        Detect((IDictionary<string, string>?)headers);

    /// <summary>
    /// Same algorithm as the NameValueCollection overload, but each key carries a single string, so
    /// the Set-Cookie value is used as given; if the caller newline-joined several cookies,
    /// EnumerateCookieNames splits them back out.
    /// </summary>
    public static CdnWafProvider Detect(IDictionary<string, string>? headers)
    {
        if (headers == null || headers.Count == 0)
        {
            return CdnWafProvider.None;
        }

        var result = CdnWafProvider.None;
        string? xCdn = null;
        string? server = null;
        string? setCookie = null;

        // If the dictionary's comparer is case-sensitive, keys such as Server and server are both
        // enumerated and the later one overwrites the stashed value.
        foreach (var header in headers)
        {
            // Exact match
            if (HeaderToProvider.TryGetValue(header.Key, out var provider))
            {
                result |= provider;
            }

            // Prefix match
            result |= MatchHeaderPrefix(header.Key);

            // Collect values for value-based detection
            if (string.Equals(header.Key, "x-cdn", StringComparison.OrdinalIgnoreCase))
            {
                xCdn = header.Value;
            }
            else if (string.Equals(header.Key, "server", StringComparison.OrdinalIgnoreCase))
            {
                server = header.Value;
            }
            else if (string.Equals(header.Key, "set-cookie", StringComparison.OrdinalIgnoreCase))
            {
                setCookie = header.Value;
            }
        }

        // Value-based detection for headers that need content inspection
        result |= CheckValueBasedHeaders(xCdn, server);

        // Set-Cookie detection
        result |= DetectFromSetCookie(setCookie);

        return result;
    }

    /// <summary>
    /// Checks prefix-matched header signatures (e.g. x-wallarm-*).
    /// </summary>
    private static CdnWafProvider MatchHeaderPrefix(string key)
    {
        var result = CdnWafProvider.None;
        // Tests every prefix rather than stopping at the first, so a key matching several prefixes
        // contributes all their providers; e.g. fastly-debug-digest yields Fastly here as well as
        // from the exact table.
        foreach (var (prefix, provider) in HeaderPrefixToProvider)
        {
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                result |= provider;
            }
        }

        return result;
    }

    /// <summary>
    /// Checks x-cdn and server header values for CDN/WAF product names.
    /// </summary>
    private static CdnWafProvider CheckValueBasedHeaders(string? xCdnValue, string? serverValue)
    {
        // Matching is a case-insensitive substring search, so a server value like "AkamaiGHost"
        // still yields Akamai, and one value may set several flags.
        var result = CdnWafProvider.None;

        // x-cdn is checked only for CDN77 and Imperva/Incapsula; every other product name is
        // looked for only in server.
        if (xCdnValue != null)
        {
            if (xCdnValue.Contains("CDN77", StringComparison.OrdinalIgnoreCase))
            {
                result |= CdnWafProvider.Cdn77;
            }

            if (xCdnValue.Contains("Imperva", StringComparison.OrdinalIgnoreCase) ||
                xCdnValue.Contains("Incapsula", StringComparison.OrdinalIgnoreCase))
            {
                result |= CdnWafProvider.Imperva;
            }
        }

        if (serverValue != null)
        {
            if (serverValue.Contains("Netlify", StringComparison.OrdinalIgnoreCase))
            {
                result |= CdnWafProvider.Netlify;
            }

            if (serverValue.Contains("cloudflare", StringComparison.OrdinalIgnoreCase))
            {
                result |= CdnWafProvider.Cloudflare;
            }

            if (serverValue.Contains("Akamai", StringComparison.OrdinalIgnoreCase))
            {
                result |= CdnWafProvider.Akamai;
            }

            if (serverValue.Contains("BigIP", StringComparison.OrdinalIgnoreCase) ||
                serverValue.Contains("F5-TrafficShield", StringComparison.OrdinalIgnoreCase))
            {
                result |= CdnWafProvider.F5BigIp;
            }

            if (serverValue.Contains("Barracuda", StringComparison.OrdinalIgnoreCase))
            {
                result |= CdnWafProvider.Barracuda;
            }

            if (serverValue.Contains("FortiWeb", StringComparison.OrdinalIgnoreCase))
            {
                result |= CdnWafProvider.FortiWeb;
            }

            if (serverValue.Contains("Reblaze", StringComparison.OrdinalIgnoreCase))
            {
                result |= CdnWafProvider.Reblaze;
            }

            if (serverValue.Contains("Sucuri", StringComparison.OrdinalIgnoreCase) ||
                serverValue.Contains("Cloudproxy", StringComparison.OrdinalIgnoreCase))
            {
                result |= CdnWafProvider.Sucuri;
            }

            if (serverValue.Contains("StackPath", StringComparison.OrdinalIgnoreCase))
            {
                result |= CdnWafProvider.StackPath;
            }

            if (serverValue.Contains("ZENEDGE", StringComparison.OrdinalIgnoreCase))
            {
                result |= CdnWafProvider.Zenedge;
            }
        }

        return result;
    }


    /// <summary>
    /// With PrefixMatch false the name must equal the cookie name (case-insensitively), otherwise
    /// it is a case-insensitive prefix. Order matters, because TryGetCookieProvider returns on the
    /// first hit.
    /// </summary>
    private static readonly (string Name, CdnWafProvider Provider, bool PrefixMatch)[] CookieSignatures =
    [
        ("datadome", CdnWafProvider.DataDome, false),
        ("visid_incap_", CdnWafProvider.Imperva, true),
        ("incap_ses_", CdnWafProvider.Imperva, true),
        ("BIGipServer", CdnWafProvider.F5BigIp, true),
        ("FORTIWAFSID", CdnWafProvider.FortiWeb, false),
        ("barra_counter_session", CdnWafProvider.Barracuda, false),
        ("rbzid", CdnWafProvider.Reblaze, false),
        ("rbzsessionid", CdnWafProvider.Reblaze, false),
        ("citrix_ns_id", CdnWafProvider.NetScaler, false),
        ("NSC_", CdnWafProvider.NetScaler, true),
        ("aliyungf_tc", CdnWafProvider.AlibabaCloudCdn, false),
        ("acw_tc", CdnWafProvider.AlibabaCloudCdn, false),
    ];

    /// <summary>
    /// Matches TS followed by one or more hex digits, e.g. TS01ab3f matches but TS alone or TSzz
    /// does not. Without IgnoreCase the TS must be uppercase, while the hex digits may be either
    /// case.
    /// </summary>
    private static readonly Regex F5TsCookieRegex = new("^TS[0-9a-fA-F]+$", RegexOptions.Compiled);

    /// <summary>
    /// Accepts a Set-Cookie value (possibly several entries joined into one string)
    /// and returns the CDN/WAF providers whose cookie names appear in it.
    /// </summary>
    private static CdnWafProvider DetectFromSetCookie(string? setCookieValue)
    {
        // Returns None for null or empty input before any splitting.
        if (string.IsNullOrEmpty(setCookieValue))
        {
            return CdnWafProvider.None;
        }

        var result = CdnWafProvider.None;

        // Each name maps to at most one provider, but different cookies can add different flags;
        // e.g. "visid_incap_1=a\nTS01ab=b" gives Imperva | F5BigIp.
        foreach (var cookieName in EnumerateCookieNames(setCookieValue))
        {
            if (TryGetCookieProvider(cookieName, out var provider))
            {
                result |= provider;
            }
        }

        return result;
    }

    /// <summary>
    /// Checks a single cookie name against the known CDN/WAF signatures.
    /// </summary>
    public static bool TryGetCookieProvider(string cookieName, out CdnWafProvider provider)
    {
        // The out value is None on every false return, so callers may read it either way.
        provider = CdnWafProvider.None;

        // Null also lands here, which is what lets IsWafCookieName forward a nullable name with
        // the null-forgiving operator.
        if (string.IsNullOrEmpty(cookieName))
        {
            return false;
        }

        // Signatures are tried in array order and the first match wins; a name matching none of
        // them falls through to the TS pattern.
        foreach (var (name, cookieProvider, prefixMatch) in CookieSignatures)
        {
            var matches = prefixMatch
                ? cookieName.StartsWith(name, StringComparison.OrdinalIgnoreCase)
                : string.Equals(cookieName, name, StringComparison.OrdinalIgnoreCase);

            if (matches)
            {
                provider = cookieProvider;
                return true;
            }
        }

        // Runs only when no table signature matched.
        if (F5TsCookieRegex.IsMatch(cookieName))
        {
            provider = CdnWafProvider.F5BigIp;
            return true;
        }

        return false;
    }

    /// <summary>
    /// True if the cookie name matches a known CDN/WAF signature.
    /// </summary>
    public static bool IsWafCookieName(string? cookieName) =>
        TryGetCookieProvider(cookieName!, out _);

    /// <summary>
    /// Yields the trimmed cookie names from a Set-Cookie header. Multiple values may be
    /// newline-joined into a single string, so we split them back out before reading
    /// the <c>name=</c> prefix.
    /// </summary>
    internal static IEnumerable<string> EnumerateCookieNames(string setCookieValue)
    {
        // Splits on newline only, not on commas, since attributes such as Expires dates contain
        // commas. TrimEntries strips surrounding whitespace, including the '\r' of CRLF pairs, and
        // RemoveEmptyEntries then drops blank lines.
        var entries = setCookieValue.Split(['\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var entry in entries)
        {
            var segment = entry;
            // Attributes after the first ';' are cut off so that an '=' inside Path= or Expires=
            // is never taken as the name separator.
            var semicolon = segment.IndexOf(';');
            if (semicolon >= 0)
            {
                segment = segment[..semicolon];
            }

            var eq = segment.IndexOf('=');
            // Skips entries with no '=' (eq is -1) and those starting with '=' (eq is 0), which
            // would give an empty name.
            if (eq <= 0)
                continue;

            // Trims again so "incap_ses_1 = x" yields "incap_ses_1"; likewise "datadome=abc;
            // Path=/" yields "datadome".
            yield return segment[..eq].Trim();
        }
    }

    /// <summary>
    /// Joins multi-value headers with a newline
    /// (Set-Cookie is not folded with ", " because cookie values may contain commas).
    /// </summary>
    private static string? JoinValues(string[]? values) =>
        values is null || values.Length == 0 ? null : string.Join('\n', values);
}
