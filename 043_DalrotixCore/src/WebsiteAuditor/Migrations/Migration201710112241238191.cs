/*
 * Migration for the WebsiteAuditor module using the no-auto-increment base class with
 * WebsiteAudit; both PreUp and PostUp are empty, so only base class behaviour applies.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration201710112241238191 : CreateTableWithNoAutoIncrementMigrationsBase<WebsiteAudit> // 201710112241238191 = 2017-10-11 22:41:23.8191000
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{

		}
	}
}
