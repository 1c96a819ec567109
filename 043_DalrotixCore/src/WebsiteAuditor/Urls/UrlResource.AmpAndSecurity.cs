/*
 * Holds per-URL audit results as plain auto-properties, grouped into AMP, keyword, HTML template,
 * breadcrumb, segment, security and accessibility values. None of these members runs any logic, so
 * there is no call order to keep; other code sets and reads them. ReportColumn gives a property a
 * report title, a group name, an optional subgroup, a value and the Internal URL scope.
 * AuditTypeScope tags a property with the audit it belongs to. Properties with neither attribute
 * are still ordinary members of the class.
 */
using System.Text.Json.Serialization;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Security;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

/// <summary>
/// Contains resources from the crawl.
/// </summary>
public sealed partial class UrlResource
{
    /// <summary>
    /// Gets or sets the AMP URL of the parsed page.
    /// </summary>
    [ReportColumn("AMP Page URL", "AMP", null, "--", new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Amp)]
    public string AmpUrl { get; set; }

    /// <summary>
    /// Carries the AMP scope but no ReportColumn, so this long value sits beside AmpUrl without a
    /// report column of its own.
    /// </summary>
    [AuditTypeScope(AuditTypeScope.Amp)]
    public long? AmpUrlHash { get; set; }

    /// <summary>
    /// The value passed to ReportColumn is CrawlStatus.NotCrawled, the same enum the property is
    /// typed with.
    /// </summary>
    [ReportColumn("AMP Page URL Status", "AMP", null, CrawlStatus.NotCrawled, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Amp)]
    public CrawlStatus? AmpUrlStatus { get; set; }

    /// <summary>
    /// Nullable, so an unset value stays apart from false, which is the value given to this column.
    /// </summary>
    [ReportColumn("AMP Page URL Indexable", "AMP", null, false, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Amp)]
    public bool? AmpUrlIndexable { get; set; }

