/*
 * Loads the stored WebsiteAnalysis and rebuilds its list properties from the JSON kept in the
 * matching serialized string columns, the reverse of Serialize in the insert-or-update command. It
 * reads the first row of the table with no filter, inside the caller's transaction, and returns
 * null when the table is empty.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.WebsiteAuditor.PreAudit;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Website.Queries;

public sealed class GetWebsiteAnalysisQuery : IDatabaseQuery<WebsiteAnalysis>
{
    public GetWebsiteAnalysisQuery(long websiteAuditCrawlId)
    {
    }

    public WebsiteAnalysis Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // LIMIT 1 with FirstOrDefault means at most one row is mapped, and an empty table gives
        // null.
        var analysis = connection
            .Query<WebsiteAnalysis>("SELECT * FROM WebsiteAnalysis LIMIT 1", transaction: transaction)
            .FirstOrDefault();

        // Each list is rebuilt only when its column holds text; a null or empty column leaves that
        // list property as Dapper left it. The null check on analysis is repeated in every branch
        // so an empty table skips all four.
        if (analysis != null && analysis.SerializedNotFoundResults.IsNotNullOrEmpty())
        {
            analysis.NotFoundResults =
                JsonHelper.Deserialize<List<WebsiteAnalyzerNotFoundResult>>(analysis.SerializedNotFoundResults.AsMemory());
        }
        
        if (analysis != null && analysis.SerializedResolvingUrls.IsNotNullOrEmpty())
        {
            analysis.ResolvingUrls =
                JsonHelper.Deserialize<List<HostResolutionResult>>(analysis.SerializedResolvingUrls.AsMemory());
        }
        
        if (analysis != null && analysis.SerializedDisallowedJavaScriptExamples.IsNotNullOrEmpty())
        {
            analysis.DisallowedJavaScriptExamples =
                JsonHelper.Deserialize<List<string>>(analysis.SerializedDisallowedJavaScriptExamples.AsMemory());
        }
        
        if (analysis != null && analysis.SerializedDisallowedStyleSheetExamples.IsNotNullOrEmpty())
        {
            analysis.DisallowedStyleSheetExamples =
                JsonHelper.Deserialize<List<string>>(analysis.SerializedDisallowedStyleSheetExamples.AsMemory());
        }

        // May be null, so callers must check before use.
        return analysis;
    }
}
