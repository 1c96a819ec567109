/*
 * Reads every saved WebsiteAuditApplication row within the given transaction, sorted by category
 * and then by application name.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Wappalyzer.Queries;

public class FetchWebsiteAuditApplicationListQuery : ISavedDatabaseQuery<IEnumerable<WebsiteAuditApplication>>
{
	public IEnumerable<WebsiteAuditApplication> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		return connection.Query<WebsiteAuditApplication>(
			"SELECT * FROM WebsiteAuditApplication ORDER BY Category, Name",
			transaction: transaction
		);
	}
}
