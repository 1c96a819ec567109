/*
 * Migration for the WebsiteAuditor module using the no-auto-increment base class with
 * UrlResourceLink; PreUp and PostUp are empty, so only base class behaviour applies.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.WebsiteAuditor.Links;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration202303262334422383 : CreateTableWithNoAutoIncrementMigrationsBase<UrlResourceLink>  // 202303262334422383 = 2023-03-26 23:34:42
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}
	}
}
