/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with
 * StructuredDataObject; both hooks are empty, so the base class does all the work.
 */
using Dalrotix.Analysers.StructuredData;
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration202001166442238322 : CreateTableMigrationsBase<StructuredDataObject>
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}
	}
}
