using Dalrotix.Core.Chrome.Cdp;
using Dalrotix.Core.Lighthouse.Capture;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Lighthouse.Insights;

/// <summary>
/// Deriving the LCP image's discovery booleans: whether it loads lazily, whether its fetch priority was hinted, and
/// whether the browser could discover it immediately.
/// The independent signals come straight off the captured response-received events; the one conjunction —
/// <see cref="IsLcpUrlDiscoverable"/> — is their combination.
/// </summary>
public static class LcpDiscoveryInsight
{
    /// <summary>
    /// Whether the browser could discover the LCP image without executing the page: the image is referenced up
    /// front by the HTML — a document-parser initiator for that URL, or a <c>Link</c> preload — rather than only
    /// injected by a script. Null if either event wasn't captured.
    /// </summary>
    public static bool? IsLcpUrlDiscoverable(NetworkRequestRecord lcpRequest, NetworkRequestRecord documentRequest)
    {
        if (lcpRequest == null || documentRequest == null)
        {
            return null;
        }
        // A preload counts on its own; otherwise the request must be parser-initiated from the
        // document itself, so an image parsed from another frame or stylesheet URL is not
        // discoverable.
        return lcpRequest.IsLinkPreload == true
            || (string.Equals(lcpRequest.Initiator, "parser", StringComparison.Ordinal)
                && SameUrlIgnoringFragment(lcpRequest.InitiatorUrl, documentRequest.Url));
    }

    /// <summary>
    /// Whether the LCP image's fetch priority was raised: the Chrome scheduling <c>initialPriority</c> being
    /// High/VeryHigh, or — when no <c>initialPriority</c> came through — a non-preloaded request that the element's
    /// own <c>fetchpriority</c> attribute hinted high. Preloads are excluded from the fallback branch.
    /// </summary>
    public static bool IsPriorityHinted(NetworkRequestRecord lcpRequest, string elementFetchPriority)
    {
        ArgumentNullException.ThrowIfNull(lcpRequest);
        // A captured initialPriority wins outright, so fetchpriority="high" with a Low initial
        // priority still gives false.
        if (!string.IsNullOrEmpty(lcpRequest.InitialPriority))
        {
            return string.Equals(lcpRequest.InitialPriority, "High", StringComparison.Ordinal)
                || string.Equals(lcpRequest.InitialPriority, "VeryHigh", StringComparison.Ordinal);
        }
        // Reached only when no initialPriority was captured; a preloaded request never counts as
        // hinted here, whatever its fetchpriority attribute says.
        return lcpRequest.IsLinkPreload != true
            && string.Equals(elementFetchPriority, "high", StringComparison.OrdinalIgnoreCase);
    }

    // URL equality ignoring the #fragment.
    private static bool SameUrlIgnoringFragment(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return false;
        }
        var ai = a.IndexOf('#', StringComparison.Ordinal);
        var bi = b.IndexOf('#', StringComparison.Ordinal);
        // Compares only the part before the first '#'; "a#x" and "a#y" match, while query strings
        // and case still have to agree.
        return a.AsSpan(0, ai < 0 ? a.Length : ai).SequenceEqual(b.AsSpan(0, bi < 0 ? b.Length : bi));
    }

    /// <summary>Folds the lazy-load / fetch-priority-hint / discoverable booleans and the 0..3 issue count (skipped
    /// when the LCP element isn't an image) onto <paramref name="result"/>. <paramref name="documentRequest"/> supplies
    /// the URL of the captured navigation.</summary>
    internal static void Bind(PerformanceInsightsResult result, LcpEntryRecord lcp, NetworkRequestRecord documentRequest, NetworkRequestRecord lcpRequest)
    {
        // A missing LCP time counts as zero, so LcpObserved is false rather than null.
        result.LcpObserved = (LcpBreakdownInsight.LcpTime(lcp) ?? 0) > 0;
        var elementType = LcpElement.ElementType(lcp);
        result.LcpElementType = elementType;
        // An empty URL is stored as null, not as an empty string.
        result.LcpElementUrl = string.IsNullOrEmpty(lcp.Url) ? null : lcp.Url;
        result.LcpElement = LcpElement.ElementName(lcp);

        if (string.Equals(elementType, "image", StringComparison.Ordinal) && lcpRequest != null)
        {
            var discoverable = IsLcpUrlDiscoverable(lcpRequest, documentRequest);
            // When discovery can't be judged, none of the four image fields is set, so they keep
            // whatever the result already held.
            if (discoverable.HasValue)
            {
                var discoverableBool = discoverable.Value;
                var lazyLoaded = string.Equals(lcp.Loading, "lazy", StringComparison.OrdinalIgnoreCase);
                var priorityHinted = IsPriorityHinted(lcpRequest, lcp.FetchPriority);
                result.LcpImageLazyLoaded = lazyLoaded;
                result.LcpImageFetchPriorityHigh = priorityHinted;
                result.LcpImageDiscoverable = discoverableBool;
                // One issue each for lazy loading, no priority hint and not discoverable, giving
                // 0..3; a lazy, unhinted, script-injected image scores 3.
                result.LcpImageDiscoveryIssues = (lazyLoaded ? 1 : 0) + (priorityHinted ? 0 : 1) + (discoverableBool ? 0 : 1);
            }
        }
    }

    /// <summary>Persists the parsed insights onto the URL's resource fields.</summary>
    internal static void Write(PerformanceInsightsResult insights, UrlResource urlResource)
    {
        urlResource.LcpImageLazyLoaded = insights.LcpImageLazyLoaded;
        urlResource.LcpImageFetchPriorityHigh = insights.LcpImageFetchPriorityHigh;
        urlResource.LcpImageDiscoverable = insights.LcpImageDiscoverable;
        urlResource.LcpImageDiscoveryIssues = insights.LcpImageDiscoveryIssues;
    }
}
