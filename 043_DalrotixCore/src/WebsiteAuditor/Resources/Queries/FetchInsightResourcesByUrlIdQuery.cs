/*
 * Fetches the resources under one parent page, reading only those insight metric columns that the
 * Resource table actually has, so the query never names a column the table lacks.
 */
using Dapper;
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Resources.Queries;

public sealed class FetchInsightResourcesByUrlIdQuery : IDatabaseQuery<List<FetchResourcesByUrlIdQuery.Resource>>
{
    private readonly long _urlHash;

    private static readonly string[] InsightColumns = new[]
    {
        "PotentialRenderBlockingSavings",
        "UnminifiedWastedBytes", 
        "LegacyJavaScriptWastedBytes", "LegacyJavaScriptSignals",
        "FontDisplayWastedMs", 
        "NotOnModernHttp", "HttpProtocol" 
    };

    public FetchInsightResourcesByUrlIdQuery(long urlHash)
    {
        _urlHash = urlHash;
    }

    public List<FetchResourcesByUrlIdQuery.Resource> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var existing = new HashSet<string>(
            connection.Query<string>("SELECT name FROM pragma_table_info('Resource')",transaction: transaction),
            StringComparer.OrdinalIgnoreCase);

        // If only HttpProtocol exists, the select list ends "u.ContentType, r.HttpProtocol"; if
        // none exist, only the four base columns are read.
        var present = InsightColumns.Where(existing.Contains).Select(c => "r." + c);

        // Only grab the same base columns but restricted to Insight metrics
        var query =
            $@"SELECT DISTINCT r.UrlHash, u.Url, u.IncomingResourceReferences, u.ContentType{string.Concat(present.Select(c => ", " + c))}
FROM Resource r
LEFT JOIN UrlResource u ON r.UrlHash = u.UrlHash
WHERE r.ParentUrlHash = @UrlHash";

        return connection.Query<FetchResourcesByUrlIdQuery.Resource>(query, param: new { UrlHash = _urlHash }, transaction: transaction).AsList();
    }
}
