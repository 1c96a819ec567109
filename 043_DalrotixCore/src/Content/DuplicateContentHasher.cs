/*
 * Computes content fingerprints for a crawled page and writes them onto its UrlResource. From the
 * extracted body text it stores a MinHash signature, built with 1000 as the second constructor
 * argument, and a 64-bit hash of the text. From the page's raw HTML it stores a separate 64-bit
 * hash.
 */
using System.Collections.Generic;
using System.Threading;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Extraction.Text;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Content
{
    internal class DuplicateContentHasher
    {
        private readonly CancellationToken _cancellationToken;

        public DuplicateContentHasher(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }

        public void Analyze(CrawledPage crawledPage, UrlResource urlResource, TextExtractorResults contentExtractorResults)
        {
            // When the extracted text is empty, MinHash and BodyTextHash are left as they were.
            if (contentExtractorResults.Text.Length > 0)
            {
                var s = contentExtractorResults.Text.ToString();

                List<int> tokenIds = MinHash.GetTokenId(s);
                MinHash mh = new MinHash(tokenIds.Count, 1000);
                uint[] minHashes = mh.GetMinHashSignatures(tokenIds);
                // The signature is stored as decimal values joined by commas, for example
                // "4021,17,…", with one value for each entry in the array.
                urlResource.MinHash = string.Join(",", minHashes);
                urlResource.BodyTextHash = s.GetInt64HashCode();
            }

            // The null-conditional chain means a missing page, content, document or empty HTML
            // skips the HTML hash rather than throwing.
            if (!string.IsNullOrEmpty(crawledPage?.Content?.HtmlDocument?.Html))
            {
                urlResource.HtmlTextHash = crawledPage?.Content?.HtmlDocument?.Html.GetInt64HashCode() ?? 0;
            }
        }
    }
}
