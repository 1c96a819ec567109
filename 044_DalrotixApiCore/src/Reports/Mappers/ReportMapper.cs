using Dalrotix.Api.Abstractions.V1.Reports.Responses;
using Dalrotix.Core.Api.Reports;
using Dalrotix.Core.Api.Reports.Models;
using Dalrotix.Core.Api.Reports.Projections;

namespace Dalrotix.Api.Core.Reports.Mappers;

/// <summary>
/// Static mapping helpers that translate core report models to API response contracts.
/// </summary>
public static class ReportMapper
{
	/// <summary>
	/// Maps a <see cref="ReportInfo" /> to an API <see cref="ReportSummaryResponse" />.
	/// </summary>
	/// <param name="info">The report descriptor to map.</param>
	/// <returns>An <see cref="ReportSummaryResponse" /> for the given report.</returns>
	public static ReportSummaryResponse ToSummaryResponse(this ReportInfo info)
		=> new(info.Report, info.Title, info.Description);

	/// <summary>
	/// Maps a <see cref="ReportJsonDocument" /> to an API <see cref="ReportResponse" />.
	/// </summary>
	/// <param name="document">The projected report document to map.</param>
	/// <returns>An <see cref="ReportResponse" /> containing all report data.</returns>
	public static ReportResponse ToResponse(this ReportJsonDocument document)
		=> new(
			document.SchemaVersion,
			document.Report,
			document.Title,
			document.Description,
			new ReportAuditContext(
				document.Audit.WebsiteUrl,
				document.Audit.CompletedAt,
				document.Audit.PreviousCompletedAt,
				document.Audit.TotalUrlsCrawled,
				document.Audit.AuditUuid,
				document.Audit.PreviousAuditUuid,
				document.Audit.HasPrevious),
			new ReportAvailabilityResponse(document.Availability.Enabled, document.Availability.Reason),
			document.Score,
			document.PreviousScore,
			document.ScoreChange,
			document.Scored,
			document.HintPriorities.Select(ToCountSeries).ToList(),
			document.HintTypes.Select(ToCountSeries).ToList(),
			document.Statistics.Select(ToStatistic).ToList(),
			document.Hints.Select(ToHint).ToList(),
			document.Data.Select(ToDataset).ToList(),
			ToRelatedReports(document.RelatedReports));

	/// <summary>
	/// Maps a <see cref="ReportCountSeries" /> to an API <see cref="ReportCountSeriesResponse" />.
	/// </summary>
	/// <param name="series">The series to map.</param>
	/// <returns>An <see cref="ReportCountSeriesResponse" /> for the given series.</returns>
	private static ReportCountSeriesResponse ToCountSeries(ReportCountSeries series)
		=> new(series.Name, series.Count, series.PreviousCount, series.Change);

	/// <summary>
	/// Maps a <see cref="ReportStatistic" /> to an API <see cref="ReportStatisticResponse" />.
	/// </summary>
	/// <param name="statistic">The statistic to map.</param>
	/// <returns>An <see cref="ReportStatisticResponse" /> for the given statistic.</returns>
	private static ReportStatisticResponse ToStatistic(ReportStatistic statistic)
		=> new(statistic.Name, statistic.Current, statistic.Previous, statistic.Change);

	/// <summary>
	/// Maps a <see cref="ReportHint" /> to an API <see cref="ReportHintResponse" />.
	/// </summary>
	/// <param name="hint">The hint to map.</param>
	/// <returns>An <see cref="ReportHintResponse" /> for the given hint.</returns>
	private static ReportHintResponse ToHint(ReportHint hint)
		=> new(
			hint.Id,
			hint.UrlFilterId,
			hint.Name,
			hint.Description,
			hint.Importance,
			hint.Count,
			hint.PreviousCount,
			hint.Change,
			hint.Coverage,
			hint.IndexableCount,
			hint.NonIndexableCount,
			hint.KnowledgeBaseUrl,
			hint.SampleUrls,
			hint.SampleUrlsTruncated);

	/// <summary>
	/// Maps a <see cref="ReportDataset" /> to an API <see cref="ReportDatasetResponse" />, materializing all rows.
	/// </summary>
	/// <param name="dataset">The dataset to map.</param>
	/// <returns>
	/// An <see cref="ReportDatasetResponse" /> with all rows fully materialized from the
	/// underlying <see cref="IEnumerable{T}" /> sequences.
	/// </returns>
	private static ReportDatasetResponse ToDataset(ReportDataset dataset)
		=> new(
			dataset.Name,
			dataset.Description,
			dataset.Columns,
			dataset.Rows.Materialize(),
			ReportDatasetRenderingMap.FlagNames(dataset.SuggestedRenderings),
			dataset.RenderingInstructions,
			dataset.ProjectionType);

	/// <summary>
	/// Maps a <see cref="ReportRelatedReports" /> to an API <see cref="ReportRelatedReportsResponse" />.
	/// </summary>
	/// <param name="relatedReports">The related reports to map.</param>
	/// <returns>An <see cref="ReportRelatedReportsResponse" /> for the given related reports.</returns>
	private static ReportRelatedReportsResponse ToRelatedReports(ReportRelatedReports relatedReports)
		=> new(relatedReports.Instructions, relatedReports.Reports.Select(ToRelatedReport).ToList());

	/// <summary>
	/// Maps a <see cref="ReportRelatedReport" /> to an API <see cref="ReportRelatedReportResponse" />.
	/// </summary>
	/// <param name="relatedReport">The related report to map.</param>
	/// <returns>An <see cref="ReportRelatedReportResponse" /> for the given related report.</returns>
	private static ReportRelatedReportResponse ToRelatedReport(ReportRelatedReport relatedReport)
		=> new(relatedReport.Title, relatedReport.Report);
}
