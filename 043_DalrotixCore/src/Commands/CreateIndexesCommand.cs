using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.Commands;

public sealed class CreateIndexesCommand : IDatabaseCommand
{
	/// <summary>
	/// Always reports no errors. A failing statement surfaces as an exception thrown out of Execute
	/// instead.
	/// </summary>
	public bool HasErrors => false;

	public List<string> Errors { get; }

	public void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		connection.Execute(
			sql: "CREATE INDEX IF NOT EXISTS index_WebsiteAuditCrawl_WebsiteAuditId on WebsiteAuditCrawl (WebsiteAuditId, Status)",
			transaction: transaction);

		connection.Execute(
			sql: "CREATE INDEX IF NOT EXISTS index_WebsiteAuditCrawl_Status_Created on WebsiteAuditCrawl (Status, Created)",
			transaction: transaction);

		connection.Execute(
			sql: "CREATE INDEX IF NOT EXISTS index_WebsiteAuditCrawl_Imported_Status on WebsiteAuditCrawl (Imported, Status)",
			transaction: transaction);

		connection.Execute(
			sql: "CREATE INDEX IF NOT EXISTS index_WebsiteAuditCrawl_Url on WebsiteAuditCrawl (Url, Imported)",
			transaction: transaction);

		connection.Execute(
			sql: "CREATE INDEX IF NOT EXISTS index_WebsiteAuditCrawl_GoogleAccounts on WebsiteAuditCrawl (GoogleAnalyticsAccountId, GoogleSearchConsoleAccountId)",
			transaction: transaction);

		connection.Execute(
			sql: "CREATE INDEX IF NOT EXISTS index_WebsiteAuditCrawl_Scheduled on WebsiteAudit (Scheduled, ScheduledDateTime, ScheduledLastCreated)",
			transaction: transaction);

		connection.Execute(
			sql: "CREATE INDEX IF NOT EXISTS index_WebsiteAuditCrawl_LatestStatus on WebsiteAudit (LatestStatus, Imported)",
			transaction: transaction);

		// Backfills NULL IsFavorite values to 0 before the column is indexed, so queries filtering
		// on IsFavorite = 0 also find rows where it was never set.
		connection.Execute("UPDATE WebsiteAudit SET IsFavorite = 0 WHERE IsFavorite IS NULL", transaction: transaction);

		connection.Execute(
			sql: "CREATE INDEX IF NOT EXISTS index_WebsiteAuditCrawl_IsFavoriteLatestStatus on WebsiteAudit (IsFavorite, LatestStatus)",
			transaction: transaction);

		connection.Execute(
			sql: "CREATE INDEX IF NOT EXISTS index_WebsiteAuditCrawl_Url on WebsiteAudit (Url)",
			transaction: transaction);

		connection.Execute(
			sql: "CREATE INDEX IF NOT EXISTS index_WebsiteAuditId_WebsiteAuditCrawlId on WebsiteAuditHistoricalData (WebsiteAuditId, WebsiteAuditCrawlId)",
			transaction: transaction);

		// Limits ANALYZE to roughly 1000 rows per index, so gathering statistics stays quick on
		// large tables. It must run before ANALYZE to take effect.
		connection.Execute(
			sql: "PRAGMA analysis_limit=1000;",
			transaction: transaction);

		connection.Execute(
			sql: "ANALYZE;",
			transaction: transaction);
	}
}
