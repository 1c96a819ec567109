/*
 * Stores a crawl's CrawledLog as JSON in SerializedCrawledLog. Serialize has to run before
 * Execute, because Execute writes the serialized text, not the log object. Both steps do nothing
 * while CrawledLog is null.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Json;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class UpdateWebsiteAuditCrawlProcessDataCommand : DatabaseCommandBase
{
	readonly WebsiteAuditCrawl _websiteAuditCrawl;

	public UpdateWebsiteAuditCrawlProcessDataCommand(WebsiteAuditCrawl websiteAuditCrawl)
	{
		_websiteAuditCrawl = websiteAuditCrawl;
	}

	public override void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		if (_websiteAuditCrawl.CrawledLog is null)
		{
			return;
		}

		string sql = "UPDATE WebsiteAuditCrawl SET SerializedCrawledLog = @SerializedCrawledLog WHERE Id = @Id";

		connection.Execute(sql, _websiteAuditCrawl, transaction);

	}

	public static void Serialize(WebsiteAuditCrawl websiteAuditCrawl)
	{
		if (websiteAuditCrawl.CrawledLog is null)
		{
			return;
		}

		websiteAuditCrawl.SerializedCrawledLog = JsonHelper.Serialize(websiteAuditCrawl.CrawledLog);
	}
}
