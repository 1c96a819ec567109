using System.Net;

namespace Dalrotix.Common.Extensions;

/// <summary>
/// The status-code tests the crawler's requesters and PageCrawler use beside HttpStatusCodeExtensions.IsOk.
/// </summary>
public static class CrawlHttpStatusCodeExtensions
{
    /// <summary>
    /// 2xx; with <paramref name="collectHttpResponseDataWhenExceptionThrown"/> also the error statuses
    /// (4xx, 5xx), whose response data is then collected like a success's.
    /// </summary>
    public static bool IsOk(this HttpStatusCode statusCode, bool collectHttpResponseDataWhenExceptionThrown)
        => statusCode.IsOk() || (collectHttpResponseDataWhenExceptionThrown && (int)statusCode >= 400);

    /// <summary>429.</summary>
    public static bool TooManyRequests(this HttpStatusCode statusCode) => statusCode == HttpStatusCode.TooManyRequests;

    /// <summary>
    /// A status that shows the host refusing or failing the crawler: any 4xx or 5xx, and the
    /// 203 (proxy-altered) and 305 (use proxy) answers.
    /// </summary>
    public static bool IsBlockedOrForbidden(this HttpStatusCode statusCode)
        => (int)statusCode >= 400
           || statusCode is HttpStatusCode.NonAuthoritativeInformation or HttpStatusCode.UseProxy;
}
