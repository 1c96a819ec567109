/*
 * Runs text-based content analyses for one crawled page. It takes the body of the rendered DOM,
 * extracts its text using the URL resource's language and the configured content-area selector,
 * then runs duplicate-content hashing and readability analysis when they are enabled. Nothing
 * happens if cancellation is requested or the page has no rendered DOM.
 */
using System.Threading;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Core.Extraction.Text;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.Crawler;

namespace Dalrotix.Core.Content
{
    internal class ContentAnalzyer
    {
        private readonly CancellationToken _cancellationToken;

        public ContentAnalzyer(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }

        public void Analyze(
            IWebsiteAuditorConfiguration configuration,
            CrawledPage crawledPage, 
            UrlResource urlResource)
        {

            if (_cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // With no rendered DOM there is nothing to analyze, so the URL resource is left
            // unchanged.
            if (crawledPage.RenderedDom == null || crawledPage.RenderedDom.Length == 0)
            {
                return;
            }

            // Always analyze the body element as it contains scripts etc tht can fubar consuming the text extractor
            var bodyDom = CsQuery.CQ.CreateFragment(crawledPage.RenderedDom.Select("body"));

            // Backup if we do not have a body (malformed, etc)
            var fullBody = true;
            // When no body element is found, the page's own DOM is used. fullBody turns false so
            // that the final Clear does not empty the DOM held by crawledPage.
            if (bodyDom.Length == 0)
            {
                bodyDom = crawledPage.RenderedDom;
                fullBody = false;
            }

            // Extract Text...
            var textExtractor = new TextExtractor();
            var textExtractorResults = textExtractor.FindAndExtractText(bodyDom, urlResource.LanguageCode, configuration.ContentAreaDomSelector);

            // Analyze text content...
            if (textExtractorResults.Text.Length > 0)
            {
                // Duplicate Content
                if (configuration.DoDuplicateContent)
                {
                    // Runs only when the text is non-empty and duplicate-content analysis is
                    // enabled.
                    var dupeContent = new DuplicateContentHasher(_cancellationToken);
                    dupeContent.Analyze(crawledPage, urlResource, textExtractorResults);
                }

                // Readbility
                if (configuration.DoReadability)
                {
                    var readability = new ReadabilityAnalyzer(_cancellationToken);
                    // The readability analysis also receives bodyDom, so it must run before the
                    // fragment is cleared below.
                    readability.Analyze(configuration, urlResource, textExtractorResults, bodyDom);
                }
            }

            // Free up some resources...
            if (fullBody)
            {
                // Only the fragment built here is cleared, never the page's rendered DOM.
                bodyDom?.Clear();
            }
            // Cleared only after both analyzers have run, since both read these results.
            textExtractorResults.Clear();
            textExtractorResults = null;
        }
    }
}
