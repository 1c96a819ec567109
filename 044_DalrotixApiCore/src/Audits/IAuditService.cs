using Dalrotix.Api.Abstractions.V1.Audits.Requests;
using Dalrotix.Api.Abstractions.V1.Audits.Responses;

namespace Dalrotix.Api.Core.Audits;

/// <summary>
/// Audit (crawl) operations for the V1 API and MCP tools; unknown projects and audits raise typed errors.
/// </summary>
public interface IAuditService
{
    AuditListResult List(ListAuditsRequest request);

    AuditResponse Get(GetAuditRequest request);

    AuditResponse GetLatest(GetLatestAuditRequest request);

    AuditSummaryResponse GetSummary(GetAuditRequest request);

    AuditResponse Start(StartAuditRequest request);

    AuditResponse Pause(GetAuditRequest request);

    AuditResponse Resume(GetAuditRequest request);

    AuditResponse Stop(GetAuditRequest request);

    AuditResponse Delete(GetAuditRequest request);

    AuditStatusResponse GetStatus(GetAuditRequest request);

    AuditUrlListResult ListUrls(ListAuditUrlsRequest request);

    AuditUrlSampleResult SampleUrls(SampleAuditUrlsRequest request);

    IReadOnlyList<ColumnGroupResponse> DiscoverColumns(DiscoverColumnsRequest request);
}
