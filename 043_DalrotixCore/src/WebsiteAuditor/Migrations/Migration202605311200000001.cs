using System.Data;
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	/// <summary>
	/// Runs as part of the WebsiteAuditor module's migrations; it adds a Uuid TEXT column to
	/// WebsiteAudit and WebsiteAuditCrawl.
	/// </summary>
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration202605311200000001 : IMigration
	{
		public void Up(IDatabase db)
		{
			AddUuidColumn(db, "WebsiteAudit");
			AddUuidColumn(db, "WebsiteAuditCrawl");
		}

		private static void AddUuidColumn(IDatabase db, string table)
		{
			// Guard against the column already existing - ALTER TABLE ADD COLUMN would otherwise fail hard,
			// and we don't want a duplicate-column error to take down the whole migration chain.
			if (ColumnExists(db, table, "Uuid"))
			{
				// Column already there from somewhere - leave it alone
				return;
			}

			db.Execute($"ALTER TABLE {table} ADD COLUMN Uuid TEXT");
		}

		/// <summary>
		/// The name match ignores case, so a column stored as "uuid" also counts as existing. If
		/// the table has no rows in table_info, the result is false.
		/// </summary>
		private static bool ColumnExists(IDatabase db, string table, string column)
		{
			bool exists = false;

			// PRAGMA works via raw ADO.NET against the same SQLite connection the migration engine uses.
			db.Execute(context =>
			{
				using IDbCommand cmd = context.CreateCommand();
				cmd.CommandText = $"PRAGMA table_info({table})";
				using IDataReader reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					// table_info columns are: cid, name, type, notnull, dflt_value, pk
					string? name = reader["name"]?.ToString();
					if (string.Equals(name, column, StringComparison.OrdinalIgnoreCase))
					{
						exists = true;
						break;
					}
				}
			});

			return exists;
		}
	}
}
