/*
 * Updates a WebsiteAudit row with one statement that SqliteSqlBuilder builds once per process and
 * reuses, taking parameter values from the stored audit object.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class UpdateWebsiteAuditCommand : DatabaseCommandBase
{
	static readonly string Sql = SqliteSqlBuilder.Update<WebsiteAudit>();
	readonly WebsiteAudit _websiteAudit;

	public UpdateWebsiteAuditCommand(WebsiteAudit websiteAudit)
	{
		_websiteAudit = websiteAudit;
	}

	public override void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		connection.Execute(Sql, _websiteAudit, transaction);
	}
}
