/*
 * Holds per-URL audit results for UrlResource as nullable auto-properties, so each can stay unset
 * as distinct from a real zero or false. Each attributed property carries two pieces of metadata.
 * ReportColumn gives a report header, a group (Performance, Code Coverage, Web Vitals, Performance
 * Budget, Chrome UX Report or Front-end), an optional subgroup, a fourth value, and the URL scopes
 * it applies to. AuditTypeScope ties it to an audit type. There is no logic here: other code
 * assigns and reads the values, and the attributes only matter to code that reads them by
 * reflection.
 */
using Dalrotix.WebsiteAuditor.Reporting;
using System;
using AuditTypeScope = Dalrotix.WebsiteAuditor.Reporting.AuditTypeScope;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

public sealed partial class UrlResource
{
	/// <summary>
	/// Holds the deepest DOM element as a string. Performance string and timing columns here pass
	/// "--" as the fourth ReportColumn argument, most counts pass 0, and the yes/no flags pass
	/// null.
	/// </summary>
	[ReportColumn("DOM Deepest Element", "Performance", (string?)null, "--", new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public string? DomDeepestElement { get; set; }

	[ReportColumn("DOM Parent with Most Children", "Performance", (string?)null, "--", new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public string? DomWidestParent { get; set; }

	/// <summary>
	/// Counts resources served over something other than HTTP/2; an int count, so it passes 0
	/// rather than "--".
	/// </summary>
	[ReportColumn("Resources not on HTTP/2", "Performance", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public int? ResourcesDoNotUseHTTP2 { get; set; }

	/// <summary>
	/// The header fixes the unit as milliseconds, and a double keeps fractional values such as
	/// 312.5.
	/// </summary>
	[ReportColumn("Server Response Time (ms)", "Performance", (string?)null, "--", new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public double? ServerResponseTimeMs { get; set; }

	/// <summary>
	/// Kept separate from ServerResponseTimeMs, and nothing in this part of the class derives one
	/// from the other, so both have to be assigned for the report to stay consistent.
	/// </summary>
	[ReportColumn("Server Response Slow", "Performance", (string?)null, null, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public bool? DocumentServerResponseSlow { get; set; }

	/// <summary>
	/// The header calls this a saving in bytes. A long holds sizes past the int limit of about 2.1
	/// billion.
	/// </summary>
	[ReportColumn("Document Uncompressed Savings (bytes)", "Performance", (string?)null, "--", new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public long? DocumentUncompressedBytes { get; set; }

	[ReportColumn("Document Not Compressed", "Performance", (string?)null, null, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public bool? DocumentUncompressed { get; set; }

	/// <summary>
	/// Flags set true, false or left null per URL; null stays distinct from false for every bool?
	/// here.
	/// </summary>
	[ReportColumn("Document Reached via Redirect", "Performance", (string?)null, null, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public bool? DocumentRedirected { get; set; }

	[ReportColumn("Document Latency Issues", "Performance", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public int? DocumentLatencyIssues { get; set; }

	[ReportColumn("Viewport Not Mobile Optimized", "Performance", (string?)null, null, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public bool? ViewportNotMobileOptimized { get; set; }

	/// <summary>
	/// Depth is an int count of chain levels, while CriticalChainLongestMs below holds that chain's
	/// duration in milliseconds as a double.
	/// </summary>
	[ReportColumn("Critical Request Chain Depth", "Performance", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public int? CriticalChainDepth { get; set; }

	[ReportColumn("Longest Critical Chain (ms)", "Performance", (string?)null, "--", new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public double? CriticalChainLongestMs { get; set; }

	[ReportColumn("Critical Requests", "Performance", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public int? CriticalRequests { get; set; }

	/// <summary>
	/// PreconnectedOrigins and UnusedPreconnects are independent int counts; neither is computed
	/// from the other in this part of the class.
	/// </summary>
	[ReportColumn("Preconnected Origins", "Performance", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public int? PreconnectedOrigins { get; set; }

	[ReportColumn("Unused Preconnects", "Performance", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public int? UnusedPreconnects { get; set; }

	/// <summary>
	/// This column and InefficientCachePolicy are the only two here scoped to
	/// ReportUrlScope.Resource; every other attributed property uses ReportUrlScope.Internal. The
	/// protocol version is an int yet passes "--" like the text columns.
	/// </summary>
	[ReportColumn("HTTP Protocol Version", "Performance", (string?)null, "--", new ReportUrlScope[] { ReportUrlScope.Resource })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public int? HttpProtocol { get; set; }

	[ReportColumn("Inefficient Cache Policy", "Performance", (string?)null, null, new ReportUrlScope[] { ReportUrlScope.Resource })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public bool? InefficientCachePolicy { get; set; }

	/// <summary>
	/// This column and ScriptsWithUnusedJs use both the Code Coverage report group and the
	/// CodeCoverage audit type; each is an int count of files.
	/// </summary>
	[ReportColumn("StyleSheets with unused CSS", "Code Coverage", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.CodeCoverage })]
	public int? StyleSheetsWithUnusedCss { get; set; }

	[ReportColumn("Scripts with unused JS", "Code Coverage", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.CodeCoverage })]
	public int? ScriptsWithUnusedJs { get; set; }

	/// <summary>
	/// The score is stored as an int, unlike the double Web Vitals timings that follow.
	/// </summary>
	[ReportColumn("Performance Score", "Web Vitals", (string?)null, "--", new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.WebVitals })]
	public int? PerformanceScore { get; set; }

	/// <summary>
	/// Text explaining why PerformanceScore has no value. It sits in the Web Vitals report group
	/// but is tagged with the Performance audit type, so filtering by audit type places it apart
	/// from the score.
	/// </summary>
	[ReportColumn("Performance Score Missing Reason", "Web Vitals", (string?)null, null, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Performance })]
	public string? PerformanceScoreMissingReason { get; set; }

	/// <summary>
	/// Web Vitals measurements are doubles whose headers give no unit; they all pass "--" as the
	/// fourth argument.
	/// </summary>
	[ReportColumn("Largest Contentful Paint", "Web Vitals", (string?)null, "--", new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.WebVitals })]
	public double? LargestContentfulPaint { get; set; }

	/// <summary>
	/// A unitless layout-shift value, held as a double so small fractions such as 0.05 survive.
	/// </summary>
	[ReportColumn("Cumulative Layout Shift", "Web Vitals", (string?)null, "--", new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.WebVitals })]
	public double? CumulativeLayoutShift { get; set; }

	[ReportColumn("Time To Interactive", "Web Vitals", (string?)null, "--", new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.WebVitals })]
	public double? TimeToInteractive { get; set; }

	[ReportColumn("First Contentful Paint", "Web Vitals", (string?)null, "--", new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.WebVitals })]
	public double? FirstContentfulPaint { get; set; }

	[ReportColumn("Total Blocking Time", "Web Vitals", (string?)null, "--", new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.WebVitals })]
	public double? TotalBlockingTime { get; set; }

	/// <summary>
	/// Nine bool? flags, one per resource category plus Third Party and Total, each grouped under
	/// Performance Budget and tagged PerformanceBudget; all pass 0 as the fourth argument.
	/// </summary>
	[ReportColumn("Perf Budget Document", "Performance Budget", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.PerformanceBudget })]
	public bool? PerformanceBudgetDocument { get; set; }

	[ReportColumn("Perf Budget Fonts", "Performance Budget", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.PerformanceBudget })]
	public bool? PerformanceBudgetFont { get; set; }

	[ReportColumn("Perf Budget Images", "Performance Budget", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.PerformanceBudget })]
	public bool? PerformanceBudgetImage { get; set; }

	[ReportColumn("Perf Budget Media", "Performance Budget", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.PerformanceBudget })]
	public bool? PerformanceBudgetMedia { get; set; }

	[ReportColumn("Perf Budget Other", "Performance Budget", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.PerformanceBudget })]
	public bool? PerformanceBudgetOther { get; set; }

	[ReportColumn("Perf Budget Scripts", "Performance Budget", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.PerformanceBudget })]
	public bool? PerformanceBudgetScript { get; set; }

	[ReportColumn("Perf Budget StyleSheets", "Performance Budget", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.PerformanceBudget })]
	public bool? PerformanceBudgetStyleSheet { get; set; }

	[ReportColumn("Perf Budget Third Party", "Performance Budget", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.PerformanceBudget })]
	public bool? PerformanceBudgetThirdParty { get; set; }

	[ReportColumn("Perf Budget Total", "Performance Budget", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.PerformanceBudget })]
	public bool? PerformanceBudgetTotal { get; set; }

	/// <summary>
	/// Each of the four CRUX metrics has one attributed headline value followed by three plain
	/// Good, NeedsImprovement and Poor doubles.
	/// </summary>
	[ReportColumn("Largest Contentful Paint (CRUX)", "Chrome UX Report", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Crux })]
	public double? CruxLargestContentfulPaint { get; set; }

	/// <summary>
	/// The Good, NeedsImprovement and Poor companions carry no ReportColumn or AuditTypeScope
	/// attribute, so attribute-driven code sees only the headline value.
	/// </summary>
	public double? CruxLargestContentfulPaintGood { get; set; }

	public double? CruxLargestContentfulPaintNeedsImprovement { get; set; }

	public double? CruxLargestContentfulPaintPoor { get; set; }

	/// <summary>
	/// Same layout as the LCP block: an attributed headline value plus three unattributed
	/// companions.
	/// </summary>
	[ReportColumn("Cumulative Layout Shift (CRUX)", "Chrome UX Report", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Crux })]
	public double? CruxCumulativeLayoutShift { get; set; }

	public double? CruxCumulativeLayoutShiftGood { get; set; }

	public double? CruxCumulativeLayoutShiftNeedsImprovement { get; set; }

	public double? CruxCumulativeLayoutShiftPoor { get; set; }

	/// <summary>
	/// Same four-property layout, for First Contentful Paint.
	/// </summary>
	[ReportColumn("First Contentful Paint (CRUX)", "Chrome UX Report", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Crux })]
	public double? CruxFirstContentfulPaint { get; set; }

	public double? CruxFirstContentfulPaintGood { get; set; }

	public double? CruxFirstContentfulPaintNeedsImprovement { get; set; }

	public double? CruxFirstContentfulPaintPoor { get; set; }

	/// <summary>
	/// The last CRUX metric block, again one attributed value and three companions.
	/// </summary>
	[ReportColumn("First Input Delay (CRUX)", "Chrome UX Report", (string?)null, 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Crux })]
	public double? CruxFirstInputDelay { get; set; }

	public double? CruxFirstInputDelayGood { get; set; }

	public double? CruxFirstInputDelayNeedsImprovement { get; set; }

	public double? CruxFirstInputDelayPoor { get; set; }

	/// <summary>
	/// CRUX failure text. It passes an empty string as the fourth argument, unlike the "--" used by
	/// other text columns.
	/// </summary>
	[ReportColumn("CRUX Error", "Chrome UX Report", (string?)null, "", new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Crux })]
	public string? CruxError { get; set; }

	/// <summary>
	/// Marked Obsolete without a message, so uses compile with a warning rather than an error, and
	/// the column metadata stays attached. The Front-end properties from here on are the only ones
	/// passing a subgroup, "Images", as the third argument.
	/// </summary>
	[ReportColumn("Has a Favicon", "Front-end", "Images", false, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Frontend })]
	[Obsolete]
	public bool? HasFavicon { get; set; }

	/// <summary>
	/// The header states KiB, and the value is held as a decimal rather than a double.
	/// </summary>
	[ReportColumn("Total Image Size (KiB)", "Front-end", "Images", 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Frontend })]
	[Obsolete]
	public decimal? TotalImageSize { get; set; }

	/// <summary>
	/// Shown in the Front-end Images group but tagged with the JavaScript audit type, so it follows
	/// that audit type rather than Frontend when filtered.
	/// </summary>
	[ReportColumn("No. Images (DOM)", "Front-end", "Images", 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.JavaScript })]
	public int? ImageCount { get; set; }

	/// <summary>
	/// Obsolete like HasFavicon, and tagged JavaScript like ImageCount.
	/// </summary>
	[ReportColumn("No. Image Maps", "Front-end", "Images", 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.JavaScript })]
	[Obsolete]
	public int? ImageMapsCount { get; set; }

	/// <summary>
	/// Counts images lacking alt text; it uses the Accessibility audit type while staying in the
	/// Front-end Images report group.
	/// </summary>
	[ReportColumn("No. Images missing Alt Text", "Front-end", "Images", 0, new ReportUrlScope[] { ReportUrlScope.Internal })]
	[AuditTypeScope(new AuditTypeScope[] { AuditTypeScope.Accessibility })]
	public int? ImagesWithoutAltText { get; set; }
}
