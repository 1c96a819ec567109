/*
 * Holds the audit results for one URL, covering spelling, URL inspection and structured-data
 * failures, plus content search, extraction, JavaScript snippet and screen capture data, as one
 * part of the partial UrlResource class. Most result properties carry a ReportColumn attribute
 * giving a column label and group, and an AuditTypeScope tag tying them to one audit type.
 * Properties without ReportColumn, such as SpellingResult or UrlInspectVerdict, get no such column
 * here. The string constructor fills all ten collection properties with empty lists, while the
 * parameterless one leaves them null. Clear hands each Link back to the shared pool and then
 * empties the collections.
 */
using System;
using System.Collections.Generic;
using Dalrotix.Analysers.SpellChecker;
using Dalrotix.Analysers.StructuredData;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.ContentExtraction;
using Dalrotix.Core.ContentSearch;
using Dalrotix.Core.Google.UrlInspect;
using Dalrotix.Core.JavaScriptSnippets;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Wappalyzer;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.International;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Urls
{
    public sealed partial class UrlResource
    {

        public string Segments { get; set; }

        public ChromeScreenCaptures ScreenCaptures { get; set; }

        #region Content Search

        public IList<ContentExtractionData> ContentExtractionData { get; set; }

        public IList<ContentSearchData> ContentSearchData { get; set; }

        public IList<JavaScriptSnippetResult> JavaScriptSnippetResults { get; set; }

        #endregion

        #region Spelling

        /// <summary>
        /// Holds the whole spell-check result. The five counts below are separate properties, and
        /// nothing here derives them from it, so setting one does not update the others.
        /// </summary>
        public SpellingCheckerResult SpellingResult { get; set; }

        /// <summary>
        /// These counts are plain ints that default to 0. A page that was never checked therefore
        /// reads the same as a page with no errors, unlike the nullable inspection and
        /// structured-data values further down.
        /// </summary>
        [ReportColumn("Total Spelling Errors", "Spelling", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Spelling)]
        public int TotalSpellingErrors { get; set; }

        [ReportColumn("Unique Spelling Errors", "Spelling", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Spelling)]
        public int UniqueSpellingErrors { get; set; }

        [ReportColumn("Title Spelling Errors", "Spelling", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Spelling)]
        public int TitleSpellingErrors { get; set; }

        [ReportColumn("Description Spelling Errors", "Spelling", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Spelling)]
        public int DescriptionSpellingErrors { get; set; }

        [ReportColumn("Body Spelling Errors", "Spelling", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Spelling)]
        public int BodySpellingErrors { get; set; }

        #endregion

        #region URL Inspection

        /// <summary>
        /// The inspection values are nullable, so an unset value stays distinct from every enum
        /// member or number. Each tagged property passes "--" as its nullText, except
        /// UrlInspectLink, which passes "Not Available".
        /// </summary>
        [ReportColumn("URL Inspection Summary", "URL Inspection", scope: ReportUrlScope.Internal, nullText: "--")]
        [AuditTypeScope(AuditTypeScope.UrlInspection)]
        public UrlInspectSummary? UrlInspectSummary { get; set; }

        [ReportColumn("URL Inspection Link", "URL Inspection", scope: ReportUrlScope.Internal, nullText: "Not Available")]
        [AuditTypeScope(AuditTypeScope.UrlInspection)]
        public string UrlInspectLink { get; set; }

        /// <summary>
        /// Like UrlInspectMobileFriendlyVerdict and UrlInspectHttpStatusCode, this has neither a
        /// ReportColumn nor an AuditTypeScope attribute.
        /// </summary>
        public UrlInspectIndexVerdict? UrlInspectVerdict { get; set; }

        [ReportColumn("Crawl Allowed", "URL Inspection", scope: ReportUrlScope.Internal, nullText: "--")]
        [AuditTypeScope(AuditTypeScope.UrlInspection)]
        public UrlInspectRobotsTxtState? UrlInspectRobotsTxtState { get; set; }

        [ReportColumn("Index Allowed", "URL Inspection", scope: ReportUrlScope.Internal, nullText: "--")]
        [AuditTypeScope(AuditTypeScope.UrlInspection)]
        public UrlInspectIndexingState? UrlInspectIndexingState { get; set; }

        [ReportColumn("Page Fetch", "URL Inspection", scope: ReportUrlScope.Internal, nullText: "--")]
        [AuditTypeScope(AuditTypeScope.UrlInspection)]
        public UrlInspectPageFetchState? UrlInspectPageFetchState { get; set; }

        [ReportColumn("Crawled As", "URL Inspection", scope: ReportUrlScope.Internal, nullText: "--")]
        [AuditTypeScope(AuditTypeScope.UrlInspection)]
        public UrlInspectCrawlingUserAgent? UrlInspectCrawledAs { get; set; }

        [ReportColumn("Coverage", "URL Inspection", scope: ReportUrlScope.Internal, nullText: "--")]
        [AuditTypeScope(AuditTypeScope.UrlInspection)]
        public string UrlInspectCoverageState { get; set; }

        [ReportColumn("Google-selected Canonical", "URL Inspection", scope: ReportUrlScope.Internal, nullText: "--")]
        [AuditTypeScope(AuditTypeScope.UrlInspection)]
        public string UrlInspectGoogleCanonical { get; set; }

        [ReportColumn("User-declared Canonical", "URL Inspection", scope: ReportUrlScope.Internal, nullText: "--")]
        [AuditTypeScope(AuditTypeScope.UrlInspection)]
        public string UrlInspectUserCanonical { get; set; }

        [ReportColumn("Canonical State", "URL Inspection", scope: ReportUrlScope.Internal, nullText: "--")]
        [AuditTypeScope(AuditTypeScope.UrlInspection)]
        public UrlInspectCanonicalState? UrlInspectCanonicalState { get; set; }

        [ReportColumn("Sitemap Indexed", "URL Inspection", scope: ReportUrlScope.Internal, nullText: "--")]
        [AuditTypeScope(AuditTypeScope.UrlInspection)]
        public UrlInspectSitemapState? UrlInspectSitemapIndexed { get; set; }

        /// <summary>
        /// The crawl time and the day count below are independent properties. No code here computes
        /// the days from the time, so setting one leaves the other unchanged.
        /// </summary>
        [ReportColumn("Last Crawl", "URL Inspection", scope: ReportUrlScope.Internal, nullText: "--")]
        [AuditTypeScope(AuditTypeScope.UrlInspection)]
        public DateTime? UrlInspectLastCrawlTime { get; set; }

        [ReportColumn("Days Since Last Crawl", "URL Inspection", scope: ReportUrlScope.Internal, nullText: "--")]
        [AuditTypeScope(AuditTypeScope.UrlInspection)]
        public int? UrlInspectLastCrawlDays { get; set; }

        /// <summary>
        /// The rich result, mobile-friendly and AMP verdicts share the UrlInspectVerdict type,
        /// which is separate from the UrlInspectIndexVerdict used by UrlInspectVerdict above.
        /// </summary>
        [ReportColumn("Rich Result Verdict", "URL Inspection", scope: ReportUrlScope.Internal, nullText: "--")]
        [AuditTypeScope(AuditTypeScope.UrlInspection)]
        public UrlInspectVerdict? UrlInspectRichResultVerdict { get; set; }

        public UrlInspectVerdict? UrlInspectMobileFriendlyVerdict { get; set; }

        [ReportColumn("AMP Verdict", "URL Inspection", scope: ReportUrlScope.Internal, nullText: "--")]
        [AuditTypeScope(AuditTypeScope.UrlInspection)]
        public UrlInspectVerdict? UrlInspectAmpVerdict { get; set; }

        [ReportColumn("URL Inspection Fetch Status", "URL Inspection", scope: ReportUrlScope.Internal, nullText: "--")]
        [AuditTypeScope(AuditTypeScope.UrlInspection)]
        public UrlInspectFetchStatus? UrlInspectFetched { get; set; }

        public int? UrlInspectHttpStatusCode { get; set; }

        #endregion

        #region International

        #endregion

        #region Structured Data Errors

        /// <summary>
        /// Each failed-entity count is a nullable int under the Schema scope, and each ReportColumn
        /// here passes null and 0 positionally after the group name.
        /// </summary>
        [AuditTypeScope(AuditTypeScope.Schema)]
        [ReportColumn("Images (Failed)", "Structured Data", null, 0, ReportUrlScope.Internal)]
        public int? FailedImageEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        [ReportColumn("JobPostings (Failed)", "Structured Data", null, 0, ReportUrlScope.Internal)]
        public int? FailedJobPostingEntities { get; set; }

        /// <summary>
        /// FailedJobTrainingEntities and FailedSitelinksSearchBoxEntities carry the Schema scope
        /// but no ReportColumn, so they get no labelled column like their neighbours.
        /// </summary>
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FailedJobTrainingEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        [ReportColumn("Local Businesses (Failed)", "Structured Data", null, 0, ReportUrlScope.Internal)]
        public int? FailedLocalBusinessEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        [ReportColumn("Logos (Failed)", "Structured Data", null, 0, ReportUrlScope.Internal)]
        public int? FailedLogoEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        [ReportColumn("Math Solvers (Failed)", "Structured Data", null, 0, ReportUrlScope.Internal)]
        public int? FailedMathSolverEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        [ReportColumn("Movies (Failed)", "Structured Data", null, 0, ReportUrlScope.Internal)]
        public int? FailedMovieEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        [ReportColumn("Subscription and Paywalled Content (Failed)", "Structured Data", null, 0, ReportUrlScope.Internal)]
        public int? FailedPaywalledContentEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        [ReportColumn("Products (Failed)", "Structured Data", null, 0, ReportUrlScope.Internal)]
        public int? FailedProductEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        [ReportColumn("Profile Pages (Failed)", "Structured Data", null, 0, ReportUrlScope.Internal)]
        public int? FailedProfilePageEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        [ReportColumn("Q&As (Failed)", "Structured Data", null, 0, ReportUrlScope.Internal)]
        public int? FailedQAEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        [ReportColumn("Recipes (Failed)", "Structured Data", null, 0, ReportUrlScope.Internal)]
        public int? FailedRecipeEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        [ReportColumn("Review Snippets (Failed)", "Structured Data", null, 0, ReportUrlScope.Internal)]
        public int? FailedReviewSnippetEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FailedSitelinksSearchBoxEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        [ReportColumn("Software APPs (Failed)", "Structured Data", null, 0, ReportUrlScope.Internal)]
        public int? FailedSoftwareAppEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        [ReportColumn("Speakables (Failed)", "Structured Data", null, 0, ReportUrlScope.Internal)]
        public int? FailedSpeakableEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        [ReportColumn("Vacation Rentals (Failed)", "Structured Data", null, 0, ReportUrlScope.Internal)]
        public int? FailedVacationRentalEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        [ReportColumn("Videos (Failed)", "Structured Data", null, 0, ReportUrlScope.Internal)]
        public int? FailedVideoEntities { get; set; }

        #endregion

        /// <summary>
        /// Neither constructor sets this, and Clear leaves it as it is, so it stays null until
        /// something assigns it.
        /// </summary>
        public byte[] TriggeredHints { get; set; }

        /// <summary>
        /// Sets the URL and gives each of the ten collection properties a new empty list, so
        /// callers can add to them at once without null checks. Scalar results keep their defaults:
        /// 0 for the spelling counts and null for the nullable values.
        /// </summary>
        public UrlResource(string url)
        {
            Url = url;

            Links = new List<Link>();
            Resources = new List<Resource>();
            StructuredDataObjects = new List<StructuredDataObject>();
            HreflangsAnnotations = new List<HreflangAnnotation>();
            CanonicalUrls = new List<CanonicalUrl>();
            Cookies = new List<UrlCookieInfo>();
            Technologies = new List<UrlWappalyzerApplication>();
            ContentExtractionData = new List<ContentExtractionData>();
            ContentSearchData = new List<ContentSearchData>();
            JavaScriptSnippetResults = new List<JavaScriptSnippetResult>();
        }

        /// <summary>
        /// Leaves Url and every collection null. This is why Clear guards each collection with a
        /// null check or the ?. operator instead of assuming the lists exist.
        /// </summary>
        public UrlResource() { }

        /// <summary>
        /// Releases the gathered data so the instance holds little after its results are no longer
        /// needed. Only collections and ScreenCaptures are reset, while the spelling counts,
        /// inspection values, failed-entity counts, Url and TriggeredHints keep their values.
        /// </summary>
        public void Clear()
        {
            if (Links != null)
            {
                // Each link goes back to the pool before the list is cleared. If the list were
                // cleared first, the references would be lost and the pool would never get those
                // objects back.
                foreach (var link in Links)
                {
                    // After this call the Link objects belong to ObjectPoolRegistry.LinkPool, so
                    // code elsewhere should not keep using links taken from this list once Clear
                    // has run.
                    ObjectPoolRegistry.LinkPool.Return(link);
                }

                Links?.Clear();
            }

            // ScreenCaptures is dropped by nulling the reference rather than emptied, because it
            // is a single object rather than a list.
            ScreenCaptures = null;
            // The remaining lists are emptied in place, so the same list instances stay attached
            // and a later add needs no new allocation. Their items are only released from the
            // lists, and unlike links they are not returned to any pool.
            Resources?.Clear();
            ContentSearchData?.Clear();
            ContentExtractionData?.Clear();
            JavaScriptSnippetResults?.Clear();
            Technologies?.Clear();
            Cookies?.Clear();
            CanonicalUrls?.Clear();
            HreflangsAnnotations?.Clear();
            StructuredDataObjects?.Clear();
        }
    }
}
