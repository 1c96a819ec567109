/*
 * Declares a per-page mobile-friendliness analyzer and the set of boolean flags its result
 * carries. The analyzer keeps the cancellation token passed to its constructor. Analyze takes a
 * CrawledPage and returns a MobileFriendlyAnalyzerResults instance.
 */
using System.Threading;
using Dalrotix.Core.Crawler;

namespace Dalrotix.Core.Content
{
    internal class MobileFriendlyAnalyzer
    {
        /// <summary>
        /// Set once at construction and kept for the analyzer's lifetime, so each instance is tied
        /// to a single cancellation scope.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        public MobileFriendlyAnalyzer(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Has no access modifier, so it is private and callable only from inside
        /// MobileFriendlyAnalyzer. Each call returns a new results object whose flags are left at
        /// their default of false.
        /// </summary>
        MobileFriendlyAnalyzerResults Analyze(CrawledPage crawledPage)
        {
            return new MobileFriendlyAnalyzerResults();
        }
    }

    /// <summary>
    /// Each property is a settable bool that defaults to false, one per page check covering
    /// caching, compression, minification, images, markup, CSS, scripts and viewport. Callers read
    /// and set them one at a time.
    /// </summary>
    internal class MobileFriendlyAnalyzerResults
    {
        public bool CachingControl { get; set; }
        public bool ImageResizing { get; set; }
        public bool CssMeasurements { get; set; }
        public bool GzipCompression { get; set; }
        public bool JavaScriptPlacement { get; set; }
        public bool DnsLookups { get; set; }
        public bool ETagSupport { get; set; }
        public bool ImageCrunch { get; set; }
        public bool ExternalResources { get; set; }
        public bool ImageSpecifySize { get; set; }
        public bool CssMinimize { get; set; }
        public bool JavaScriptMinimize { get; set; }
        public bool HtmlMinimize { get; set; }
        public bool ImageAltTag { get; set; }
        public bool InlineJavaScript { get; set; }
        public bool Popups { get; set; }
        public bool InlineCssDirectives { get; set; }
        public bool CssImport { get; set; }
        public bool CssSprites { get; set; }
        public bool Charset { get; set; }
        public bool ValidMarkup { get; set; }
        public bool InputType { get; set; }
        public bool ImageMap { get; set; }
        public bool Frames { get; set; }
        public bool Applets { get; set; }
        public bool PageTitle { get; set; }
        public bool StyledMarkup { get; set; }
        public bool Tables { get; set; }
        public bool NestedTables { get; set; }
        public bool EmptyImage { get; set; }
        public bool StylesheetPlacement { get; set; }
        public bool DuplicateResources { get; set; }
        public bool DomTooLarge { get; set; }
        public bool RedirectError { get; set; }
        public bool CookieSize { get; set; }
        public bool Favicon { get; set; }
        public bool ViewportMeta { get; set; }
    }
}
