/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with Breadcrumb; the
 * alias pins Breadcrumb to Dalrotix.Core.Breadcrumbs, and both hooks are empty.
 */
using Dalrotix.Core.Breadcrumbs;
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Breadcrumb = Dalrotix.Core.Breadcrumbs.Breadcrumb;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration202108233442238323 : CreateTableMigrationsBase<Breadcrumb>
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}
	}

}
