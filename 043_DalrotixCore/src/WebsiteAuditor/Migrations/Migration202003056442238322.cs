/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with AnchorText; both
 * hooks are empty and add no statements.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.WebsiteAuditor.Links;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration202003056442238322 : CreateTableMigrationsBase<AnchorText>
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}
	}
}
