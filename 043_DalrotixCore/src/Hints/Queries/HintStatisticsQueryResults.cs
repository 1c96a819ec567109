using Dalrotix.Core.HtmlTemplates;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Statistics;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Hints.Queries;

public sealed record HintStatisticsQueryResults
{
	public HintStatistics HintStatistics { get; set; }
	public IList<HtmlTemplate> HtmlTemplates { get; set; } = [];

	/// <summary>
	/// Copies the structured data and search feature counts from the crawl statistics onto
	/// HintStatistics. A null argument leaves everything unchanged, and HintStatistics must already
	/// be set or the first assignment throws.
	/// </summary>
	public void UpdateFromCrawlStatistics(CrawlStatistics crawlStatistics = null)
	{
		var stats = crawlStatistics;

		if (stats is null)
			return;

		// Only these nine fields are copied. Any other HintStatistics values keep whatever they
		// held before.
		HintStatistics.SchemaEntities = stats.SchemaEntities;
		HintStatistics.FailedSchemaEntities = stats.FailedSchemaEntities;
		HintStatistics.PassedSchemaEntities = stats.PassedSchemaEntities;
		HintStatistics.SchemaValidationErrors = stats.SchemaValidationErrors;

		HintStatistics.GoogleSearchFeatures = stats.GoogleSearchFeatures;
		HintStatistics.FailedGoogleSearchFeatures = stats.FailedGoogleSearchFeatures;
		HintStatistics.PassedGoogleSearchFeatures = stats.PassedGoogleSearchFeatures;
		HintStatistics.GoogleSearchFeatureValidationErrors = stats.GoogleSearchFeatureValidationErrors;
		HintStatistics.GoogleSearchFeatureValidationWarnings = stats.GoogleSearchFeatureValidationWarnings;
	}
}

public sealed partial class HintStatisticsQuery : IDatabaseQuery<HintStatisticsQueryResults>
{
}
