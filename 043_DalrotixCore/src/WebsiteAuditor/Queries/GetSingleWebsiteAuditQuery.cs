/*
 * Reads the WebsiteAudit table's one row, or null when the table is empty. QuerySingleOrDefault
 * throws if the table holds more than one row.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetSingleWebsiteAuditQuery : IDatabaseQuery<WebsiteAudit?>
{
    public WebsiteAudit? Execute(IDbConnection connection, IDbTransaction transaction) => 
        connection.QuerySingleOrDefault<WebsiteAudit>("SELECT * FROM WebsiteAudit", transaction: transaction);
}
