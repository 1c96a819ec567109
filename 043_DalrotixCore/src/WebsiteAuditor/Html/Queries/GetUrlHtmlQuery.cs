/*
 * Loads the stored markup for one URL hash and turns it into an HtmlDocument ready for display, or
 * returns null when no row matches. For Bot crawls only the RenderedHtml column is decompressed,
 * into the ResponseHtml field, and the rendered and diff fields are blanked. Other crawl types
 * decompress both columns. When both are present, each is reparsed with HtmlAgilityPack,
 * HTML-encoded and compared with HtmlDiff. Any side still null or empty at the end is set to an
 * empty string.
 */
using System;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Common.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Html;
using Dalrotix.Core.Utilities;

namespace Dalrotix.Core.WebsiteAuditor.Html.Queries
{
    internal class GetUrlHtmlQuery : IDatabaseQuery<HtmlDocument>
    {
        private readonly long _urlHash;
        private readonly CrawlerType _crawlerType;

        public GetUrlHtmlQuery(long urlHash, CrawlerType crawlerType)
        {
            _urlHash = urlHash;
            _crawlerType = crawlerType;
        }

        public HtmlDocument Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // With LIMIT 1 and no ORDER BY, rows sharing a hash give whichever row the database
            // returns first.
            var response = connection.Query<Html>("SELECT * FROM Html WHERE UrlHash = @UrlHash LIMIT 1", new { UrlHash = _urlHash }, transaction).FirstOrDefault();

            if (response == null)
            {
                return null;
            }

            var urlHtml = new HtmlDocument();

            // For Bot crawls the rendered column is what ends up in ResponseHtml. If that column
            // is empty, ResponseHtml stays unassigned.
            if (_crawlerType == CrawlerType.Bot) {
                if (response.RenderedHtml.IsNotNullOrEmpty()) {
                    urlHtml.ResponseHtml = Compressor.UncompressString(response.RenderedHtml);
                }

                urlHtml.RenderedHtml = "";
                urlHtml.HtmlDiff = "";
            } else {
                if (response.ResponseHtml.IsNotNullOrEmpty())
                {
                    urlHtml.ResponseHtml = Compressor.UncompressString(response.ResponseHtml);
                }

                if (response.RenderedHtml.IsNotNullOrEmpty())
                {
                    urlHtml.RenderedHtml = Compressor.UncompressString(response.RenderedHtml);
                }

                // The diff is built only when both sides decompressed to non-empty text. Otherwise
                // HtmlDiff is not assigned in this branch.
                if (urlHtml.ResponseHtml.IsNotNullOrEmpty() && urlHtml.RenderedHtml.IsNotNullOrEmpty())
                {
                    // One parser is reused for both sides, since each LoadHtml call replaces the
                    // previous document. The options repair nesting and close open tags, so both
                    // sides are normalised the same way before diffing.
                    var htmlDoc = new HtmlAgilityPack.HtmlDocument
                    {
                        OptionMaxNestedChildNodes = 5000,
                        OptionFixNestedTags = true,
                        OptionAutoCloseOnEnd = true,
                        OptionWriteEmptyNodes = true
                    };

                    if (urlHtml.ResponseHtml.IsNotNullOrEmpty())
                    {
                        htmlDoc.LoadHtml(urlHtml.ResponseHtml);

                        // Encoding turns the markup into displayable text. The Replace then
                        // rewrites the encoded apostrophe, so "it's" becomes "it&#39;s" and then
                        // "it&quot;s".
                        urlHtml.ResponseHtml =
                            System.Web.HttpUtility.HtmlEncode(htmlDoc.DocumentNode.OuterHtml).Replace("&#39;", "&quot;");
                    }

                    if (urlHtml.RenderedHtml.IsNotNullOrEmpty())
                    {
                        htmlDoc.LoadHtml(urlHtml.RenderedHtml);

                        urlHtml.RenderedHtml =
                            System.Web.HttpUtility.HtmlEncode(htmlDoc.DocumentNode.OuterHtml).Replace("&#39;", "&quot;");
                    }

                    // The diff runs on the encoded strings, not on the raw markup, with
                    // whitespace-only differences ignored.
                    var diff = new HtmlDiff.HtmlDiff(urlHtml.ResponseHtml, urlHtml.RenderedHtml)
                    {
                        IgnoreWhitespaceDifferences = true,
                        OrphanMatchThreshold = 0.5,
                        RepeatingWordsAccuracy = 0.5

                    };

                    urlHtml.HtmlDiff = diff.Build();
                }

                // Empty strings here mean a missing column never reaches the caller as null in the
                // non-Bot path.
                if (urlHtml.ResponseHtml.IsNullOrEmpty())
                {
                    urlHtml.ResponseHtml = "";
                }

                if (urlHtml.RenderedHtml.IsNullOrEmpty())
                {
                    urlHtml.RenderedHtml = "";
                }
            }

            return urlHtml;
        }
    }
}
