/*
 * Writes a crawl's progress fields to its WebsiteAuditCrawl row by Id: completion percentage,
 * status, queued and audited counts, and start and finish times.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class UpdateWebsiteAuditCrawlProgressCommand : DatabaseCommandBase
{
	readonly WebsiteAuditCrawl _websiteAuditCrawl;

	public UpdateWebsiteAuditCrawlProgressCommand(WebsiteAuditCrawl websiteAuditCrawl)
	{
		_websiteAuditCrawl = websiteAuditCrawl;
	}

	public override void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		string sql = "UPDATE WebsiteAuditCrawl SET CompletionPercentage = @CompletionPercentage, Status = @Status, NumberOfQueuedUrls = @NumberOfQueuedUrls, NumberOfAuditedUrls = @NumberOfAuditedUrls, Finished = @Finished, Started = @Started WHERE Id = @Id";

		connection.Execute(sql, _websiteAuditCrawl, transaction);
	}
}
