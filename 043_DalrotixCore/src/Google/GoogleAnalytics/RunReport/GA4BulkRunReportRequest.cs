/*
 * Request type for a bulk GA4 run-report call; it has no members.
 */
namespace Dalrotix.Core.Google.GoogleAnalytics.RunReport;

public class GA4BulkRunReportRequest
{
}