    /// <summary>
    /// The attribute names IndexableStatus by its namespace path, while the property type uses the
    /// short name from the using directive; both refer to the same enum.
    /// </summary>
    [ReportColumn("AMP Page URL Indexable Status", "AMP", null, Core.WebsiteAuditor.Indexability.IndexableStatus.Indexable, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Amp)]
    public IndexableStatus? AmpUrlIndexableStatus { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether or not this URL is an AMP loop, meaning
    /// its AMP URL eventually leads back to its origin and is an infinite loop.
    /// </summary>
    [ReportColumn("Is AMP Loop", "AMP", null, false, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Amp)]
    public bool? AmpUrlLoop { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether or not this URL is an AMP URL.
    /// </summary>
    [ReportColumn("Is AMP Page", "AMP", null, false, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Amp)]
    public bool? IsAmp { get; set; }

    /// <summary>
    /// An AMP flag reported under the AMP group, set apart from AmpUrlLoop, which covers a chain
    /// returning to its origin.
    /// </summary>
    [ReportColumn("AMP Page Points to Self", "AMP", null, false, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Amp)]
    public bool? AmpUrlPointsToSelf { get; set; }

    /// <summary>
    /// A nullable flag in the AMP group whose column value is false.
    /// </summary>
    [ReportColumn("AMP Page URL not AMP HTML", "AMP", null, false, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Amp)]
    public bool? AmpUrlIsNotAmpHtml { get; set; }

    /// <summary>
    /// Begins the AMP canonical columns: a missing flag, then status, indexable flag and indexable
    /// status.
    /// </summary>
    [ReportColumn("AMP Page Missing Canonical", "AMP", null, false, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Amp)]
    public bool? AmpMissingCanonical { get; set; }

    /// <summary>
    /// Uses CrawlStatus.NotCrawled as its column value, as AmpUrlStatus does.
    /// </summary>
    [ReportColumn("AMP Page Canonical Status", "AMP", null, CrawlStatus.NotCrawled, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Amp)]
    public CrawlStatus? AmpCanonicalStatus { get; set; }

    /// <summary>
    /// A nullable flag in the AMP group whose column value is false.
    /// </summary>
    [ReportColumn("AMP Page Canonical Indexable", "AMP", null, false, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Amp)]
    public bool? AmpCanonicalIndexable { get; set; }

    /// <summary>
    /// Its ReportColumn value is null, unlike the matching AmpUrlIndexableStatus column, whose
    /// value is IndexableStatus.Indexable.
    /// </summary>
    [ReportColumn("AMP Page Canonical Indexable Status", "AMP", null, null, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Amp)]
    public IndexableStatus? AmpCanonicalIndexableStatus { get; set; }


    /// <summary>
    /// The keyword counts are int, while the branded clicks below use long.
    /// </summary>
    [ReportColumn("Total No. Keywords", "Keywords", null, 0, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Keywords)]
    public int? Keywords { get; set; }

    /// <summary>
    /// Branded count in the Keywords group, scoped to the Keywords audit like the total above.
    /// </summary>
    [ReportColumn("Total Branded No. Keywords", "Keywords", null, 0, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Keywords)]
    public int? BrandedKeywords { get; set; }

    /// <summary>
    /// Clicks are the only branded metric with a report column and an audit scope.
    /// </summary>
    [ReportColumn("Total Branded No. Keywords Clicks", "Keywords", null, 0, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Keywords)]
    public long? BrandedKeywordsClicks { get; set; }

    /// <summary>
    /// Impressions, CTR and position for branded keywords carry neither ReportColumn nor
    /// AuditTypeScope, so they have no report or scope metadata.
    /// </summary>
    public long? BrandedKeywordsImpressions { get; set; }

    /// <summary>
    /// Decimal, as is the position below, while the counts above are integer types.
    /// </summary>
    public decimal? BrandedKeywordsCtr { get; set; }

    /// <summary>
    /// A decimal branded metric with no attributes, like the impressions and CTR above it.
    /// </summary>
    public decimal? BrandedKeywordsPosition { get; set; }

    /// <summary>
    /// Serialized through NullableLongToStringConverter rather than the serializer's default number
    /// handling, and it has no report column.
    /// </summary>
    [JsonConverter(typeof(NullableLongToStringConverter))]
    public long? TemplateNumber { get; set; }

    /// <summary>
    /// The first of two template names shown in the HTML Templates group.
    /// </summary>
    [ReportColumn("HTML Template", "HTML Templates", null, "--", new[] { ReportUrlScope.Internal })]
    public string TemplateName { get; set; }

    /// <summary>
    /// Has no ReportColumn, so only TemplateName and CmsTemplateName appear in the HTML Templates
    /// group.
    /// </summary>
    public string AutoTemplateName { get; set; }

    /// <summary>
    /// The second template name shown in the HTML Templates group.
    /// </summary>
    [ReportColumn("CMS Template Name", "HTML Templates", null, "--", new[] { ReportUrlScope.Internal })]
    public string CmsTemplateName { get; set; }

    /// <summary>
    /// Breadcrumb holds the path, BreadcrumbEnd holds the last item, and
    /// BreadcrumbDepth is the int column.
    /// </summary>
    [ReportColumn("Breadcrumb Path", "Breadcrumbs", null, "--", new[] { ReportUrlScope.Internal })]
    public string Breadcrumb { get; set; }

    /// <summary>
    /// Shares the Breadcrumbs group with the path above.
    /// </summary>
    [ReportColumn("Breadcrumb End", "Breadcrumbs", null, "--", new[] { ReportUrlScope.Internal })]
    public string BreadcrumbEnd { get; set; }

    /// <summary>
    /// The only non-string breadcrumb value, an int.
    /// </summary>
    [ReportColumn("Breadcrumb Depth", "Breadcrumbs", null, "--", new[] { ReportUrlScope.Internal })]
    public int? BreadcrumbDepth { get; set; }

    /// <summary>
    /// Segment1 through Segment10 are ten independent nullable flags with neither attribute; each
    /// has three states: null, false and true.
    /// </summary>
    public bool? Segment1 { get; set; }

    public bool? Segment2 { get; set; }

    public bool? Segment3 { get; set; }

    public bool? Segment4 { get; set; }

    public bool? Segment5 { get; set; }

    public bool? Segment6 { get; set; }

    public bool? Segment7 { get; set; }

    public bool? Segment8 { get; set; }

    public bool? Segment9 { get; set; }

    /// <summary>
    /// Last of the ten numbered segment flags; there is no shared collection behind them.
    /// </summary>
    public bool? Segment10 { get; set; }

    /// <summary>
    /// The security values here are scoped to AuditTypeScope.Security. They are nullable, so a page
    /// without that audit can keep null rather than false or 0.
    /// </summary>
    [ReportColumn("Has Security Issues", "Security", null, false, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public bool? HasSecurityIssues { get; set; }

    /// <summary>
    /// One of two form-related flags in the Security group.
    /// </summary>
    [ReportColumn("Contains Unsecured Password Field", "Security", null, false, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public bool? ContainsPasswordFieldOnHttp { get; set; }

    /// <summary>
    /// The second form-related flag in the Security group.
    /// </summary>
    [ReportColumn("Contains HTTPS Form with HTTP Action", "Security", null, 0, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public bool? ContainsFormHttpsToHttp { get; set; }

    /// <summary>
    /// A count rather than a flag, so a page can report several protocol-relative resources.
    /// </summary>
    [ReportColumn("No. Protocol Relative Resources", "Security", null, 0, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public int? ProtocolRelativeResources { get; set; }

    /// <summary>
    /// Also a count, with the Security scope like the flags around it.
    /// </summary>
    [ReportColumn("Vulnerable Opener Links", "Security", null, 0, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public int? VulnerableLinks { get; set; }

    /// <summary>
    /// Pairs with the ContentSecurityPolicy string below: this flag and the policy text are kept
    /// separately.
    /// </summary>
    [ReportColumn("Has Content-Security-Policy", "Security", null, false, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public bool? HasContentSecurityPolicy { get; set; }

    /// <summary>
    /// Holds the policy text itself; its column value is "--", like the other string columns here.
    /// </summary>
    [ReportColumn("Content-Security-Policy", "Security", null, "--", new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public string ContentSecurityPolicy { get; set; }

    /// <summary>
    /// The property shares its name with its enum type, so the attribute spells the enum as
    /// Core.Security.StrictTransportSecurity to refer to the type. The header enums below follow
    /// the same pattern with None as the column value.
    /// </summary>
    [ReportColumn("Strict-Transport-Security", "Security", null, Core.Security.StrictTransportSecurity.None, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public StrictTransportSecurity? StrictTransportSecurity { get; set; }

    /// <summary>
    /// Same name-equals-type pattern as StrictTransportSecurity, with ReferrerPolicy.None as the
    /// column value.
    /// </summary>
    [ReportColumn("Referrer-Policy", "Security", null, Core.Security.ReferrerPolicy.None, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public ReferrerPolicy? ReferrerPolicy { get; set; }

    /// <summary>
    /// Same pattern again, with XContentTypeOptions.None as the column value.
    /// </summary>
    [ReportColumn("X-Content-Type-Options", "Security", null, Core.Security.XContentTypeOptions.None, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public XContentTypeOptions? XContentTypeOptions { get; set; }

    /// <summary>
    /// Same pattern again, with XFrameOptions.None as the column value.
    /// </summary>
    [ReportColumn("X-Frame-Options", "Security", null, Core.Security.XFrameOptions.None, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public XFrameOptions? XFrameOptions { get; set; }

    /// <summary>
    /// The property and the enum are both named XssProtection, and the column title is
    /// X-XSS-Protection.
    /// </summary>
    [ReportColumn("X-XSS-Protection", "Security", null, Core.Security.XssProtection.None, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public XssProtection? XssProtection { get; set; }

    /// <summary>
    /// The enum type shares the property's name, as with the header enums above.
    /// </summary>
    [ReportColumn("Subresource Integrity Policy", "Security", null, Core.Security.SubresourceIntegrityContentSecurityPolicy.None, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public SubresourceIntegrityContentSecurityPolicy? SubresourceIntegrityContentSecurityPolicy { get; set; }

    /// <summary>
    /// A string with no attributes, kept beside the LeaksServerInformation flag that does have a
    /// Security column.
    /// </summary>
    public string LeakyHeaders { get; set; }

    /// <summary>
    /// The flag with a Security column that sits beside the unattributed LeakyHeaders string above.
    /// </summary>
    [ReportColumn("Leaks Server Information", "Security", null, false, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public bool? LeaksServerInformation { get; set; }

    /// <summary>
    /// Four counts follow: stylesheets and scripts, each split into with and without integrity.
    /// </summary>
    [ReportColumn("Stylesheets With Integrity", "Security", null, 0, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public int? CdnStylesheetsWithIntegrity { get; set; }

    /// <summary>
    /// The without-integrity count for stylesheets, paired with the count above.
    /// </summary>
    [ReportColumn("Stylesheets Without Integrity", "Security", null, 0, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public int? CdnStylesheetsWithoutIntegrity { get; set; }

    /// <summary>
    /// The with-integrity count for scripts.
    /// </summary>
    [ReportColumn("Scripts With Integrity", "Security", null, 0, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public int? CdnScriptsWithIntegrity { get; set; }

    /// <summary>
    /// The without-integrity count for scripts, which ends the Security columns.
    /// </summary>
    [ReportColumn("Scripts Without Integrity", "Security", null, 0, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Security)]
    public int? CdnScriptsWithoutIntegrity { get; set; }

    /// <summary>
    /// The only column in this part with a non-null third argument, placing it under the
    /// Accessibility subgroup of Front-end.
    /// </summary>
    [ReportColumn("Accessibility Violations", "Front-end", "Accessibility", 0, new[] { ReportUrlScope.Internal })]
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public int? AccessibilityViolations { get; set; }

    /// <summary>
    /// The flags from here to the end carry only the Accessibility scope and no report column.
    /// </summary>
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AccessKeys { get; set; }

    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaAllowedAttr { get; set; }

    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaHiddenBody { get; set; }

    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaRequiredAttr { get; set; }

    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaRequiredChildren { get; set; }

    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaRequiredParent { get; set; }

    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaRoles { get; set; }

    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaValidAttrValue { get; set; }

    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AriaValidAttr { get; set; }

    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? AudioCaption { get; set; }

    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? ButtonName { get; set; }

    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? Bypass { get; set; }

    /// <summary>
    /// Last accessibility flag; like the others it has a scope but no column.
    /// </summary>
    [AuditTypeScope(AuditTypeScope.Accessibility)]
    public bool? ColorContrast { get; set; }

}
