/*
 * Writes the same fields as the progress update, plus StoppedReason, PausedReason and
 * LowMemoryReason, to the WebsiteAuditCrawl row matched by Id.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class UpdateWebsiteAuditCrawlStatusCommand : DatabaseCommandBase
{
	readonly WebsiteAuditCrawl _websiteAuditCrawl;

	public UpdateWebsiteAuditCrawlStatusCommand(WebsiteAuditCrawl websiteAuditCrawl)
	{
		_websiteAuditCrawl = websiteAuditCrawl;
	}

	public override void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		string sql = "UPDATE WebsiteAuditCrawl SET CompletionPercentage = @CompletionPercentage, Status = @Status, NumberOfQueuedUrls = @NumberOfQueuedUrls, NumberOfAuditedUrls = @NumberOfAuditedUrls, StoppedReason = @StoppedReason, PausedReason = @PausedReason, LowMemoryReason = @LowMemoryReason, Finished = @Finished, Started = @Started WHERE Id = @Id";

		connection.Execute(sql, _websiteAuditCrawl, transaction);
	}
}
