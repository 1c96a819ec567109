/*
 * Refreshes an audit's summary columns from its finished crawls. The newest finished crawl
 * supplies the status, completion percentage, URL counts, crawl id and last-crawled time, and the
 * count of finished crawls becomes NumberOfCrawls; with no finished crawl, every summary column is
 * reset. All statements run on the caller's connection and transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class UpdateWebsiteAuditCrawlsCountCommand : DatabaseCommandBase
{
	readonly long _websiteAuditId;

	public UpdateWebsiteAuditCrawlsCountCommand(long websiteAuditId)
	{
		_websiteAuditId = websiteAuditId;
	}

	public override void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// The finished crawl with the highest Id counts as the latest, not the one with the newest
		// timestamp.
		var latestCrawl = connection.Query<WebsiteAuditCrawl>(
			@"SELECT * FROM WebsiteAuditCrawl WHERE WebsiteAuditId = @WebsiteAuditId AND Status = @Finished ORDER BY Id DESC LIMIT 1",
			new { WebsiteAuditId = _websiteAuditId, Finished = WebsiteAuditorStatus.Finished }, transaction).FirstOrDefault();

		if (latestCrawl is null)
		{
			// With no finished crawl, NumberOfCrawls is set to 0 and the other summary columns to
			// NULL, so nothing from older crawls is left behind.
			string reset = "UPDATE WebsiteAudit SET LatestStatus = NULL, NumberOfCrawls = 0, LatestCompletionPercentage = NULL, LatestNumberOfAuditedUrls = NULL, LatestNumberOfQueuedUrls = NULL, LatestWebsiteAuditCrawlId = NULL, LastCrawled = NULL WHERE Id = @Id";
			connection.Execute(reset, new { Id = _websiteAuditId }, transaction);
			return;
		}

		// This count runs inside the passed transaction, so it sees rows written earlier
		// in it.
		var numberOfCrawls = connection.ExecuteScalar<int>(@"SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE WebsiteAuditId = @Id AND Status = @Finished", new
		{
			Id = _websiteAuditId,
			Finished = WebsiteAuditorStatus.Finished
		}, transaction);

		var sql = "UPDATE WebsiteAudit SET LatestStatus = @LatestStatus, NumberOfCrawls = @NumberOfCrawls, LatestCompletionPercentage = @LatestCompletionPercentage, LatestNumberOfAuditedUrls = @LatestNumberOfAuditedUrls, LatestNumberOfQueuedUrls = @LatestNumberOfQueuedUrls, LatestWebsiteAuditCrawlId = @LatestWebsiteAuditCrawlId, LastCrawled = @LastCrawled WHERE Id = @Id";

		// LastCrawled falls back to the crawl's Created value when Finished is null.
		connection.Execute(sql, new
		{
			Id = _websiteAuditId,
			NumberOfCrawls = numberOfCrawls,
			LatestStatus = latestCrawl.Status,
			LatestCompletionPercentage = latestCrawl.CompletionPercentage,
			LatestNumberOfAuditedUrls = latestCrawl.NumberOfAuditedUrls,
			LatestNumberOfQueuedUrls = latestCrawl.NumberOfQueuedUrls,
			LatestWebsiteAuditCrawlId = latestCrawl.Id,
			LastCrawled = latestCrawl.Finished ?? latestCrawl.Created
		}, transaction);
	}
}
