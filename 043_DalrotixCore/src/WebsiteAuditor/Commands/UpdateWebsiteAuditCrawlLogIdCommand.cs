/*
 * Writes only WebsiteAuditLogId to the WebsiteAuditCrawl row whose Id matches, reading both values
 * from the stored crawl.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class UpdateWebsiteAuditCrawlLogIdCommand : DatabaseCommandBase
{
	readonly WebsiteAuditCrawl _websiteAuditCrawl;

	public UpdateWebsiteAuditCrawlLogIdCommand(WebsiteAuditCrawl websiteAuditCrawl)
	{
		_websiteAuditCrawl = websiteAuditCrawl;
	}

	public override void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		string sql = "UPDATE WebsiteAuditCrawl SET WebsiteAuditLogId = @WebsiteAuditLogId WHERE Id = @Id";

		connection.Execute(sql, _websiteAuditCrawl, transaction);
	}
}
