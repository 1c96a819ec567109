/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with
 * QueuedPageToCrawl; it has no pre-step and adds one index afterwards.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration201707132241238191 : CreateTableMigrationsBase<QueuedPageToCrawl>	// 201707132241238191 = 2017-07-13 22:41:23.8191000
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
			// IF NOT EXISTS lets this run where the index is already there, but the
			// QueuedPageToCrawl table must exist by the time PostUp runs.
			db.Execute("CREATE INDEX IF NOT EXISTS index_QueuedPageToCrawl_UriHash on QueuedPageToCrawl (UriHash)");
		}
	}
}
