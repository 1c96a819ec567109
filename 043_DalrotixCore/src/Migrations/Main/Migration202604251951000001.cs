/*
 * Gives WebsiteAudit, WebsiteAuditCrawl and WebsiteAuditHistoricalData a required Uuid column, in
 * this order: add the column where missing, fill every blank value, build a unique index, then
 * install insert and update triggers. The backfill must come before the index, because rows
 * sharing the same blank text would collide under UNIQUE. UuidIsBlankSql supplies the one blank
 * test used by the backfill query and by both triggers, so they agree on what counts as missing.
 */
using Dalrotix.Common.Strings;
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Main;

/// <summary>
/// Adds authoritative UUID columns to the three user-facing aggregate root tables
/// (WebsiteAudit, WebsiteAuditCrawl, WebsiteAuditHistoricalData). Backfills
/// every existing row with a UUID (no hyphens).
/// </summary>
[MigrationExport(ModuleName = "Main")]
public class Migration202604251951000001 : IMigration
{
	/// <summary>
	/// SQL expression for space, tab, line feed and carriage return, built with char() so it can be
	/// passed as trim's second argument; trim then strips only these characters from both ends.
	/// </summary>
	private const string SqlWhitespaceCharacters = "char(32) || char(9) || char(10) || char(13)";

    public void Up(IDatabase db)
    {
		AddUuidColumn(db, "WebsiteAudit");
		AddUuidColumn(db, "WebsiteAuditCrawl");
		AddUuidColumn(db, "WebsiteAuditHistoricalData");

		BackfillUuid(db, "WebsiteAudit");
		BackfillUuid(db, "WebsiteAuditCrawl");
		BackfillUuid(db, "WebsiteAuditHistoricalData");

		db.Execute("CREATE UNIQUE INDEX IF NOT EXISTS index_WebsiteAudit_Uuid on WebsiteAudit (Uuid)");
		db.Execute("CREATE UNIQUE INDEX IF NOT EXISTS index_WebsiteAuditCrawl_Uuid on WebsiteAuditCrawl (Uuid)");
		db.Execute("CREATE UNIQUE INDEX IF NOT EXISTS index_WebsiteAuditHistoricalData_Uuid on WebsiteAuditHistoricalData (Uuid)");

		CreateUuidRequiredTriggers(db, "WebsiteAudit");
		CreateUuidRequiredTriggers(db, "WebsiteAuditCrawl");
		CreateUuidRequiredTriggers(db, "WebsiteAuditHistoricalData");
    }

	private static void AddUuidColumn(IDatabase db, string table)
	{
		if(ColumnExists(db, table, "Uuid"))
			return;

		db.Execute($"ALTER TABLE {table} ADD COLUMN Uuid TEXT");
	}

	private static void BackfillUuid(IDatabase db, string table)
	{
		db.Execute(context =>
		{
			// Ids are collected and the reader disposed before any UPDATE runs, so no query is
			// still reading the table while its rows change; each row then gets its own freshly
			// generated value.
			var ids = new List<long>();

			using(var select = context.CreateCommand())
			{
				select.CommandText = $"SELECT Id FROM {table} WHERE {UuidIsBlankSql("Uuid")}";

				using(var reader = select.ExecuteReader())
				{
					while(reader.Read())
					{
						ids.Add(Convert.ToInt64(reader["Id"]));
					}
				}
			}

			foreach(var id in ids)
			{
				using var update = context.CreateCommand();
				update.CommandText = $"UPDATE {table} SET Uuid = @uuid WHERE Id = @id";
				AddParameter(update, "@uuid", UuidFactory.NewNoHyphens());
				AddParameter(update, "@id", id);
				update.ExecuteNonQuery();
			}
		});
	}

	private static void CreateUuidRequiredTriggers(IDatabase db, string table)
	{
		db.Execute($@"CREATE TRIGGER IF NOT EXISTS trigger_{table}_Uuid_Required_Insert
BEFORE INSERT ON {table}
FOR EACH ROW
WHEN {UuidIsBlankSql("NEW.Uuid")}
BEGIN
    SELECT RAISE(ABORT, '{table}.Uuid is required');
END;");

		// UPDATE OF Uuid fires only when an UPDATE names Uuid in its SET list, so updates that
		// touch only other columns are not checked.
		db.Execute($@"CREATE TRIGGER IF NOT EXISTS trigger_{table}_Uuid_Required_Update
BEFORE UPDATE OF Uuid ON {table}
FOR EACH ROW
WHEN {UuidIsBlankSql("NEW.Uuid")}
BEGIN
    SELECT RAISE(ABORT, '{table}.Uuid is required');
END;");
	}

	private static void AddParameter(System.Data.IDbCommand command, string name, object value)
	{
		var parameter = command.CreateParameter();
		parameter.ParameterName = name;
		parameter.Value = value;
		command.Parameters.Add(parameter);
	}

	/// <summary>
	/// The result has no parentheses, e.g. "NEW.Uuid IS NULL OR trim(NEW.Uuid, ...) = ''", so
	/// callers use it as an entire WHERE or WHEN condition.
	/// </summary>
	private static string UuidIsBlankSql(string expression)
		=> $"{expression} IS NULL OR trim({expression}, {SqlWhitespaceCharacters}) = ''";

	private static bool ColumnExists(IDatabase db, string table, string column)
	{
		var exists = false;

		db.Execute(context =>
		{
			using var command = context.CreateCommand();
			command.CommandText = $"PRAGMA table_info({table})";

			using var reader = command.ExecuteReader();
			while(reader.Read())
			{
				if(string.Equals(reader["name"]?.ToString(), column, StringComparison.OrdinalIgnoreCase))
				{
					exists = true;
					break;
				}
			}
		});

		return exists;
	}
}
