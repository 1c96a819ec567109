using System;
using System.Collections.Generic;
using PuppeteerSharp;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Lighthouse.Insights;

/// <summary>
/// Resolves each resource's HTTP protocol version (1, 2 or 3) and counts the static assets
/// still sent over HTTP/1.x from origins that serve many static assets.
/// </summary>
public static class ModernHttpInsight
{
    /// <summary>
    /// How many static assets one origin must serve before its HTTP/1.x requests are flagged.
    /// </summary>
    public const int MinimumStaticAssetsPerOrigin = 6;

    /// <summary>
    /// Third-party assets smaller than this are not counted towards an origin's static assets.
    /// </summary>
    public const double MinimumThirdPartyBytes = 100;

    public static int? MapHttpProtocol(string? protocol)
    {
        if (string.IsNullOrWhiteSpace(protocol))
        {
            return null;
        }

        var protocolTrimmed = protocol.Trim();
        // Exact matches only, so "h2c" or other h2-prefixed values fall through and map to null.
        if (protocolTrimmed.Equals("h2", StringComparison.OrdinalIgnoreCase)
            || protocolTrimmed.Equals("http/2", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        // Prefix matches cover draft and QUIC variants such as "h3-29", which all map to 3.
        if (protocolTrimmed.StartsWith("h3", StringComparison.OrdinalIgnoreCase)
            || protocolTrimmed.StartsWith("quic", StringComparison.OrdinalIgnoreCase)
            || protocolTrimmed.Equals("http/3", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        // Checked last; a value naming no known version, e.g. "spdy", maps to null.
        if (IsHttp1OrEarlier(protocolTrimmed))
        {
            return 1;
        }

        return null;
    }

    public static bool IsHttp1OrEarlier(string? protocol) =>
        protocol != null
        && (protocol.Contains("http/1", StringComparison.OrdinalIgnoreCase)
            || protocol.Contains("http/0", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns, per input request, whether that request is flagged: a request over HTTP/1.x
    /// whose origin serves at least <see cref="MinimumStaticAssetsPerOrigin" /> static assets.
    /// Each absolute URI is flagged only once.
    /// </summary>
    public static bool[] DetermineHttp1Requests(IReadOnlyList<ModernHttpRequest> requests)
    {
        // Stays all false when no request counts towards any origin.
        var result = new bool[requests.Count];
        Dictionary<string, int>? originAssetCounts = null;
        for (var i = 0; i < requests.Count; i++)
        {
            var request = requests[i];
            if (request.Uri == null || !StaticResources.IsStaticResourceType(request.Type))
            {
                continue;
            }

            // Tiny third-party assets and anything on localhost are not counted.
            if (!request.IsFirstParty && request.Bytes < MinimumThirdPartyBytes)
            {
                continue;
            }

            if (IsLocalhost(request.Uri.Host))
            {
                continue;
            }

            // Origin key: scheme, host and port, the same key the second pass looks up.
            var originKey = request.Uri.GetLeftPart(UriPartial.Authority);
            // Created on first use so a page with no counted assets allocates nothing.
            originAssetCounts ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            originAssetCounts[originKey] = originAssetCounts.GetValueOrDefault(originKey) + 1;
        }

        if (originAssetCounts == null)
        {
            return result;
        }

        // Ordinal on AbsoluteUri, so URIs differing only in path case are flagged separately.
        var flagged = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < requests.Count; i++)
        {
            var request = requests[i];
            // Any request type over HTTP/1.x can be flagged, not just static assets; the static
            // filter only decides which origins qualify.
            if (request.Uri == null || !IsHttp1OrEarlier(request.Protocol))
            {
                continue;
            }

            var absoluteUri = request.Uri.AbsoluteUri;
            if (flagged.Contains(absoluteUri))
            {
                continue;
            }

            // Example: an origin with 5 counted assets flags nothing; with 6, every distinct
            // HTTP/1.x URI on it is flagged.
            if (originAssetCounts.GetValueOrDefault(request.Uri.GetLeftPart(UriPartial.Authority)) < MinimumStaticAssetsPerOrigin)
            {
                continue;
            }

            flagged.Add(absoluteUri);
            result[i] = true;
        }

        return result;
    }

    /// <summary>
    /// Only these spellings count as local; other loopback forms such as "::1" are counted
    /// normally.
    /// </summary>
    public static bool IsLocalhost(string? host) =>
        !string.IsNullOrEmpty(host)
        && (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
            || host.Equals("127.0.0.1", StringComparison.Ordinal));

    internal static void Apply(CrawledPage crawledPage, UrlResource urlResource)
    {
        if (urlResource.Resources == null)
        {
            return;
        }

        var resources = urlResource.Resources;
        // One extra slot for the page document, so the result array lines up with resources by
        // index and the document comes last.
        var batch = new List<ModernHttpRequest>(resources.Count + 1);
        foreach (var r in resources)
        {
            var e = r?.ChromeRequestEntry;
            // A null resource or missing entry still takes a default slot so indexes stay aligned;
            // its null Uri makes both passes skip it.
            batch.Add(e != null
                ? new ModernHttpRequest(e.Uri, e.Protocol, e.Type, e.IsInternal || e.IsSubdomain, e.TransferSize)
                : default);
        }

        var docEntry = crawledPage.ChromeRequestEntry;
        batch.Add(docEntry != null
            ? new ModernHttpRequest(docEntry.Uri, docEntry.Protocol, docEntry.Type, true, docEntry.TransferSize)
            : default);

        var http1 = DetermineHttp1Requests(batch);

        var count = 0;
        for (var i = 0; i < resources.Count; i++)
        {
            var resource = resources[i];
            if (resource == null)
            {
                continue;
            }

            resource.HttpProtocol = MapHttpProtocol(resource.ChromeRequestEntry?.Protocol);
            resource.NotOnModernHttp = http1[i];
            if (http1[i])
            {
                count++;
            }
        }

        // The page document sits one past the last resource, so its flag is counted here and
        // stored on no resource.
        if (http1[resources.Count])
        {
            count++;
        }

        urlResource.ResourcesDoNotUseHTTP2 = count;
    }

    public readonly record struct ModernHttpRequest(
        Uri? Uri,
        string? Protocol,
        ResourceType Type,
        bool IsFirstParty,
        double Bytes);
}
