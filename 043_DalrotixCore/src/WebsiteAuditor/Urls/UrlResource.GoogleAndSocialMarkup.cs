/*
 * Holds per-URL Google Analytics, Search Console and social-markup values as plain auto-properties
 * on UrlResource, with no logic or checks in any getter or setter. Each property carries
 * attributes for reporting: ReportColumn gives a header, a group ("Google" or "Social Markup"), a
 * subgroup, a fourth value, and ReportUrlScope.Internal. The fourth value is 0 for numeric
 * columns, "--" for text columns and TwitterCardType.None for the one enum column. AuditTypeScope
 * ties each property to the GoogleAnalytics, GoogleSearchConsole or Social audit type.
 */
using System;
using Dalrotix.Core.WebsiteAuditor.Social;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Urls
{
    public sealed partial class UrlResource
    {
        //GOOGLE ANALYTICS

        [ReportColumn("New Users (GA4)", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
        public long NewUsers { get; set; }

		/// <summary>
		/// Unlike the "(GA4)" columns, which are non-nullable and read 0 when never set, this and
		/// the other unlabelled analytics values are nullable. They stay null until assigned, so a
		/// missing figure can be told apart from a real zero.
		/// </summary>
		[ReportColumn("Pageviews", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public long? Pageviews { get; set; }

		/// <summary>
		/// A nullable decimal, so a ratio that was never filled in stays null rather than becoming
		/// 0.
		/// </summary>
		[ReportColumn("Pageviews Per Session", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public decimal? PageviewsPerSession { get; set; }

		/// <summary>
		/// Held as decimal? while Pageviews is long?, so copying this value into a long needs an
		/// explicit cast, while copying the other way is implicit.
		/// </summary>
		[ReportColumn("Unique Pageviews", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public decimal? UniquePageviews { get; set; }

		/// <summary>
		/// Because this is a plain long, a URL with no GA4 data shows 0 here, the same as a page
		/// that truly had zero views.
		/// </summary>
		[ReportColumn("Views (GA4)", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public long ScreenPageViews { get; set; }

		/// <summary>
		/// A per-user ratio kept as a non-nullable decimal, like the other GA4 ratios below, so it
		/// defaults to 0m.
		/// </summary>
		[ReportColumn("Views Per User (GA4)", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public decimal ScreenPageViewsPerUser { get; set; }

		/// <summary>
		/// A GA4 per-user ratio; without data it reads 0 rather than empty, like the other
		/// non-nullable GA4 fields.
		/// </summary>
		[ReportColumn("Sessions Per User (GA4)", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public decimal SessionsPerUser { get; set; }

		/// <summary>
		/// The per-session GA4 ratio, the counterpart to the nullable PageviewsPerSession in the
		/// unlabelled set above.
		/// </summary>
		[ReportColumn("Views Per Session (GA4)", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public decimal ScreenPageViewsPerSession { get; set; }

		/// <summary>
		/// Nullable, so a page with no bounce data keeps null instead of a misleading 0 percent.
		/// </summary>
		[ReportColumn("Bounce Rate", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public decimal? BounceRate { get; set; }

		/// <summary>
		/// A nullable decimal average; the unit is whatever the writer assigns, because nothing
		/// here converts it.
		/// </summary>
		[ReportColumn("Avg Time On Page", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public decimal? AvgTimeOnPage { get; set; }

		/// <summary>
		/// Nullable like the other unlabelled rates, so an unset value stays distinct from zero.
		/// </summary>
		[ReportColumn("Entrance Rate", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public decimal? EntranceRate { get; set; }

		/// <summary>
		/// A GA4 count held as a non-nullable long, so an unset value shows as 0.
		/// </summary>
		[ReportColumn("Engaged Sessions (GA4)", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public long EngagedSessions { get; set; }

		/// <summary>
		/// A non-nullable GA4 rate, so its default is 0m.
		/// </summary>
		[ReportColumn("Engagement Rate (GA4)", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public decimal EngagementRate { get; set; }

		/// <summary>
		/// A GA4 average held as a non-nullable decimal, so it defaults to 0m.
		/// </summary>
		[ReportColumn("Average Session Duration (GA4)", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public decimal AverageSessionDuration { get; set; }

		/// <summary>
		/// A nullable long, unlike the non-nullable Conversions (GA4) count further down.
		/// </summary>
		[ReportColumn("Goal Completions", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public long? GoalCompletionsAll { get; set; }

		/// <summary>
		/// A nullable decimal rate that stays null when the goal data is absent.
		/// </summary>
		[ReportColumn("Goal Conversion Rate", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public decimal? GoalConversionRateAll { get; set; }

		/// <summary>
		/// This value has an audit scope but no ReportColumn, so, like the organic-visit pair
		/// below, it gets no report header from this file.
		/// </summary>
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public decimal? SessionsPercentile { get; set; }

		/// <summary>
		/// A non-nullable GA4 count, so a page without conversion data reports 0.
		/// </summary>
		[ReportColumn("Conversions (GA4)", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public long Conversions { get; set; }

		/// <summary>
		/// A decimal, so money amounts keep exact base-10 fractions; it defaults to 0m when unset.
		/// </summary>
		[ReportColumn("Total Revenue (GA4)", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public decimal TotalRevenue { get; set; }

		/// <summary>
		/// Non-nullable like the other GA4 values, so it reads 0m when never assigned.
		/// </summary>
		[ReportColumn("Average Revenue Per User (GA4)", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		public decimal AverageRevenuePerUser { get; set; }

        //METRICS

        [ReportColumn("Avg. Domain Lookup Time", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		[Obsolete]
        public decimal? AvgDomainLookupTime { get; set; }
        /// <summary>
        /// An [Obsolete] attribute with no message makes the compiler warn wherever these timing
        /// properties are used. They still carry their ReportColumn and AuditTypeScope metadata.
        /// </summary>
        [ReportColumn("Avg. Server Connection Time", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		[Obsolete]
        public decimal? AvgServerConnectionTime { get; set; }
        /// <summary>
        /// A nullable timing that stays null when unset, like the rest of this obsolete group.
        /// </summary>
        [ReportColumn("Avg. Server Response Time", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		[Obsolete]
        public decimal? AvgServerResponseTime { get; set; }
        /// <summary>
        /// Obsolete and nullable like its neighbours.
        /// </summary>
        [ReportColumn("Avg. Page Download Time", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		[Obsolete]
        public decimal? AvgPageDownloadTime { get; set; }
        /// <summary>
        /// Obsolete and nullable like its neighbours.
        /// </summary>
        [ReportColumn("Avg. Page Load Time", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		[Obsolete]
        public decimal? AvgPageLoadTime { get; set; }
        /// <summary>
        /// Obsolete and nullable like its neighbours.
        /// </summary>
        [ReportColumn("Avg. Dom Content Loaded Time", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		[Obsolete]
        public decimal? AvgDomContentLoadedTime { get; set; }
        /// <summary>
        /// Obsolete and nullable like its neighbours.
        /// </summary>
        [ReportColumn("Avg. Redirection Time", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		[Obsolete]
        public decimal? AvgRedirectionTime { get; set; }
        /// <summary>
        /// A nullable int, unlike the decimal timings above, because it holds a count rather than a
        /// time.
        /// </summary>
        [ReportColumn("GA Speed Metrics Sample", "Google", "Google Analytics", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics)]
		[Obsolete]
        public int? SpeedMetricsSample { get; set; }

        /// <summary>
        /// This field and OrganicVisitsPercentile are the only ones shown with two audit scopes,
        /// GoogleAnalytics and GoogleSearchConsole. Both scopes must be kept if either audit type is to pick them
        /// up. Neither has a ReportColumn.
        /// </summary>
        [AuditTypeScope(AuditTypeScope.GoogleAnalytics, AuditTypeScope.GoogleSearchConsole)]
        public long? OrganicVisits { get; set; }

		/// <summary>
		/// Shares the nullable decimal type of SessionsPercentile, so both percentile values can be
		/// handled the same way.
		/// </summary>
		[AuditTypeScope(AuditTypeScope.GoogleAnalytics, AuditTypeScope.GoogleSearchConsole)]
		public decimal? OrganicVisitsPercentile { get; set; }

		/// <summary>
		/// The Open Graph text values default to "--" in their column, while the count values
		/// beside them use 0.
		/// </summary>
		[ReportColumn("Open Graph Title", "Social Markup", "Open Graph", "--", ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public string OpenGraphTitle { get; set; }

		[ReportColumn("Open Graph Type", "Social Markup", "Open Graph", "--", ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public string OpenGraphType { get; set; }

		[ReportColumn("Open Graph URL", "Social Markup", "Open Graph", "--", ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public string OpenGraphUrl { get; set; }

		/// <summary>
		/// A single image URL string; the number of image tags is stored separately in
		/// OpenGraphImages.
		/// </summary>
		[ReportColumn("Open Graph Image URL", "Social Markup", "Open Graph", "--", ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public string OpenGraphImage { get; set; }

		/// <summary>
		/// A nullable count, so a page that was not checked (null) differs from one that has no
		/// images (0).
		/// </summary>
		[ReportColumn("No. Open Graph Images", "Social Markup", "Open Graph", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public int? OpenGraphImages { get; set; }

		[ReportColumn("Open Graph Description", "Social Markup", "Open Graph", "--", ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public string OpenGraphDescription { get; set; }

		[ReportColumn("Open Graph Locale", "Social Markup", "Open Graph", "--", ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public string OpenGraphLocale { get; set; }

		/// <summary>
		/// Stores only how many alternate locales there are, not the locale strings themselves.
		/// </summary>
		[ReportColumn("No. Open Graph Locale Alternates", "Social Markup", "Open Graph", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public int? OpenGraphLocaleAlternates { get; set; }

		[ReportColumn("Open Graph Site Name", "Social Markup", "Open Graph", "--", ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public string OpenGraphSiteName { get; set; }

		/// <summary>
		/// The video URL string; its count is kept in OpenGraphVideos.
		/// </summary>
		[ReportColumn("Open Graph Video", "Social Markup", "Open Graph", "--", ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public string OpenGraphVideo { get; set; }

		[ReportColumn("No. Open Graph Videos", "Social Markup", "Open Graph", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public int? OpenGraphVideos { get; set; }

		/// <summary>
		/// The audio URL string; its count is kept in OpenGraphAudios.
		/// </summary>
		[ReportColumn("Open Graph Audio", "Social Markup", "Open Graph", "--", ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public string OpenGraphAudio { get; set; }

		[ReportColumn("No. Open Graph Audios", "Social Markup", "Open Graph", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public int? OpenGraphAudios { get; set; }

		/// <summary>
		/// A nullable count of Twitter card tags, kept apart from the single values below.
		/// </summary>
		[ReportColumn("No. Twitter Cards", "Social Markup", "Twitter Card", 0, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public int? TwitterCardCount { get; set; }
		
		/// <summary>
		/// The enum in the attribute is written with its full namespace because the property has
		/// the same name as its type, which keeps the reference pointing at the enum.
		/// </summary>
		[ReportColumn("Twitter Card Type", "Social Markup", "Twitter Card", Dalrotix.Core.WebsiteAuditor.Social.TwitterCardType.None, ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public TwitterCardType? TwitterCardType { get; set; }
		
		/// <summary>
		/// Twitter card text values default to "--", like the Open Graph strings.
		/// </summary>
		[ReportColumn("Twitter Card Creator", "Social Markup", "Twitter Card", "--", ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public string TwitterCardCreator { get; set; }

		[ReportColumn("Twitter Card Site", "Social Markup", "Twitter Card", "--", ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public string TwitterCardSite { get; set; }
		
		[ReportColumn("Twitter Card Title", "Social Markup", "Twitter Card", "--", ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public string TwitterCardTitle { get; set; }

		/// <summary>
		/// The last social column; like the other strings it is null until set.
		/// </summary>
		[ReportColumn("Twitter Card Description", "Social Markup", "Twitter Card", "--", ReportUrlScope.Internal)]
		[AuditTypeScope(AuditTypeScope.Social)]
		public string TwitterCardDescription { get; set; }
	}
}
