/*
 * Migration that implements IMigration itself: Up runs PreUp, executes the SQL from
 * SqlBuilder.CreateTableForUrlHintsTable, then runs PostUp.
 */
using Dalrotix.Core.Data;
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration202303052334422382 : IMigration // 202303052334422382 = 2023-03-05 23:34:42
	{
		public void Up(IDatabase db)
		{
			PreUp(db);

			// Both static hooks are empty, so this single statement is the only change the
			// migration makes.
			var sql = SqlBuilder.CreateTableForUrlHintsTable();

			db.Execute(sql);

			PostUp(db);
		}

		internal static void PreUp(IDatabase db)
		{

		}

		internal static void PostUp(IDatabase db)
		{
		}
	}
}
