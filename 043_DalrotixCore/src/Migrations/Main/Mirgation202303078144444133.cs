/*
 * Uses CreateTableMigrationsBase with UrlGroup, and PostUp adds a non-unique (WebsiteAuditId,
 * WebsiteAuditCrawlId) index for lookups by audit, or by audit and crawl.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.UrlGroups;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main")]
public class Mirgation202303078144444133 : CreateTableMigrationsBase<UrlGroup>
{
	internal override void PreUp(IDatabase db)
	{ }

	internal override void PostUp(IDatabase db)
	{
		db.Execute("CREATE INDEX IF NOT EXISTS index_UrlGroup_WebsiteAuditId_WebsiteAuditCrawlId on UrlGroup (WebsiteAuditId, WebsiteAuditCrawlId)");
	}
}
