using System.IO.Compression;
using System.Text;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Lighthouse.Insights;

/// <summary>
/// Document request latency, as Lighthouse's document-latency insight checks it: the document was reached
/// without a redirect, the server answered quickly, and the markup was sent compressed.
/// </summary>
public static class DocumentLatencyInsight
{
    /// <summary>A first byte later than this counts as a slow server response.</summary>
    internal const double SlowServerResponseMs = 600;

    /// <summary>Smaller compression savings are not reported.</summary>
    internal const long MinimumSavingsBytes = 1400;

    /// <summary>True when the response names a content encoding other than identity.</summary>
    internal static bool IsRequestCompressed(IDictionary<string, string>? headers)
    {
        var encoding = headers?.FirstOrDefault(h => string.Equals(h.Key, "content-encoding", StringComparison.OrdinalIgnoreCase)).Value;
        return !string.IsNullOrWhiteSpace(encoding) && !string.Equals(encoding.Trim(), "identity", StringComparison.OrdinalIgnoreCase);
    }

    internal static void Apply(CrawledPage crawledPage, UrlResource urlResource)
    {
        var entry = crawledPage.ChromeRequestEntry;
        if (entry is null)
            return;

        urlResource.ServerResponseTimeMs = LcpBreakdownInsight.RoundMs(entry.TimeToFirstByte);
        urlResource.DocumentServerResponseSlow = entry.TimeToFirstByte > SlowServerResponseMs;
        urlResource.DocumentRedirected = entry.IsRedirect;

        var document = crawledPage.Data?.HtmlDocument;
        long? savings = null;
        if (!IsRequestCompressed(entry.NetworkRequestRecord?.ResponseHeaders) && document is not null && document.HasResponseHtml)
        {
            // The savings are the markup's size less its gzip size.
            var bytes = Encoding.UTF8.GetBytes(document.ResponseHtml.ToArray());
            using var compressed = new MemoryStream();
            using (var gzip = new GZipStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
                gzip.Write(bytes);
            savings = bytes.Length - compressed.Length;
        }

        // Sent uncompressed counts as an issue only where compression would save MinimumSavingsBytes or more.
        urlResource.DocumentUncompressed = savings >= MinimumSavingsBytes;
        urlResource.DocumentUncompressedBytes = savings >= MinimumSavingsBytes ? savings : null;
        urlResource.DocumentLatencyIssues =
            (urlResource.DocumentServerResponseSlow == true ? 1 : 0)
            + (urlResource.DocumentRedirected == true ? 1 : 0)
            + (urlResource.DocumentUncompressed == true ? 1 : 0);
    }
}
