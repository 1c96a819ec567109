/*
 * Declares the front-end, code-coverage, duplicate-content and Google fields of a URL's audit
 * record as nullable properties, so a field can stay unset, apart from a measured zero or false.
 * Most carry a ReportColumn attribute giving the column heading, group, optional subgroup, the
 * value shown when the property is unset, and a URL scope. They also carry an AuditTypeScope that
 * ties each to the audit type expected to fill it. A few properties have neither attribute and
 * hold intermediate duplicate-detection data such as counts and hashes. Three of the hashes are
 * serialized through a custom nullable-long converter.
 */
using System;
using System.Text.Json.Serialization;
using Dalrotix.Core.Html;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

public sealed partial class UrlResource
{
    // front-end
    [ReportColumn("Identical JS Resources", "Front-end", "JavaScript", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    [Obsolete]
    public int? IdenticalJsResources { get; set; }

    /// <summary>
    /// Like every member here marked Obsolete without a message, code that still reads or writes it
    /// gets a compiler warning rather than an error, so existing assignments keep compiling.
    /// </summary>
    [ReportColumn("Total JS Size (KiB)", "Front-end", "JavaScript", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    [Obsolete]
    public decimal? TotalJsSize { get; set; }

    /// <summary>
    /// Filled only by the FrontendChrome audit scope, so it stays null when scripts are not run, and
    /// the report then shows the default 0.
    /// </summary>
    [ReportColumn("JavaScript Errors", "Front-end", "JavaScript", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.FrontendChrome)]
    public int? JavaScriptErrors { get; set; }

    /// <summary>
    /// Shares the FrontendChrome scope with JavaScriptErrors, so the two are filled or left null
    /// together only if that audit sets both.
    /// </summary>
    [ReportColumn("Console Messages", "Front-end", "JavaScript", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.FrontendChrome)]
    public int? ConsoleMessages { get; set; }

    /// <summary>
    /// This count is a long?, while the other counts in this file are int?; all four Webfonts
    /// columns are obsolete and tied to FrontendChrome.
    /// </summary>
    [ReportColumn("No. Webfonts", "Front-end", "Webfonts", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.FrontendChrome)]
    [Obsolete]
    public long? WebfontCount { get; set; }

    [ReportColumn("Total Webfont Size (KiB)", "Front-end", "Webfonts", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.FrontendChrome)]
    [Obsolete]
    public decimal? TotalWebfontSize { get; set; }

    /// <summary>
    /// This is the only column in this file whose URL scope is All rather than Internal, unlike its
    /// Webfonts neighbours.
    /// </summary>
    [ReportColumn("Overweighted Webfonts", "Front-end", "Webfonts", 0, ReportUrlScope.All)]
    [AuditTypeScope(AuditTypeScope.FrontendChrome)]
    [Obsolete]
    public int? OverWeightedWebfonts { get; set; }

    [ReportColumn("Single Point Of Failures", "Front-end", "Performance", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    [Obsolete]
    public int? SinglePointOfFailures { get; set; }

    /// <summary>
    /// Boolean columns give false as the shown default, so in the report an unset flag and a
    /// measured false read the same.
    /// </summary>
    [ReportColumn("JavaScript Found in Head", "Front-end", "JavaScript", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    [Obsolete]
    public bool? JavaScriptFoundInHead { get; set; }

    [ReportColumn("JavaScript Files Loaded Before Document End", "Front-end", "JavaScript", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    [Obsolete]
    public bool? JavaScriptBeforeEndOfDocument { get; set; }

    /// <summary>
    /// Missing and multiple viewports are kept as two separate flags rather than one count.
    /// </summary>
    [ReportColumn("Missing Viewport", "Front-end", "Mobile Friendly", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public bool? MissingViewport { get; set; }

    [ReportColumn("Multiple Viewports", "Front-end", "Mobile Friendly", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public bool? HasMultipleViewports { get; set; }

    /// <summary>
    /// The default is written with its full namespace so that it names the enum type rather than
    /// the ViewportError property declared on the next lines.
    /// </summary>
    [ReportColumn("Viewport Error", "Front-end", "Mobile Friendly", Dalrotix.Core.Html.ViewportError.None, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public ViewportError? ViewportError { get; set; }
    
    /// <summary>
    /// Width, initial scale, user scalable, maximum scale and minimum scale all reuse the
    /// ViewportError enum rather than holding the raw attribute value, so each records an error
    /// state for one viewport attribute, with None as its shown default.
    /// </summary>
    [ReportColumn("Viewport Width", "Front-end", "Mobile Friendly", Dalrotix.Core.Html.ViewportError.None, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public ViewportError? ViewportWidth { get; set; }
    
    [ReportColumn("Viewport Initial Scale", "Front-end", "Mobile Friendly", Dalrotix.Core.Html.ViewportError.None, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public ViewportError? ViewportInitialScale { get; set; }
    
    [ReportColumn("Viewport User Scalable", "Front-end", "Mobile Friendly", Dalrotix.Core.Html.ViewportError.None, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public ViewportError? ViewportUserScalable { get; set; }
    
    [ReportColumn("Viewport Maximum Scale", "Front-end", "Mobile Friendly", Dalrotix.Core.Html.ViewportError.None, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public ViewportError? ViewportMaximumScale { get; set; }
    
    [ReportColumn("Viewport Minimum Scale", "Front-end", "Mobile Friendly", Dalrotix.Core.Html.ViewportError.None, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public ViewportError? ViewportMinimumScale { get; set; }
   
    /// <summary>
    /// The heading "Is Responsive" differs from the property name, so search by either when tracing
    /// this column.
    /// </summary>
    [ReportColumn("Is Responsive", "Front-end", "Mobile Friendly", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.FrontendChrome)]
    public bool? SizeContentToViewport { get; set; }

    [ReportColumn("Base Font Size", "Front-end", "Mobile Friendly", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.FrontendChrome)]
    public int? BaseFontSize { get; set; }

    [ReportColumn("Small Tap Targets", "Front-end", "Mobile Friendly", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.FrontendChrome)]
    public bool? TapTargetsTooSmall { get; set; }

    /// <summary>
    /// The four code-coverage columns pass null for the subgroup argument that the other groups
    /// fill, and hold double values rather than the decimal used for sizes above.
    /// </summary>
    [ReportColumn("Total Wasted JS (KiB)", "Code Coverage", null, 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.CodeCoverage)]
    public double? WastedJsBytes { get; set; }

    [ReportColumn("Total Wasted JS Percentage", "Code Coverage", null, 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.CodeCoverage)]
    public double? WastedJsPercentage { get; set; }

    [ReportColumn("Total Wasted CSS (KiB)", "Code Coverage", null, 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.CodeCoverage)]
    public double? WastedCssBytes { get; set; }

    [ReportColumn("Total Wasted CSS Percentage", "Code Coverage", null, 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.CodeCoverage)]
    public double? WastedCssPercentage { get; set; }

    // duplicate content
    [ReportColumn("URLs with duplicate Path and Query (technically duplicate)", "Duplicate Content", null, 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.DuplicateContent)]
    public int? DuplicateUrlCount { get; set; }

    [ReportColumn("URLs with duplicate HTML", "Duplicate Content", null, 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.DuplicateContent)]
    public int? DuplicateContentCount { get; set; }

    /// <summary>
    /// This count has no ReportColumn or AuditTypeScope, so it is not among the report columns
    /// declared here.
    /// </summary>
    public int? DuplicateTextCount { get; set; }

    [ReportColumn("URLs with duplicate H1s", "Duplicate Content", null, 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.DuplicateContent)]
    public int? DuplicateH1Count { get; set; }

    [ReportColumn("URLs with duplicate Titles", "Duplicate Content", null, 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.DuplicateContent)]
    public int? DuplicateTitleCount { get; set; }

    [ReportColumn("URLs with duplicate Title and Meta Descriptions", "Duplicate Content", null, 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.DuplicateContent)]
    public int? DuplicateTitleAndMetaDescriptionCount { get; set; }

    [ReportColumn("URLs with duplicate Meta Descriptions", "Duplicate Content", null, 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.DuplicateContent)]
    public int? DuplicateMetaDescriptionCount { get; set; }

    /// <summary>
    /// Plain flag with no report or scope attributes, unlike the duplicate counts around it.
    /// </summary>
    public bool? HasDuplicateContent { get; set; }

    [ReportColumn("URLs with Similar Content", "Duplicate Content", null, 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.DuplicateContent)]
    public int? NearDuplicateCount { get; set; }

    /// <summary>
    /// An int, so the percentage is a whole number such as 87, not a fraction such as 0.87.
    /// </summary>
    [ReportColumn("Closest Similarity (%)", "Duplicate Content", null, 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.DuplicateContent)]
    public int? NearDuplicateSimilarity { get; set; }

    /// <summary>
    /// This hash and the other two long hashes below are read and written through
    /// NullableLongToStringConverter instead of the default number handling; none of the hashes has
    /// a report column.
    /// </summary>
    [JsonConverter(typeof(NullableLongToStringConverter))]
    public long? NearDuplicateHash { get; set; }

    /// <summary>
    /// Unlike the long hashes, this one is a string and has no converter.
    /// </summary>
    public string MinHash { get; set; }

    [JsonConverter(typeof(NullableLongToStringConverter))]
    public long? HtmlTextHash { get; set; }

    [JsonConverter(typeof(NullableLongToStringConverter))]
    public long? BodyTextHash { get; set; }

    // google marketing
    [ReportColumn("No. Google Analytics Codes", "Google", "Google Markup", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
    public int? GoogleAnalyticsCodeCount { get; set; }

    /// <summary>
    /// Code columns show "--" when unset; only two codes have their own columns, so
    /// GoogleAnalyticsCodeCount can exceed the number of codes kept.
    /// </summary>
    [ReportColumn("Google Analytics Code", "Google", "Google Markup", "--", ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
    public string GoogleAnalyticsCode { get; set; }

    [ReportColumn("Google Analytics Code (second)", "Google", "Google Markup", "--", ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
    public string GoogleAnalyticsCodeSecond { get; set; }
    
    /// <summary>
    /// The Tag Manager columns also use the GoogleAnalytics audit scope, not a separate one.
    /// </summary>
    [ReportColumn("No. Google Tag Manager Codes", "Google", "Google Markup", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
    public int? GoogleTagManagerCount { get; set; }

    [ReportColumn("Google Tag Manager Code", "Google", "Google Markup", "--", ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
    public string GoogleTagManagerCode { get; set; }

    [ReportColumn("Google Tag Manager Code (second)", "Google", "Google Markup", "--", ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
    public string GoogleTagManagerCodeSecond { get; set; }

    // google search console
    [ReportColumn("Total Clicks", "Google", "Google Search Analytics", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.GoogleSearchConsole)]
    public long? TotalClicks { get; set; }

    /// <summary>
    /// Clicks and impressions are long? totals, while the CTR and position columns below are
    /// decimal averages.
    /// </summary>
    [ReportColumn("Total Impressions", "Google", "Google Search Analytics", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.GoogleSearchConsole)]
    public long? TotalImpressions { get; set; }

    [ReportColumn("Average CTR", "Google", "Google Search Analytics", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.GoogleSearchConsole)]
    public decimal? AverageCtr { get; set; }

    [ReportColumn("Average Position", "Google", "Google Search Analytics", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.GoogleSearchConsole)]
    public decimal? AveragePosition { get; set; }

    // google analytics
    [ReportColumn("Sessions", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
    public long? Sessions { get; set; }

    /// <summary>
    /// Sessions and Users sit under the GoogleAnalytics scope, the same scope as the markup code
    /// columns above.
    /// </summary>
    [ReportColumn("Users", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
    public long? Users { get; set; }
}
