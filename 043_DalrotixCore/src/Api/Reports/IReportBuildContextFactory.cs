/*
 * Contract that creates a report build context for an audit UUID.
 */
namespace Dalrotix.Core.Api.Reports;

public interface IReportBuildContextFactory
{
	ReportBuildContext Create(string auditUuid);
}
