using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Social;

/// <summary>
/// Fetches every image a page references through its Open Graph og:image and X card twitter:image
/// tags and records the HTTP status, content type, file size and pixel dimensions of each, together
/// with the image checks, on the newest row of each page that references it.
/// </summary>
/// <remarks>
/// Each distinct absolute image URL is requested once, in parallel, and only where the request
/// policy allows it. Nothing is written when the run is cancelled.
/// </remarks>
public static class SocialImages
{
    /// <summary>The scope of the pages whose images are fetched.</summary>
    private const string PageScope = "UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1";

    /// <summary>Restricts a query to the newest row of each URL.</summary>
    private const string NewestRow = "Id IN (SELECT MAX(Id) FROM UrlResource GROUP BY UrlHash)";

    /// <summary>Every column this pass writes. All of them are reset before the results are written.</summary>
    public static readonly IReadOnlyList<string> Columns =
    [
        "OpenGraphImageHttpStatus", "OpenGraphImageDisallowed",
        "OpenGraphImageContentType", "OpenGraphImageFileSize",
        "OpenGraphImageWidth", "OpenGraphImageHeight",
        "OpenGraphImageNon200", "OpenGraphImageInvalid",
        "OpenGraphImageOver5MB", "OpenGraphImageIncorrectSize",
        "XCardImageHttpStatus", "XCardImageDisallowed",
        "XCardImageContentType", "XCardImageFileSize",
        "XCardImageWidth", "XCardImageHeight",
        "XCardImageNon200", "XCardImageInvalid",
        "XCardImageOver5MB", "XCardImageIncorrectSize",
    ];

    /// <summary>Fetches every social image the site references and writes the result onto the pages that reference it.</summary>
    /// <returns>The number of distinct image URLs requested.</returns>
    public static int Run(IDatabaseSession session, WebsiteAuditCrawlSettings settings,
        ISocialImageFetcher fetcher, SocialImageRequestPolicy policy, CancellationToken cancellationToken)
    {
        // Nothing is fetched unless both the SEO audit and the social analysis are switched on.
        if (!settings.DoSeoAudit || !settings.DoSocial)
        {
            return 0;
        }

        // The newest row of each crawled HTML page that references at least one image.
        var pages = session.Query(ReadPages) ?? Array.Empty<Page>();
        var results = Fetch(pages, fetcher, policy, cancellationToken);

        // NotRequested is a shared instance, so a reference check separates the policy-skipped
        // URLs from the ones actually fetched; a disallowed result built by the fetcher is a
        // different instance and so still counts.
        var fetched = results.Values.Count(r => !ReferenceEquals(r, SocialImageResult.NotRequested));

        // Nothing of this pass is written on a cancelled run.
        if (cancellationToken.IsCancellationRequested)
        {
            // The count still reflects requests made before cancellation, even though none of
            // their results are kept.
            return fetched;
        }

        // The reset and the per-page updates run in one session call, so a page never keeps its
        // cleared state without its new values.
        session.Execute((connection, transaction) => Write(connection, transaction, pages, results));
        return fetched;
    }

    /// <summary>
    /// Only pages with a non-blank og:image or twitter:image are read, so a page whose values are
    /// all whitespace never reaches Fetch.
    /// </summary>
    public static IReadOnlyList<Page> ReadPages(IDbConnection connection, IDbTransaction? transaction)
        => connection.Query<Page>(
            $"""
            SELECT Id, Url, OpenGraphImage, TwitterCardImage, TwitterCardType
            FROM UrlResource
            WHERE {PageScope} AND {NewestRow}
              AND ((OpenGraphImage IS NOT NULL AND TRIM(OpenGraphImage) <> '')
                OR (TwitterCardImage IS NOT NULL AND TRIM(TwitterCardImage) <> ''));
            """, transaction: transaction).ToList();

    /// <summary>Resolves an image value to the absolute URL it is requested at, or null where it is not one that can be requested.</summary>
    /// <remarks>An og:image and a twitter:image value is resolved against the URL of the page it was read from.</remarks>
    public static Uri? Resolve(string pageUrl, string? imageValue)
    {
        // A page URL that is not absolute gives no base, so even an absolute image value on such a
        // page is dropped.
        if (string.IsNullOrWhiteSpace(imageValue) || !Uri.TryCreate(pageUrl, UriKind.Absolute, out var baseUri))
        {
            return null;
        }

        if (!Uri.TryCreate(baseUri, imageValue.Trim(), out var uri))
        {
            return null;
        }

        // Only http and https are requested; data:, ftp: and similar schemes resolve but yield
        // null.
        return uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps ? null : uri;
    }

