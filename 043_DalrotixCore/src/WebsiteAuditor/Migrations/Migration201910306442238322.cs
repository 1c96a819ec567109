/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with UrlResourcePath;
 * PreUp and PostUp are empty, adding no statements.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration201910306442238322 : CreateTableMigrationsBase<UrlResourcePath>
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}
	}
}
