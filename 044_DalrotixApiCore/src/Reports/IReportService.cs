using Dalrotix.Api.Abstractions.V1.Reports.Requests;
using Dalrotix.Api.Abstractions.V1.Reports.Responses;

namespace Dalrotix.Api.Core.Reports;

/// <summary>
/// Report operations work only on finished audits; missing audits and unknown or unlicensed reports
/// raise typed errors.
/// </summary>
public interface IReportService
{
    /// <summary>
    /// Available reports for a finished audit.
    /// </summary>
    /// <exception cref="AuditNotFoundException">No audit with that id.</exception>
    /// <exception cref="Audits.AuditNotFinishedException">Audit still running.</exception>
    IReadOnlyList<ReportSummaryResponse> List(ListReportsRequest request);

    /// <summary>
    /// Loads the report from the cached snapshot, computing and persisting it
    /// on first access. Subsequent calls return the stored snapshot.
    /// </summary>
    /// <exception cref="AuditNotFoundException">No audit with that id.</exception>
    /// <exception cref="Audits.AuditNotFinishedException">Audit still running.</exception>
    /// <exception cref="ReportNotFoundException">Unknown slug, or license doesn't permit the report.</exception>
    Task<ReportResponse> GetReportAsync(GetReportRequest request, CancellationToken cancellationToken);
}
