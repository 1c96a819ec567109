/*
 * Holds one URL's path, hash values and analytics metrics as a mutable record serialized with
 * System.Text.Json, where the two hash fields use a custom converter instead of default number
 * handling.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics;

/// <summary>
/// As a sealed record, equality and GetHashCode compare every property value, so changing any
/// property after an instance is placed in a hash set or used as a dictionary key leaves it
/// unfindable.
/// </summary>
public sealed record GaUrlData
{
	public long Id { get; set; }

	public long WebsiteAuditCrawlId { get; set; }

	public string Path { get; set; }

	/// <summary>
	/// UrlHash and UrlHashWithoutProcotol share this converter, so both 64-bit hashes serialize the
	/// same way.
	/// </summary>
	[JsonConverter(typeof(Json.Convertors.LongToStringConverter))]
	public long UrlHash { get; set; }

	[JsonConverter(typeof(Json.Convertors.LongToStringConverter))]
	public long UrlHashWithoutProcotol { get; set; }

	public long Pageviews { get; set; }

	public long Sessions { get; set; }

	public decimal PageviewsPerSession { get; set; }

	public decimal UniquePageviews { get; set; }

	public decimal BounceRate { get; set; }

	public decimal AvgTimeOnPage { get; set; }

	public decimal EntranceRate { get; set; }

	public long Users { get; set; }

	public long GoalCompletionsAll { get; set; }

	public decimal GoalConversionRateAll { get; set; }

	public long ActiveUsers { get; set; }

	public long ScreenPageViews { get; set; }

	public long Conversions { get; set; }

	public long EngagedSessions { get; set; }

	public long ScrolledUsers { get; set; }

	public long NewUsers { get; set; }

	public decimal AverageSessionDuration { get; set; }

	public decimal TotalRevenue { get; set; }

	public decimal AverageRevenuePerUser { get; set; }

	public decimal EngagementRate { get; set; }

	public decimal SessionsPerUser { get; set; }

	public decimal ScreenPageViewsPerSession { get; set; }

	public decimal ScreenPageViewsPerUser { get; set; }
}
