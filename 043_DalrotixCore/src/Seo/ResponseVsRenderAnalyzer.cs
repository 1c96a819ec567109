/*
 * Compares a page's response document with its rendered document by building a PageData for each
 * from the same URI and configuration. It then expresses each metric of the rendered page as a
 * percentage change from the response. Analyze fills every result property in one call, and the
 * diff helpers read the two PageData objects that it sets. The text and HTML diffs treat the
 * response as the old side and the rendered page as the new side.
 */
using System;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.HtmlParser.Abstractions;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using DiffPlex.Model;
using Serilog;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Seo
{
    public class ResponseVsRenderAnalyzer
    {
        private readonly ILogger _logger;

        public decimal HtmlSizeChange { get; set; }

        public decimal ContentChange { get; set; }

        public decimal WordChange { get; set; }

        public decimal AnchorTagChange { get; set; }

        public decimal ImgTagChange { get; set; }

        public decimal H1TagChange { get; set; }

        public decimal H2TagChange { get; set; }

        public decimal H3TagChange { get; set; }

        public decimal HreflangChange { get; set; }

        public decimal SchemaChange { get; set; }

        public PageData RenderedPageData { get; set; }

        public PageData ResponsePageData { get; set; }

        public DiffResult ContentDiff { get; set; }

        public SideBySideDiffModel TextDiff { get; set; }

        public SideBySideDiffModel HtmlDiff { get; set; }

        public ResponseVsRenderAnalyzer(ILogger logger = null)
        {
            // Without a logger the global Serilog logger is used.
            _logger = logger ?? Log.Logger;
        }

        public void Analyze(IWebsiteAuditorConfiguration configuration, Uri uri, IQueryableHtmlDocument responseDocument, IQueryableHtmlDocument renderedDocument)
        {
            this.RenderedPageData = new PageData(_logger, configuration, uri, renderedDocument);
            this.ResponsePageData = new PageData(_logger, configuration, uri, responseDocument);

            // Each change is rendered divided by response times 100, rounded to two places away
            // from zero, minus 100. For example, 400 rendered anchors against 300 in the response
            // gives 133.33 minus 100, so 33.33, and a rendered count of zero gives -100. When the
            // response value is zero the property keeps its previous value, 0 on a new instance,
            // even if the rendered page has items.
            if (ResponsePageData.HtmlSize > 0)
            {
                HtmlSizeChange = decimal.Round((decimal)RenderedPageData.HtmlSize / (decimal)ResponsePageData.HtmlSize * 100, 2, MidpointRounding.AwayFromZero) - 100;
            }

            if (ResponsePageData.ContentCount > 0)
            {
                ContentChange = decimal.Round((decimal)RenderedPageData.ContentCount / (decimal)ResponsePageData.ContentCount * 100, 2, MidpointRounding.AwayFromZero) - 100;
            }

            if (ResponsePageData.WordCount > 0)
            {
                WordChange = decimal.Round((decimal)RenderedPageData.WordCount / (decimal)ResponsePageData.WordCount * 100, 2, MidpointRounding.AwayFromZero) - 100;
            }

            if (ResponsePageData.AnchorTagCount > 0)
            {
                AnchorTagChange = decimal.Round((decimal)RenderedPageData.AnchorTagCount / (decimal)ResponsePageData.AnchorTagCount * 100, 2, MidpointRounding.AwayFromZero) - 100;
            }

            if (ResponsePageData.ImgTagCount > 0)
            {
                ImgTagChange = decimal.Round((decimal)RenderedPageData.ImgTagCount / (decimal)ResponsePageData.ImgTagCount * 100, 2, MidpointRounding.AwayFromZero) - 100;
            }

            if (ResponsePageData.H1TagCount > 0)
            {
                H1TagChange = decimal.Round((decimal)RenderedPageData.H1TagCount / (decimal)ResponsePageData.H1TagCount * 100, 2, MidpointRounding.AwayFromZero) - 100;
            }

            if (ResponsePageData.H2TagCount > 0)
            {
                H2TagChange = decimal.Round((decimal)RenderedPageData.H2TagCount / (decimal)ResponsePageData.H2TagCount * 100, 2, MidpointRounding.AwayFromZero) - 100;
            }

            if (ResponsePageData.H3TagCount > 0)
            {
                H3TagChange = decimal.Round((decimal)RenderedPageData.H3TagCount / (decimal)ResponsePageData.H3TagCount * 100, 2, MidpointRounding.AwayFromZero) - 100;
            }

            if (ResponsePageData.HreflangCount > 0)
            {
                HreflangChange = decimal.Round((decimal)RenderedPageData.HreflangCount / (decimal)ResponsePageData.HreflangCount * 100, 2, MidpointRounding.AwayFromZero) - 100;
            }

            if (ResponsePageData.SchemaCount > 0)
            {
                SchemaChange = decimal.Round((decimal)RenderedPageData.SchemaCount / (decimal)ResponsePageData.SchemaCount * 100, 2, MidpointRounding.AwayFromZero) - 100;
            }


            TextDiff = this.GenerateTextDiff();
            HtmlDiff = this.GenerateHtmlDiff();
        }

        internal DiffResult GenerateContentDiff()
        {
            try
            {
                // Splits words on spaces only; any exception yields null.
                return Differ.Instance.CreateWordDiffs(
                    ResponsePageData.Content,
                    RenderedPageData.Content,
                    false,
                    new[] { ' ' }
                );
            }
            catch
            {
                return null;
            }
        }

        internal SideBySideDiffModel GenerateTextDiff()
        {
            try
            {
                // Line-based side-by-side diff of the extracted text; a failure yields null so
                // Analyze still completes.
                return SideBySideDiffBuilder.Diff(ResponsePageData.HtmlText, RenderedPageData.HtmlText);
            }
            catch
            {
                return null;
            }
        }

        internal SideBySideDiffModel GenerateHtmlDiff()
        {
            try
            {
                // Same as the text diff but over the formatted HTML, which still holds the script
                // and style markup.
                return SideBySideDiffBuilder.Diff(ResponsePageData.Html, RenderedPageData.Html);
            }
            catch
            {
                return null;
            }
        }
    }
}
