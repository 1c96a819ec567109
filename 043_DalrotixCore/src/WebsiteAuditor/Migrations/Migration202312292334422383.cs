/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with SavedQuery; both
 * hooks are empty, adding no statements.
 */
using Dalrotix.Core.Data;
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration202312292334422383 : CreateTableMigrationsBase<SavedQuery>  // 202312292334422383 = 2023-12-29 23:34:42
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}
	}
}