    /// <summary>Fetches every image the given pages reference, in parallel, once per absolute URL.</summary>
    public static IReadOnlyDictionary<string, SocialImageResult> Fetch(IReadOnlyList<Page> pages,
        ISocialImageFetcher fetcher, SocialImageRequestPolicy policy, CancellationToken cancellationToken)
    {
        // Keys are the absolute URL text, compared ordinally, so two pages naming the same image
        // by different relative paths share one request.
        var urls = new Dictionary<string, Uri>(StringComparer.Ordinal);
        foreach (var page in pages)
        {
            foreach (var value in new[] { page.OpenGraphImage, page.TwitterCardImage })
            {
                var uri = Resolve(page.Url, value);
                if (uri is not null)
                {
                    // TryAdd keeps the first Uri for a key; a later duplicate is ignored rather
                    // than throwing.
                    urls.TryAdd(uri.AbsoluteUri, uri);
                }
            }
        }

        // Concurrent because the parallel body writes results from several threads at once.
        var results = new System.Collections.Concurrent.ConcurrentDictionary<string, SocialImageResult>(StringComparer.Ordinal);

        var toFetch = new List<KeyValuePair<string, Uri>>(urls.Count);
        foreach (var pair in urls)
        {
            if (policy.ShouldRequest(pair.Value))
            {
                toFetch.Add(pair);
            }
            else
            {
                // A URL the policy declines still gets an entry, so Write records it rather than
                // leaving the page untouched.
                results[pair.Key] = SocialImageResult.NotRequested;
            }
        }

        // The token here makes Parallel.ForEach stop scheduling new items and throw
        // OperationCanceledException once cancelled.
        var options = new ParallelOptions { MaxDegreeOfParallelism = policy.MaxParallelRequests, CancellationToken = cancellationToken };

        try
        {
            Parallel.ForEach(toFetch, options, pair =>
            {
                var gate = policy.RateGate;
                // A refused slot means cancellation; the URL is left without an entry instead of
                // being fetched.
                if (gate is not null && !gate.WaitForSlot(cancellationToken))
                {
                    return;
                }

                results[pair.Key] = fetcher.Fetch(pair.Value, cancellationToken);
            });
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        { }

        // An image whose fetch was cancelled has no entry.
        return results;
    }

    /// <summary>Writes the fetched information onto the Page Resources row of each page that references it, in a single pass.</summary>
    public static void Write(IDbConnection connection, IDbTransaction transaction, IReadOnlyList<Page> pages,
        IReadOnlyDictionary<string, SocialImageResult> results)
    {
        // Reset first over every row in scope, not only the newest, so no earlier result is left behind.
        var clear = string.Join(", ", Columns.Select(c => $"{c} = NULL"));
        // The reset covers every row in scope, including older rows for the same URL, which
        // ReadPages never returns.
        connection.Execute($"UPDATE UrlResource SET {clear} WHERE {PageScope};", transaction: transaction);

        var updates = new List<object>(pages.Count);
        foreach (var page in pages)
        {
            var og = Lookup(page.Url, page.OpenGraphImage, results);
            var card = Lookup(page.Url, page.TwitterCardImage, results);

            // A page whose images were all cancelled or unresolvable keeps only the reset nulls.
            if (og is null && card is null)
            {
                continue;
            }

            // Each check is null, not false, where that image has no result, so "not checked"
            // stays distinct from "passed".
            updates.Add(new
            {
                Id = page.Id,
                OgStatus = og?.HttpStatus, OgDisallowed = og?.Disallowed, OgContentType = og?.ContentType,
                OgFileSize = og?.FileSize, OgWidth = og?.Width, OgHeight = og?.Height,
                OgNon200 = og is null ? (bool?)null : SocialImageChecks.Non200(og),
                OgInvalid = og is null ? (bool?)null : SocialImageChecks.Invalid(og),
                OgOver5MB = og is null ? (bool?)null : SocialImageChecks.Over5MB(og),
                OgIncorrectSize = og is null ? (bool?)null : SocialImageChecks.IncorrectSize(og),
                XStatus = card?.HttpStatus, XDisallowed = card?.Disallowed, XContentType = card?.ContentType,
                XFileSize = card?.FileSize, XWidth = card?.Width, XHeight = card?.Height,
                XNon200 = card is null ? (bool?)null : SocialImageChecks.Non200(card),
                XInvalid = card is null ? (bool?)null : SocialImageChecks.Invalid(card),
                XOver5MB = card is null ? (bool?)null : SocialImageChecks.Over5MB(card),
                XIncorrectSize = card is null ? (bool?)null : SocialImageChecks.XCardIncorrectSize(card, page.TwitterCardType),
            });
        }

        // Dapper runs this statement once per element of updates; an empty list issues no update.
        connection.Execute(
            """
            UPDATE UrlResource SET
                OpenGraphImageHttpStatus = @OgStatus, OpenGraphImageDisallowed = @OgDisallowed,
                OpenGraphImageContentType = @OgContentType, OpenGraphImageFileSize = @OgFileSize,
                OpenGraphImageWidth = @OgWidth, OpenGraphImageHeight = @OgHeight,
                OpenGraphImageNon200 = @OgNon200, OpenGraphImageInvalid = @OgInvalid,
                OpenGraphImageOver5MB = @OgOver5MB, OpenGraphImageIncorrectSize = @OgIncorrectSize,
                XCardImageHttpStatus = @XStatus, XCardImageDisallowed = @XDisallowed,
                XCardImageContentType = @XContentType, XCardImageFileSize = @XFileSize,
                XCardImageWidth = @XWidth, XCardImageHeight = @XHeight,
                XCardImageNon200 = @XNon200, XCardImageInvalid = @XInvalid,
                XCardImageOver5MB = @XOver5MB, XCardImageIncorrectSize = @XIncorrectSize
            WHERE Id = @Id;
            """, updates, transaction);
    }

    /// <summary>
    /// Resolves again with the same rules as Fetch so the key matches the one the result was stored
    /// under.
    /// </summary>
    private static SocialImageResult? Lookup(string pageUrl, string? value,
        IReadOnlyDictionary<string, SocialImageResult> results)
    {
        var uri = Resolve(pageUrl, value);
        return uri is not null && results.TryGetValue(uri.AbsoluteUri, out var result) ? result : null;
    }

    /// <summary>A crawled page that references at least one social image.</summary>
    public sealed class Page
    {
        public long Id { get; init; }
        public string Url { get; init; } = "";
        public string? OpenGraphImage { get; init; }
        public string? TwitterCardImage { get; init; }
        public TwitterCardType? TwitterCardType { get; init; }
    }
}
