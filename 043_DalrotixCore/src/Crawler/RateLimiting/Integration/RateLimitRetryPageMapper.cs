using System;

namespace Dalrotix.Core.Crawler.RateLimiting.Integration
{
    /// <summary>
    /// Builds <see cref="RateLimitRetryDescriptor"/>s from a <see cref="PageToCrawl"/> +
    /// <see cref="AdmissionLease"/> + <see cref="RateLimitOutcomeReport"/> triple, and
    /// restores descriptors onto <see cref="PageToCrawl"/> instances.
    ///
    /// <para>Restored pages are marked with <see cref="PageToCrawl.IsRetry"/>.</para>
    /// </summary>
    public static class RateLimitRetryPageMapper
    {
        /// <summary>
        /// Must match the separator ApplyRedirectSummary splits on, or persisted summaries written
        /// earlier stop restoring.
        /// </summary>
        private const char SummarySeparator = '|';

        /// <summary>Builds the descriptor for a page paused at the request boundary.</summary>
        public static RateLimitRetryDescriptor ToDescriptor(
            PageToCrawl page,
            AdmissionLease lease,
            RateLimitOutcomeReport report,
            string lastResponseSummary)
        {
            ArgumentNullException.ThrowIfNull(page);
            ArgumentNullException.ThrowIfNull(lease);
            ArgumentNullException.ThrowIfNull(report);

            // FirstObservedUtc falls back to default when the report has none (the store then writes the save time), so a restored descriptor
            // never carries a null first-seen time.
            return new RateLimitRetryDescriptor
            {
                Key = lease.Key,
                Uri = lease.Uri,
                Source = page.Source.ToString(),
                ParentUri = page.ParentUri?.AbsoluteUri ?? page.ParentUrl,
                Depth = page.CrawlDepth,
                IsInternal = lease.IsInternal,
                IsRoot = page.IsRoot,
                RedirectChainSummary = RedirectChainSummary(page),
                State = RateLimitRetryState.Pending,
                AttemptCount = report.AttemptCount,
                Internal429Count = report.Internal429Count,
                TransportFailureCount = report.TransportFailureCount,
                LastResponseSummary = lastResponseSummary,
                NotBeforeUtc = report.NotBeforeUtc,
                FirstObservedUtc = report.FirstObservedUtc ?? default
            };
        }

        /// <summary>
        /// Compact redirect-chain summary in the form <c>type|position|url</c>, or null when
        /// the page was not reached through a redirect.
        /// </summary>
        public static string? RedirectChainSummary(PageToCrawl page)
        {
            ArgumentNullException.ThrowIfNull(page);

            var url = page.RedirectedFromUri?.AbsoluteUri ?? page.RedirectedFromUrl;
            // A summary is written when either a source URL or a positive position exists;
            // position 2 with no URL gives "Type|2|" so the trailing field stays present.
            if (string.IsNullOrEmpty(url) && page.RedirectPosition <= 0)
            {
                return null;
            }

            // The URL goes last because ApplyRedirectSummary splits into at most three parts, so a
            // '|' inside the URL stays within the third field.
            return string.Join(SummarySeparator,
                page.RedirectType.ToString(),
                page.RedirectPosition.ToString(System.Globalization.CultureInfo.InvariantCulture),
                url ?? string.Empty);
        }

        /// <summary>
        /// Restores a descriptor onto an existing page-to-crawl instance, initialising it from
        /// <paramref name="uriEntry"/> when one is supplied.
        /// </summary>
        public static void ApplyTo(RateLimitRetryDescriptor descriptor, PageToCrawl page, Dalrotix.Core.Uris.UriEntry? uriEntry)
        {
            ArgumentNullException.ThrowIfNull(descriptor);
            ArgumentNullException.ThrowIfNull(page);

            // With a UriEntry the page is initialised from it; otherwise only Uri and Url come
            // from the descriptor, and Uri may be null if the stored text does not parse.
            if (uriEntry is not null)
            {
                page.Initialize(uriEntry);
            }
            else
            {
                page.Uri = Dalrotix.Common.Uris.UriHelper.TryCreate(descriptor.Uri);
                page.Url = descriptor.Uri;
            }

            // Covers an Initialize call that left Url unset, so the page always has the
            // descriptor's URL text.
            page.Url ??= descriptor.Uri;
            page.UriHash = descriptor.Key.UriHash;
            page.IsInternal = descriptor.IsInternal;
            page.IsRoot = descriptor.IsRoot;
            page.CrawlDepth = descriptor.Depth;
            // Source and ParentUri use string fields on the persisted descriptor.
            page.Source = Enum.TryParse<Dalrotix.Core.Uris.UriSource>(descriptor.Source, ignoreCase: true, out var src)
                ? src
                : Dalrotix.Core.Uris.UriSource.Unknown;
            page.ParentUrl = descriptor.ParentUri;
            page.ParentUri = string.IsNullOrEmpty(descriptor.ParentUri) ? null : Dalrotix.Common.Uris.UriHelper.TryCreate(descriptor.ParentUri);
            // Retry counters are zeroed and IsRetry set, so the restored page starts a fresh retry
            // cycle marked as a rate-limit restore.
            page.RetryCount = 0;
            page.RetryAfter = 0;
            page.IsRetry = true;

            ApplyRedirectSummary(descriptor.RedirectChainSummary, page);
        }

        /// <summary>
        /// Redirect fields are cleared first so a page reused from a pool or initialised from a
        /// UriEntry keeps no stale redirect data when the summary is empty or partly unparsable.
        /// </summary>
        private static void ApplyRedirectSummary(string? summary, PageToCrawl page)
        {
            page.RedirectType = Dalrotix.Core.WebsiteAuditor.Urls.RedirectType.None;
            page.RedirectPosition = 0;
            page.RedirectedFromUri = null;
            page.RedirectedFromUrl = null;
            page.RedirectedFromHash = 0;

            if (string.IsNullOrEmpty(summary))
            {
                return;
            }

            // A limit of 3 keeps any '|' in the URL inside parts[2].
            var parts = summary.Split(SummarySeparator, 3);
            if (parts.Length > 0 && Enum.TryParse<Dalrotix.Core.WebsiteAuditor.Urls.RedirectType>(parts[0], true, out var rt))
            {
                page.RedirectType = rt;
            }
            if (parts.Length > 1 && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var pos))
            {
                page.RedirectPosition = pos;
            }
            if (parts.Length > 2 && !string.IsNullOrEmpty(parts[2]))
            {
                page.RedirectedFromUrl = parts[2];
                page.RedirectedFromUri = Dalrotix.Common.Uris.UriHelper.TryCreate(parts[2]);
                // The hash is set only when the URL parses; otherwise RedirectedFromHash stays 0
                // while RedirectedFromUrl keeps the raw text.
                if (page.RedirectedFromUri is not null)
                {
                    page.RedirectedFromHash = Dalrotix.Common.Uris.UriHelper.UriHash(page.RedirectedFromUri, false);
                }
            }
        }
    }
}
