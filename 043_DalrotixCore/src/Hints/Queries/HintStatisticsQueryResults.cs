/*
 * Holds the results of a hint statistics query: the hint statistics plus HTML templates, which
 * default to an empty list. UpdateFromCrawlStatistics copies the schema and Google search feature
 * counts, validation errors and warnings from crawl statistics onto HintStatistics.
 */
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
	/// Calling this with no crawl statistics leaves HintStatistics unchanged. Otherwise
	/// HintStatistics must already be set, because its properties are assigned directly.
	/// </summary>
	public void UpdateFromCrawlStatistics(CrawlStatistics crawlStatistics = null)
	{
		if (crawlStatistics is null)
			return;

		HintStatistics.SchemaEntities = crawlStatistics.SchemaEntities;
		HintStatistics.FailedSchemaEntities = crawlStatistics.FailedSchemaEntities;
		HintStatistics.PassedSchemaEntities = crawlStatistics.PassedSchemaEntities;
		HintStatistics.SchemaValidationErrors = crawlStatistics.SchemaValidationErrors;

		HintStatistics.GoogleSearchFeatures = crawlStatistics.GoogleSearchFeatures;
		HintStatistics.FailedGoogleSearchFeatures = crawlStatistics.FailedGoogleSearchFeatures;
		HintStatistics.PassedGoogleSearchFeatures = crawlStatistics.PassedGoogleSearchFeatures;
		HintStatistics.GoogleSearchFeatureValidationErrors = crawlStatistics.GoogleSearchFeatureValidationErrors;
		HintStatistics.GoogleSearchFeatureValidationWarnings = crawlStatistics.GoogleSearchFeatureValidationWarnings;
	}
}

public sealed partial class HintStatisticsQuery : IDatabaseQuery<HintStatisticsQueryResults>
{
}
