/*
 * Response record grouping related report entries with their accompanying instruction text.
 */
using System.Collections.Generic;

namespace Dalrotix.Api.Abstractions.V1.Reports.Responses;

public sealed record ReportRelatedReportsResponse(
	string Instructions,
	IReadOnlyList<ReportRelatedReportResponse> Reports);
