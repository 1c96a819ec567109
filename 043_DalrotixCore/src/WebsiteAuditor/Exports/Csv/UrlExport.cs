/*
 * Configures a CSV URL report from a query type. The type is kept in QueryType, and Internal,
 * External and Resources each map to their own report name.
 */
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv;

public class UrlExport : ReportQueryCsvExportBase
{
    public UrlExport(ReportQueryType queryType, WebsiteAuditCrawl websiteAuditCrawl, Dalrotix.WebsiteAuditor.Abstractions.Data.IProcessDatabaseSession databaseSession)
        : base(websiteAuditCrawl, databaseSession)
    {
        QueryType = queryType;

        switch (queryType)
        {
            case ReportQueryType.Internal:
                ReportName = "all_internal_urls";
                return;

            case ReportQueryType.External:
                ReportName = "all_external_urls";
                return;

            case ReportQueryType.Resources:
                ReportName = "all_resource_urls";
                return;

            // Any value not listed above falls back to the all-URLs report name.
            default:
                ReportName = "all_urls";
                return;
        }
    }
}
