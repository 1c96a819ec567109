/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with
 * ContentSearchData; both hooks are empty, so nothing runs beyond the base.
 */
using Dalrotix.Core.ContentSearch;
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration202006106442238322 : CreateTableMigrationsBase<ContentSearchData>
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}
	}
}
