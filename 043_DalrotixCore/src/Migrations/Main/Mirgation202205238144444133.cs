/*
 * Uses CreateTableMigrationsBase with WebsiteAuditHistoricalData, then PostUp adds a non-unique
 * index whose leading WebsiteAuditId serves lookups by audit, or by audit and crawl.
 */
using Dalrotix.Core.Api.Data;
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main")]
public class Mirgation202205238144444133 : CreateTableMigrationsBase<WebsiteAuditHistoricalData>
{
	internal override void PreUp(IDatabase db)
	{ }

	internal override void PostUp(IDatabase db)
	{
		db.Execute("CREATE INDEX IF NOT EXISTS index_WebsiteAuditId_WebsiteAuditCrawlId on WebsiteAuditHistoricalData (WebsiteAuditId, WebsiteAuditCrawlId)");
	}
}
