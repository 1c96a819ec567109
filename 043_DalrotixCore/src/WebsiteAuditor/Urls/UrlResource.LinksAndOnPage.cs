/*
 * Declares part of the partial UrlResource class: the per-URL link counts, anchor checks and
 * on-page values (title, meta description, text, headings) as plain auto-properties with no logic,
 * so other code sets them and reads them back. Most carry a ReportColumn attribute giving a column
 * name, a group ("Links" or "On Page"), a third label shared by related columns, a default display
 * value and the Internal URL scope. AuditTypeScope attributes tie the link properties to Links,
 * the two title and meta description render statuses to JavaScript, and the heading properties to
 * SEO. Properties without that attribute have no audit-type restriction declared here.
 */
using Dalrotix.Core.Content;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Urls
{
    public sealed partial class UrlResource
    {
        #region Link Counts


        /// <summary>
        /// Every link count in this class uses the "Links" group, a default display value of 0 and
        /// the Internal scope. AuditTypeScope limits it to Links audit type. The counts
        /// are nullable, so an unset count stays distinct from a measured zero.
        /// </summary>
        [ReportColumn("No. Outgoing JavaScript Links", "Links", "Outgoing Links on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? OutgoingJavaScriptLinkCount { get; set; }
        
        /// <summary>
        /// The outgoing counts come in three pairs (all, internal, external), each split into a
        /// JavaScript variant and an HTTP Response variant, and all six share the third label
        /// "Outgoing Links on Page".
        /// </summary>
        [ReportColumn("No. Outgoing HTTP Response Links", "Links", "Outgoing Links on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? OutgoingResponseLinkCount { get; set; }


        /// <summary>
        /// Internal and external variants are separate properties, and nothing in this class
        /// derives one from another or from the totals above.
        /// </summary>
        [ReportColumn("No. Outgoing Internal JavaScript Links", "Links", "Outgoing Links on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? OutgoingInternalJavaScriptLinkCount { get; set; }

        [ReportColumn("No. Outgoing Internal HTTP Response Links", "Links", "Outgoing Links on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? OutgoingInternalResponseLinkCount { get; set; }


        [ReportColumn("No. Outgoing External JavaScript Links", "Links", "Outgoing Links on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? OutgoingExternalJavaScriptLinkCount { get; set; }
        
        [ReportColumn("No. Outgoing External HTTP Response Links", "Links", "Outgoing Links on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? OutgoingExternalResponseLinkCount { get; set; }


        /// <summary>
        /// Unlike the counts around it, this column's default display value is
        /// RenderedStatus.NoChange rather than 0, and its type is a nullable enum rather than a
        /// number.
        /// </summary>
        [ReportColumn("Outgoing Links Rendered Status", "Links", "Outgoing Links on Page", RenderedStatus.NoChange, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public RenderedStatus? OutgoingLinkRenderStatus { get; set; }


        /// <summary>
        /// These four boolean flags carry neither ReportColumn nor AuditTypeScope, unlike the
        /// counts around them; being nullable, each can be true, false or unset.
        /// </summary>
        public bool? LinksToNoindexAndNofollowUrls { get; set; }

        public bool? LinksToDisallowedUrls { get; set; }

        public bool? LinksToCanonicalizedUrls { get; set; }

        public bool? LinksToRedirectingUrls { get; set; }

        #endregion

        #region Link Flags

        /// <summary>
        /// Each anchor check is a nullable count with the third label "Anchors on Page" and the
        /// same Links group, default of 0, Internal scope and Links audit type as the outgoing
        /// counts.
        /// </summary>
        [ReportColumn("No. Anchors with URL in Onclick", "Links", "Anchors on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? AnchorsWithUrlInOnclickAttribute { get; set; }

        [ReportColumn("No. Anchors with Malformed HREF", "Links", "Anchors on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? AnchorsWithMalformedHref { get; set; }

        [ReportColumn("No. Anchors with No Text", "Links", "Anchors on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? AnchorsWithNoText { get; set; }

        [ReportColumn("No. Anchors with Non Descriptive Text", "Links", "Anchors on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? AnchorsWithNonDescriptiveText { get; set; }

        [ReportColumn("No. Image Anchors with No Alt Text", "Links", "Anchors on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? ImageAnchorsWithNoAltText { get; set; }

        /// <summary>
        /// Counts anchors with an empty HREF; AnchorsWithMalformedHref above is a separate count,
        /// and no code in this class combines the two.
        /// </summary>
        [ReportColumn("No. Anchors with Empty HREF", "Links", "Anchors on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? AnchorsWithEmptyHref { get; set; }

        [ReportColumn("No. Anchors with Leading or Trailing Whitespace in HREF", "Links", "Anchors on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? AnchorsWithLeadingOrTrailingWhitespaceCharacters { get; set; }

        /// <summary>
        /// Like every anchor count here, this holds a number of anchors, not the offending URLs
        /// themselves.
        /// </summary>
        [ReportColumn("No. Anchors with Username and Password in HREF", "Links", "Anchors on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? AnchorsWithUsernameAndPasswordInUrl { get; set; }

        [ReportColumn("No. Anchors with Non-HTTP Protocol in HREF", "Links", "Anchors on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? AnchorsPointToNoHttpProtocol { get; set; }

        [ReportColumn("No. Anchors with LocalHost", "Links", "Anchors on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? AnchorsWithLocalHost { get; set; }

        /// <summary>
        /// Local file and local host anchors are counted in separate properties with their own
        /// columns.
        /// </summary>
        [ReportColumn("No. Anchors with Local File", "Links", "Anchors on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? AnchorsWithLocalFile { get; set; }

        [ReportColumn("No. Anchors with Bookmark", "Links", "Anchors on Page", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? AnchorsWithBookmarks { get; set; }

        #endregion

        #region Content Area

        /// <summary>
        /// These four counts share the third label "Links in Body Content", which keeps them apart
        /// from the page-wide outgoing counts above even though all sit in the "Links" group.
        /// </summary>
        [ReportColumn("No. Links in Content", "Links", "Links in Body Content", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? ContentAreaLinkCount { get; set; }

        [ReportColumn("No. Internal Links in Content", "Links", "Links in Body Content", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? ContentAreaInternalLinkCount { get; set; }

        [ReportColumn("No. External Links in Content", "Links", "Links in Body Content", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? ContentAreaExternalLinkCount { get; set; }

        /// <summary>
        /// Nofollow links in content are stored as their own count, not as a flag on the total.
        /// </summary>
        [ReportColumn("No. Nofollow Links in Content", "Links", "Links in Body Content", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.Links })]
        public int? ContentAreaRelNofollowLinkCount { get; set; }

        #endregion

        #region Title

        /// <summary>
        /// String columns in the "On Page" group default to "--" for display, while numeric ones
        /// default to 0; most title and meta description properties carry no AuditTypeScope.
        /// </summary>
        [ReportColumn("Title", "On Page", "Title", "--", new[] { ReportUrlScope.Internal })]
        public string Title { get; set; }

        [ReportColumn("Title Length", "On Page", "Title", 0, new[] { ReportUrlScope.Internal })]
        public int? TitleLength { get; set; }

        /// <summary>
        /// TitleCount and TitleLength are nullable counts kept apart from the Title string.
        /// </summary>
        [ReportColumn("No. Titles", "On Page", "Title", 0, new[] { ReportUrlScope.Internal })]
        public int? TitleCount { get; set; }

        /// <summary>
        /// Stored as its own string column with the same "--" default as Title.
        /// </summary>
        [ReportColumn("Title (Second)", "On Page", "Title", "--", new[] { ReportUrlScope.Internal })]
        public string TitleSecond { get; set; }

        /// <summary>
        /// The "(Response)" column sits beside Title and TitleRenderStatus in the same "Title"
        /// label; a matching set exists for the meta description and H1.
        /// </summary>
        [ReportColumn("Title (Response)", "On Page", "Title", "--", new[] { ReportUrlScope.Internal })]
        public string ResponseTitle { get; set; }

        /// <summary>
        /// The only title property with an audit-type restriction, and it uses JavaScript rather
        /// than Links or SEO.
        /// </summary>
        [ReportColumn("Title Render Status", "On Page", "Title", RenderedStatus.NoChange, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.JavaScript })]
        public RenderedStatus? TitleRenderStatus { get; set; }
        
        /// <summary>
        /// A nullable bool whose default display value is "--" rather than 0, so an unset flag
        /// shows as the placeholder.
        /// </summary>
        [ReportColumn("Title Outside of Head", "On Page", "Meta Description", "--", new[] { ReportUrlScope.Internal })]
        public bool? TitleOutsideOfHead { get; set; }

        #endregion

        #region Meta Desc

        /// <summary>
        /// MetaDescriptionCount, MetaDescriptionLength and the string itself are separate
        /// properties, and no code in this class keeps them consistent.
        /// </summary>
        [ReportColumn("No. Meta Descriptions", "On Page", "Meta Description", 0, new[] { ReportUrlScope.Internal })]
        public int? MetaDescriptionCount { get; set; }

        [ReportColumn("Meta Description", "On Page", "Meta Description", "--", new[] { ReportUrlScope.Internal })]
        public string MetaDescription { get; set; }

        [ReportColumn("Meta Description Length", "On Page", "Meta Description", 0, new[] { ReportUrlScope.Internal })]
        public int? MetaDescriptionLength { get; set; }
        
        /// <summary>
        /// Carries no ReportColumn or AuditTypeScope attribute, like the four link flags earlier.
        /// </summary>
        public bool? TitleMetaDescriptionDuplicated { get; set; }

        /// <summary>
        /// String column with the "--" default; the property name is used as it stands.
        /// </summary>
        [ReportColumn("Meta Description (Response)", "On Page", "Meta Description", "--", new[] { ReportUrlScope.Internal })]
        public string ResponeMetaDescription { get; set; }

        /// <summary>
        /// Like TitleRenderStatus, restricted to the JavaScript audit type and defaulting to
        /// RenderedStatus.NoChange.
        /// </summary>
        [ReportColumn("Meta Description Render Status", "On Page", "Title", RenderedStatus.NoChange, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.JavaScript })]
        public RenderedStatus? MetaDescriptionRenderedStatus { get; set; }
        
        [ReportColumn("Meta Description Outside of Head", "On Page", "Meta Description", "--", new[] { ReportUrlScope.Internal })]
        public bool? MetaDescriptionOutsideOfHead { get; set; }

        #endregion

        #region C Stat

        /// <summary>
        /// The only column in this file that passes null as its third label; its default display
        /// value is "--".
        /// </summary>
        [ReportColumn("Text", "On Page", null, "--", new[] { ReportUrlScope.Internal })]
        public string Text { get; set; }

        #endregion

        #region Headings

        /// <summary>
        /// Every heading property carries the SEO audit type, including the H1 render status,
        /// whereas the title and meta description render statuses use JavaScript.
        /// </summary>
        [ReportColumn("No. Headers", "On Page", "Headers", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.SEO })]
        public int? HeaderCount { get; set; }

        /// <summary>
        /// Separate counts exist for H1 through H6 beside the overall HeaderCount, and this class
        /// does not sum or check them against it.
        /// </summary>
        [ReportColumn("No. H1s", "On Page", "Headers", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.SEO })]
        public int? Header1Count { get; set; }

        [ReportColumn("No. H2s", "On Page", "Headers", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.SEO })]
        public int? Header2Count { get; set; }

        [ReportColumn("No. H3s", "On Page", "Headers", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.SEO })]
        public int? Header3Count { get; set; }

        [ReportColumn("No. H4s", "On Page", "Headers", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.SEO })]
        public int? Header4Count { get; set; }

        [ReportColumn("No. H5s", "On Page", "Headers", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.SEO })]
        public int? Header5Count { get; set; }

        [ReportColumn("No. H6s", "On Page", "Headers", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.SEO })]
        public int? Header6Count { get; set; }

        /// <summary>
        /// Only H1 has length, word count, response, render status and second-value columns; H2
        /// gets a single string column.
        /// </summary>
        [ReportColumn("H1", "On Page", "Headers", "--", new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.SEO })]
        public string Header1 { get; set; }

        /// <summary>
        /// Length and word count are nullable integers defaulting to 0 for display.
        /// </summary>
        [ReportColumn("H1 Length", "On Page", "Headers", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.SEO })]
        public int? Header1Length { get; set; }

        [ReportColumn("H1 Word Count", "On Page", "Headers", 0, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.SEO })]
        public int? Header1WordCount { get; set; }
        
        /// <summary>
        /// Stored beside Header1 and Header1RenderedStatus under the same "Headers" label.
        /// </summary>
        [ReportColumn("H1 (Response)", "On Page", "Headers", "--", new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.SEO })]
        public string ResponseHeader1 { get; set; }

        /// <summary>
        /// Nullable enum with RenderedStatus.NoChange as its default display value, as with the
        /// other render statuses.
        /// </summary>
        [ReportColumn("H1 Render Status", "On Page", "Headers", RenderedStatus.NoChange, new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.SEO })]
        public RenderedStatus? Header1RenderedStatus { get; set; }
        
        /// <summary>
        /// String column with the "--" default, like Header1.
        /// </summary>
        [ReportColumn("H1 (second)", "On Page", "Headers", "--", new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.SEO })]
        public string Header1Second { get; set; }
        
        /// <summary>
        /// Last heading column; the string H2 value, defaulting to "--".
        /// </summary>
        [ReportColumn("H2", "On Page", "Headers", "--", new[] { ReportUrlScope.Internal })]
        [AuditTypeScope(new[] { AuditTypeScope.SEO })]
        public string Header2 { get; set; }

        #endregion
    }
}
