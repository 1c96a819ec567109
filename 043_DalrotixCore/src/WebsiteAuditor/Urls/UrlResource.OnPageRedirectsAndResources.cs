/*
 * Declares part of UrlResource: a set of per-URL properties for on-page content and readability
 * figures, pagination flags, redirect details and page resource counts. Each property is
 * self-contained, with no logic, shared state or call order between them. Most carry a
 * ReportColumn attribute giving a column title, a group, an optional subgroup, a fourth argument
 * whose kind follows the property type ("--" for text, 0 for counts, false for flags, an enum
 * member for enums), and a ReportUrlScope. Most also carry an AuditTypeScope attribute naming the
 * audit types the column belongs to.
 */
using Dalrotix.Analysers.Html;
using Dalrotix.Core.Content;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.WebsiteAuditor.Reporting;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Urls
{
    public sealed partial class UrlResource
    {
        /// <summary>
        /// Text column tagged with "--" rather than an empty string, under the On Page / Headers
        /// group.
        /// </summary>
        [ReportColumn("H2 (second)", "On Page", "Headers", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public string Header2Second { get; set; }

        /// <summary>
        /// Nullable, so an unset count stays distinct from the 0 given in the attribute; its
        /// "(Response)" twin follows directly below.
        /// </summary>
        [ReportColumn("No. Template Words", "On Page", "Content", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public int? HtmlTemplateWordCount { get; set; }

        [ReportColumn("No. Template Words (Response)", "On Page", "Content", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public int? ResponseHtmlTemplateWordCount { get; set; }

        /// <summary>
        /// Enum column whose attribute carries RenderedStatus.NoChange; it pairs with the two
        /// template word counts above it.
        /// </summary>
        [ReportColumn("Template Words Render Status", "On Page", "Content", RenderedStatus.NoChange, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public RenderedStatus? HtmlTemplateWordsRenderedStatus { get; set; }

        /// <summary>
        /// Total words, as opposed to the content-only WordCount further down; each count has a
        /// "(Response)" column beside it.
        /// </summary>
        [ReportColumn("No. Words", "On Page", "Content", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public int? TotalWordCount { get; set; }

        [ReportColumn("No. Words (Response)", "On Page", "Content", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public int? ResponseTotalWordCount { get; set; }

        /// <summary>
        /// Held as decimal, not int, because the column title reports it as a percentage.
        /// </summary>
        [ReportColumn("JS Word Change (%)", "On Page", "Content", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public decimal? JsTotalWordChange { get; set; }

        /// <summary>
        /// Render status for the total word pair, tagged with RenderedStatus.NoChange like the
        /// other render status columns.
        /// </summary>
        [ReportColumn("Words Render Status", "On Page", "Content", RenderedStatus.NoChange, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public RenderedStatus? TotalWordsRenderedStatus { get; set; }

        /// <summary>
        /// Content-only word count, separate from TotalWordCount and HtmlTemplateWordCount, with
        /// its own response twin, JS change and render status below.
        /// </summary>
        [ReportColumn("No. Content Words", "On Page", "Content", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public int? WordCount { get; set; }

        [ReportColumn("No. Content Words (Response)", "On Page", "Content", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public int? ResponseWordCount { get; set; }

        [ReportColumn("JS Content Word Change (%)", "On Page", "Content", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public decimal? JsWordChange { get; set; }

        [ReportColumn("Content Words Render Status", "On Page", "Content", RenderedStatus.NoChange, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public RenderedStatus? WordsRenderedStatus { get; set; }

        /// <summary>
        /// Grouped under Content and the SEO audit type, while the sentence count below falls under
        /// Readability.
        /// </summary>
        [ReportColumn("No. Paragraphs", "On Page", "Content", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public int? ParagraphCount { get; set; }

        /// <summary>
        /// First column here scoped to the Readability audit type rather than SEO, and placed in
        /// the Readability subgroup.
        /// </summary>
        [ReportColumn("No. Sentences", "On Page", "Readability", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Readability)]
        public int? SentenceCount { get; set; }

        /// <summary>
        /// Nullable flag tagged false, so null (not checked) differs from false (checked, not
        /// found).
        /// </summary>
        [ReportColumn("Contains Soft 404 Phrase", "On Page", "Content", false, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public bool? ContainsSoft404Phrase { get; set; }

        /// <summary>
        /// Kept as a string because the column title asks for mm:ss text rather than a number.
        /// </summary>
        [ReportColumn("Reading Time (mm:ss)", "On Page", "Readability", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Readability)]
        public string ReadingTime { get; set; }

        /// <summary>
        /// Property shares its name with its enum type, so both the attribute argument and the
        /// property type spell out the full namespace to reach the enum.
        /// </summary>
        [ReportColumn("Sentiment", "On Page", "Readability", Dalrotix.Analysers.Html.Sentiment.Neutral, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Readability)]
        public Dalrotix.Analysers.Html.Sentiment? Sentiment { get; set; }

        /// <summary>
        /// The same property-and-type name clash applies here. The column is tagged with
        /// FleschKincaidReadingEase.Unknown.
        /// </summary>
        [ReportColumn("Flesch Kincaid Reading Ease", "On Page", "Readability", Dalrotix.Analysers.Html.FleschKincaidReadingEase.Unknown, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Readability)]
        public Dalrotix.Analysers.Html.FleschKincaidReadingEase? FleschKincaidReadingEase { get; set; }

        /// <summary>
        /// Same nullable-flag pattern as the soft 404 column, grouped under Content for SEO.
        /// </summary>
        [ReportColumn("Contains Lorem Ipsum", "On Page", "Content", false, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public bool? ContainsLoremIpsum { get; set; }

        #region Pagination

        /// <summary>
        /// Pagination columns pass null as the subgroup, so they sit directly under the Pagination
        /// group.
        /// </summary>
        [ReportColumn("Is Paginated", "Pagination", null, false, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public bool? IsPaginated { get; set; }

        /// <summary>
        /// The report shows this one as "Contains rel Next/Prev Link"; the column title, not the
        /// property name, is what users see.
        /// </summary>
        [ReportColumn("Contains rel Next/Prev Link", "Pagination", null, false, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public bool? ContainPaginationsCanonical { get; set; }

        [ReportColumn("Contains Paginated HTML", "Pagination", null, false, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public bool? ContainPaginationsHtmlElement { get; set; }

        /// <summary>
        /// Column title reads "Contains Paginated HTML but no Link"; nullable like the other
        /// pagination flags.
        /// </summary>
        [ReportColumn("Contains Paginated HTML but no Link", "Pagination", null, false, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.SEO)]
        public bool? ContainPaginationsHtmlElementWithoutCanonical { get; set; }

        /// <summary>
        /// Has no ReportColumn or AuditTypeScope attribute, so it is not declared as a report
        /// column here.
        /// </summary>
        public bool? IsPartOfPaginationSeries { get; set; }

        #endregion

        #region Redirects

        /// <summary>
        /// Unlike most properties in this file, not nullable, so it always holds an enum value; the
        /// attribute names RedirectStatus.No.
        /// </summary>
        [ReportColumn("Redirect", "Redirects", null, RedirectStatus.No, ReportUrlScope.Internal)]
        public RedirectStatus RedirectStatus { get; set; }

        /// <summary>
        /// Also non-nullable; tagged with RedirectType.None.
        /// </summary>
        [ReportColumn("Redirect Type", "Redirects", null, RedirectType.None, ReportUrlScope.Internal)]
        public RedirectType RedirectType { get; set; }

        /// <summary>
        /// None of the redirect columns carries an AuditTypeScope attribute, unlike the content and
        /// resource columns.
        /// </summary>
        [ReportColumn("Redirect URL", "Redirects", null, "--", ReportUrlScope.Internal)]
        public string RedirectUrl { get; set; }

        /// <summary>
        /// Fourth argument is null here and for the other status code and status text columns,
        /// unlike the "--" used for URLs.
        /// </summary>
        [ReportColumn("Redirect URL Status Code", "Redirects", null, null, ReportUrlScope.Internal)]
        public int? RedirectUrlStatusCode { get; set; }

        [ReportColumn("Redirect URL Status", "Redirects", null, null, ReportUrlScope.Internal)]
        public string RedirectUrlStatusDescription { get; set; }

        /// <summary>
        /// End of the chain, as distinct from RedirectUrl, which holds the next hop; tagged "--"
        /// like RedirectUrl.
        /// </summary>
        [ReportColumn("Final Redirect URL", "Redirects", null, "--", ReportUrlScope.Internal)]
        public string FinalRedirectUrl { get; set; }

        [ReportColumn("Final Redirect URL Status Code", "Redirects", null, null, ReportUrlScope.Internal)]
        public int? FinalRedirectUrlStatusCode { get; set; }

        /// <summary>
        /// Column title is written "FinalRedirect URL Status", without a space, and that text is
        /// what the report shows.
        /// </summary>
        [ReportColumn("FinalRedirect URL Status", "Redirects", null, null, ReportUrlScope.Internal)]
        public string FinalRedirectUrlStatusDescription { get; set; }

        /// <summary>
        /// Count of other URLs that redirect here, tagged 0 in the attribute.
        /// </summary>
        [ReportColumn("No. Incoming Redirects", "Redirects", null, 0, ReportUrlScope.Internal)]
        public int? IncomingRedirectCount { get; set; }

        //this is the position of this URL in a parent redirect chain - 1 means first, null means it's not part of any redirect chain
        //each redirect chain will have only one position 1 URL
        public int? RedirectPosition { get; set; }

        //this is the hash of the redirect_url, and should match the hash of another url
        [JsonConverter(typeof(NullableLongToStringConverter))]
        public long? RedirectUrlHash { get; set; }

        //this is the hash of the final_redirect_url, and should match the hash of another url
        [JsonConverter(typeof(NullableLongToStringConverter))]
        public long? FinalRedirectUrlHash { get; set; }

        //this is the hash of the current URL, and may match the hash of redirect_url, in a redirect chain situation
        [JsonConverter(typeof(NullableLongToStringConverter))]
        public long? RedirectFromUrlHash { get; set; }

        /// <summary>
        /// This flag and the two below have no ReportColumn attribute, so they are not declared as
        /// report columns in this file.
        /// </summary>
        public bool? RedirectPingPong { get; set; }

        public bool? RedirectTrailingSlashMistmatch { get; set; }

        public bool? RedirectCaseNormalisation { get; set; }
        
        #endregion

        /// <summary>
        /// This is the only column here scoped to Resource. All the others use Internal.
        /// </summary>
        [ReportColumn("No. Referencing HTML URLs", "Resources", null, 0, ReportUrlScope.Resource)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Resources)]
        public int? IncomingResourceReferences { get; set; }

        /// <summary>
        /// From here the resource columns name two audit types, Resources and Performance, and none
        /// names SEO.
        /// </summary>
        [ReportColumn("No. Redirected Resources", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Resources,Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Performance)]
        public int? RedirectedResourceCount { get; set; }

        [ReportColumn("No. Broken Resources", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Resources, Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Performance)]
        public int? BrokenResourceCount { get; set; }

        [ReportColumn("No. Unsecured Resources", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Resources, Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Performance)]
        public int? UnsecuredResourceCount { get; set; }

        [ReportColumn("No. Disallowed Resources", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Resources, Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Performance)]
        public int? DisallowedResourceCount { get; set; }
        
        /// <summary>
        /// Marked Obsolete with no message, so code that reads or sets it still compiles but gets a
        /// warning; it keeps its ReportColumn attribute.
        /// </summary>
        [ReportColumn("No. Resources (DOM)", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Resources)]
        [System.Obsolete]
        public int? ResourceCount { get; set; }

        /// <summary>
        /// Decimal, with the column title giving the unit as KiB; also marked Obsolete.
        /// </summary>
        [ReportColumn("Resources Size (KiB)", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Resources, Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Performance)]
        [System.Obsolete]
        public decimal? TotalResourcesByteSize { get; set; }

        /// <summary>
        /// This and the JavaScript columns after it are obsolete counts, each tagged 0 and scoped
        /// to Resources and Performance.
        /// </summary>
        [ReportColumn("No. JavaScript Files", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Resources, Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Performance)]
        [System.Obsolete]
        public int? JavaScriptFileCount { get; set; }

        [ReportColumn("No. JavaScript (Async) Files", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Resources, Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Performance)]
        [System.Obsolete]
        public int? JavaScriptAsyncFileCount { get; set; }

        [ReportColumn("No. JavaScript (Defer) Files", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Resources, Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Performance)]
        [System.Obsolete]
        public int? JavaScriptDeferFileCount { get; set; }

        [ReportColumn("No. JavaScript (Sync) Files", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Resources, Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Performance)]
        [System.Obsolete]
        public int? JavaScriptSyncFileCount { get; set; }

        [ReportColumn("No. JavaScript External (Sync) Files", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Resources, Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Performance)]
        [System.Obsolete]
        public int? JavaScriptExternalSyncFileCount { get; set; }

        /// <summary>
        /// Obsolete count of JavaScript files tied to HTTP/2 in its column title; same attributes
        /// as its neighbours.
        /// </summary>
        [ReportColumn("No. JavaScript (HTTP/2) Files", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Resources, Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Performance)]
        [System.Obsolete]
        public int? JavaScriptHttp2Count { get; set; }

        /// <summary>
        /// Last obsolete resource column; the "(DOM)" in its title matches ResourceCount above.
        /// </summary>
        [ReportColumn("No. Style Sheets (DOM)", "Resources", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Resources, Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope.Performance)]
        [System.Obsolete]
        public int? CssFileCount { get; set; }
    }
    
}
