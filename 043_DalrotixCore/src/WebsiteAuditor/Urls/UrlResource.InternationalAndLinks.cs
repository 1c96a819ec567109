/*
 * Declares the hreflang, HTML language and link-metric properties of UrlResource as plain
 * auto-properties with no logic. Most carry two attributes: ReportColumn gives a column title, a
 * category, a group, a fourth per-column value and the URL scopes it applies to, and
 * AuditTypeScope names the audit area. Category and audit area always agree: columns under
 * "International" carry AuditTypeScope.International, and columns under "Links" carry
 * AuditTypeScope.Links. A few properties have no attributes, so they hold data on the resource
 * without becoming report columns.
 */
using Dalrotix.Core.Content;
using Dalrotix.Core.WebsiteAuditor.International;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.WebsiteAuditor.Reporting;
using System.Collections.Generic;

namespace Dalrotix.Core.WebsiteAuditor.Urls
{
    public sealed partial class UrlResource
    {
        /// <summary>
        /// The hreflang value is reported as four columns, a code and a readable name for both
        /// language and region, with the same code-and-name split the HTML language columns use
        /// further down.
        /// </summary>
        [ReportColumn("Hreflang Language Code", "International", "Hreflang", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public string HreflangLanguageCode { get; set; }

        [ReportColumn("Hreflang Language", "International", "Hreflang", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public string HreflangLanguage { get; set; }

        /// <summary>
        /// The property name says Country but the column title says Region, so searching the report
        /// title will not turn up this property name.
        /// </summary>
        [ReportColumn("Hreflang Region Code", "International", "Hreflang", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public string HreflangCountryCode { get; set; }

        [ReportColumn("Hreflang Region", "International", "Hreflang", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public string HreflangRegion { get; set; }

        /// <summary>
        /// ExpectedHreflang has no ReportColumn or AuditTypeScope, so it stays on the resource and
        /// is not a report column.
        /// </summary>
        public string ExpectedHreflang { get; set; }

        [ReportColumn("Hreflang Render Status", "International", "Hreflang", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public RenderedStatus? HreflangRenderStatus { get; set; }

        /// <summary>
        /// The enum is fully qualified because the property has the same name as the enum. Inside
        /// this class the bare name would bind to the property, which is a nullable type and so
        /// does not fall under the same-name rule, and NotApplicable would not resolve.
        /// </summary>
        [ReportColumn("Incoming Hreflang Reciprocal Status", "International", "Incoming Hreflang", Dalrotix.Core.WebsiteAuditor.International.HreflangReciprocalStatus.NotApplicable, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public HreflangReciprocalStatus? HreflangReciprocalStatus { get; set; }

        /// <summary>
        /// The four incoming hreflang counts share the "Incoming Hreflang" group, while the seven
        /// outgoing counts below share "Outgoing Hreflang".
        /// </summary>
        [ReportColumn("No. Incoming Hreflang", "International", "Incoming Hreflang", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public int? IncomingHreflangCount { get; set; }

        [ReportColumn("No. Unique Incoming Hreflang", "International", "Incoming Hreflang", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public int? IncomingUniqueHreflangCount { get; set; }

        [ReportColumn("No. Valid Incoming Hreflang", "International", "Incoming Hreflang", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public int? ValidIncomingHreflangCount { get; set; }

        [ReportColumn("No. Invalid Incoming Hreflang", "International", "Incoming Hreflang", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public int? InvalidIncomingHreflangCount { get; set; }

        /// <summary>
        /// The outgoing group also counts redirected, broken and XML sitemap hreflang, so it has
        /// three more columns than the incoming group.
        /// </summary>
        [ReportColumn("No. Outgoing Hreflang", "International", "Outgoing Hreflang", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public int? OutgoingHreflangCount { get; set; }

        [ReportColumn("No. Unique Outgoing Hreflang", "International", "Outgoing Hreflang", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public int? OutgoingUniqueHreflangCount { get; set; }

        [ReportColumn("No. Valid Outgoing Hreflang", "International", "Outgoing Hreflang", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public int? ValidOutgoingHreflangCount { get; set; }

        [ReportColumn("No. Invalid Outgoing Hreflang", "International", "Outgoing Hreflang", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public int? InvalidOutgoingHreflangCount { get; set; }

        [ReportColumn("No. Redirected Outgoing Hreflang", "International", "Outgoing Hreflang", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public int? OutgoingRedirectHreflangCount { get; set; }

        [ReportColumn("No. Broken Outgoing Hreflang", "International", "Outgoing Hreflang", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public int? OutgoingBrokenHreflangCount { get; set; }

        [ReportColumn("No. Outgoing XML Sitemap Hreflang", "International", "Outgoing Hreflang", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public int? OutgoingHreflangSitemapAnnotations { get; set; }

        /// <summary>
        /// HreflangUrls has no attributes, so the annotation list is not a report column; only the
        /// counts above are.
        /// </summary>
        public IList<HreflangAnnotation> HreflangUrls { get; set; }

        /// <summary>
        /// This flag's fourth ReportColumn argument is true, while the other International columns
        /// use "--", 0, NotApplicable or null.
        /// </summary>
        [ReportColumn("Lang Tag or Header Missing", "International", "HTML Language", true, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public bool? IsLanguageMissing { get; set; }

        /// <summary>
        /// HtmlLanguage sits in the same "HTML Language" group as the four code and name columns
        /// after it.
        /// </summary>
        [ReportColumn("HTML Lang", "International", "HTML Language", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public string HtmlLanguage { get; set; }

        [ReportColumn("HTML Language Code", "International", "HTML Language", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public string LanguageCode { get; set; }

        [ReportColumn("HTML Language", "International", "HTML Language", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public string Language { get; set; }

        [ReportColumn("HTML Region Code", "International", "HTML Language", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public string RegionCode { get; set; }

        [ReportColumn("HTML Region", "International", "HTML Language", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public string Region { get; set; }

        /// <summary>
        /// InvalidLanguage passes null as its fourth ReportColumn argument, unlike the "--" on the
        /// text columns around it.
        /// </summary>
        [ReportColumn("HTML Invalid Lang", "International", "HTML Language", null, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.International)]
        public bool? InvalidLanguage { get; set; }

        /// <summary>
        /// Links and LinkEquityScore carry no attributes, so neither is a report column.
        /// </summary>
        public IList<Link> Links { get; set; }

        public decimal? LinkEquityScore { get; set; }

        /// <summary>
        /// This is a plain int, not int?, so it holds 0 when it is never set instead of null. Its
        /// column title is "URL Rank".
        /// </summary>
        [ReportColumn("URL Rank", "Links", "Links Pointing at URL", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int InternalFollowedInlinkUrlPercentile { get; set; }

        /// <summary>
        /// The fourth ReportColumn argument here is the string "Yes", although the property is a
        /// bool?.
        /// </summary>
        [ReportColumn("Passes PageRank", "Links", "Links Pointing at URL", "Yes", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public bool? PassesPageRank { get; set; }

        /// <summary>
        /// Only the incoming internal link counts also list ReportUrlScope.External, so they are
        /// reported for not-found URLs too, where links pointing at a missing page still matter.
        /// </summary>
        [ReportColumn("No. Internal Links to URL", "Links", "Links Pointing at URL", 0, ReportUrlScope.Internal, ReportUrlScope.External)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? InternalInlinkCount { get; set; }

        /// <summary>
        /// This group reports link counts and linking-URL counts side by side: overall, followed
        /// and nofollow, with content-only link counts for followed and nofollow. Each uses the
        /// same Internal and External scopes as InternalInlinkCount.
        /// </summary>
        [ReportColumn("No. Internal Linking URLs", "Links", "Links Pointing at URL", 0, ReportUrlScope.Internal, ReportUrlScope.External)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? InternalInlinkUrlCount { get; set; }

        [ReportColumn("No. Internal Followed Links", "Links", "Links Pointing at URL", 0, ReportUrlScope.Internal, ReportUrlScope.External)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? InternalFollowInlinkCount { get; set; }

        [ReportColumn("No. Internal Followed Content Links", "Links", "Links Pointing at URL", 0, ReportUrlScope.Internal, ReportUrlScope.External)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? InternalFollowContentInlinkCount { get; set; }

        [ReportColumn("No. Internal Followed Linking URLs", "Links", "Links Pointing at URL", 0, ReportUrlScope.Internal, ReportUrlScope.External)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? InternalFollowedInlinkUrlCount { get; set; }

        [ReportColumn("No. Internal Nofollow Links", "Links", "Links Pointing at URL", 0, ReportUrlScope.Internal, ReportUrlScope.External)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? InternalNofollowInlinkCount { get; set; }

        [ReportColumn("No. Internal Nofollow Content Links", "Links", "Links Pointing at URL", 0, ReportUrlScope.Internal, ReportUrlScope.External)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? InternalNofollowContentInlinkCount { get; set; }

        [ReportColumn("No. Internal Nofollow Linking URLs", "Links", "Links Pointing at URL", 0, ReportUrlScope.Internal, ReportUrlScope.External)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? InternalNofollowedInlinkUrlCount { get; set; }

        /// <summary>
        /// InternalInlinkMeanDeviation has no attributes, so it is not a report column, unlike the
        /// inlink counts around it.
        /// </summary>
        public decimal? InternalInlinkMeanDeviation { get; set; }

        /// <summary>
        /// From this column on, the "Links Pointing at URL" columns list only
        /// ReportUrlScope.Internal and drop the External scope that the counts above use.
        /// </summary>
        [ReportColumn("Has Follow and Nofollow Links", "Links", "Links Pointing at URL", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public bool? IncomingLinksAreMixOfFollowAndNofollow { get; set; }

        /// <summary>
        /// This is the only column in the file in the "Anchors on Page" group, although it sits
        /// among the incoming link columns.
        /// </summary>
        [ReportColumn("No. Internal Follow Links with Non Descriptive Text", "Links", "Anchors on Page", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? FollowInlinksWithNonDescriptiveText { get; set; }

        [ReportColumn("No. JavaScript Links", "Links", "Links Pointing at URL", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? JavaScriptLinkCount { get; set; }

        [ReportColumn("No. Broken Bookmark", "Links", "Links Pointing at URL", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? BrokenBookmarks { get; set; }

        /// <summary>
        /// InternallyBookedMarked has no attributes, so unlike BrokenBookmarks it is not reported.
        /// </summary>
        public bool? InternallyBookedMarked { get; set; }

        /// <summary>
        /// Every column in the "Outgoing Links on Page" group uses 0 as its fourth argument and
        /// ReportUrlScope.Internal as its only scope.
        /// </summary>
        [ReportColumn("No. Outgoing Links", "Links", "Outgoing Links on Page", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? OutgoingLinkCount { get; set; }

        [ReportColumn("No. Outgoing Navigation Links", "Links", "Outgoing Links on Page", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? OutgoingNavigationLinkCount { get; set; }

        [ReportColumn("No. Outgoing Internal Links", "Links", "Outgoing Links on Page", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? OutgoingInternalLinkCount { get; set; }

        [ReportColumn("No. Outgoing External Links", "Links", "Outgoing Links on Page", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? OutgoingExternalLinkCount { get; set; }

        [ReportColumn("No. Outgoing Rel Nofollow Links", "Links", "Outgoing Links on Page", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? OutgoingRelNofollowLinkCount { get; set; }

        /// <summary>
        /// The redirected and broken outgoing link counts mirror the redirected and broken outgoing
        /// hreflang counts in the International section.
        /// </summary>
        [ReportColumn("No. Redirected Outgoing Links", "Links", "Outgoing Links on Page", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? OutgoingRedirectLinkCount { get; set; }

        [ReportColumn("No. Broken Outgoing Links", "Links", "Outgoing Links on Page", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Links)]
        public int? OutgoingBrokenLinkCount { get; set; }
    }
}
