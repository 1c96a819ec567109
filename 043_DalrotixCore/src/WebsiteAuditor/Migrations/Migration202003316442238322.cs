/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with
 * ContentExtractionData; PostUp adds one extra column.
 */
using Dalrotix.Core.ContentExtraction;
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration202003316442238322 : CreateTableMigrationsBase<ContentExtractionData>
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
			// A plain ADD COLUMN has no existence check, so the migration must not run against a
			// table that already has Value.
			db.Execute(@"ALTER TABLE ContentExtractionData ADD COLUMN 'Value' TEXT");
		}
	}
}
