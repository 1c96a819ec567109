using System.Data;
using Dapper;
using Dalrotix.Core.Api.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Core.History.Queries;

// Resolves an audit's whole-audit historical snapshot from its crawl UUID, on
// the database the caller already selected.
public sealed class GetHistoricalDataByUuidQuery(string uuid) : IDatabaseQuery<WebsiteAuditHistoricalData?>
{
    public WebsiteAuditHistoricalData? Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Returns null when no snapshot has this UUID. SELECT * relies on Dapper mapping columns
        // onto the record's members by name.
        return connection.Query<WebsiteAuditHistoricalData>(
            "SELECT * FROM WebsiteAuditHistoricalData WHERE Uuid = @Uuid LIMIT 1",
            new { Uuid = uuid }, transaction).FirstOrDefault();
    }
}
