/*
 * Migration for the WebsiteAuditor module using the no-auto-increment base class with LinkStats;
 * PostUp adds a unique index.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.WebsiteAuditor.Links.Caching;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
    [MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration202304032334422383 : CreateTableWithNoAutoIncrementMigrationsBase<LinkStats>  // 202304032334422383 = 2023-04-03 23:34:42
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
			// Because the index is unique, any insert whose HrefHash already exists in LinkStats
			// fails, and creation fails if duplicates are already present.
			db.Execute("CREATE UNIQUE INDEX IF NOT EXISTS index_LinkStats_HrefHash on LinkStats (HrefHash)");
		}
	}
}
