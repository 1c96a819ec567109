using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main")]
public class Migration635912520948961584 : IMigration
{
    /// <summary>
    /// A row counts as populated if any identifying text is non-blank or any numeric id is
    /// non-zero.
    /// </summary>
    private const string RowLooksPopulatedSql = @"(
    IFNULL(TRIM(DataDirectoryPath), '') <> ''
    OR IFNULL(TRIM(AuditDataDirectory), '') <> ''
    OR IFNULL(TRIM(MachineId), '') <> ''
    OR IFNULL(TRIM(Email), '') <> ''
    OR IFNULL(UserId, 0) <> 0
    OR IFNULL(SubscriptionLicenseId, 0) <> 0
)";

    private const string QuarantineTable = "SettingsDiscardedDuplicate";

    public void Up(IDatabase db)
    {
        // Restore the single-row invariant before any migration that reads or writes Settings.Id.
        RepairDuplicateRows(db);

        // Guarantee the single working row.
        db.Execute("INSERT INTO Settings (Id, MachineId) SELECT 1, NULL WHERE NOT EXISTS (SELECT 1 FROM Settings);");

        NormaliseRowId(db);

        // After this trigger exists, any insert fails once one row is present, so the seed above
        // must already have run.
        db.Execute(@"CREATE TRIGGER IF NOT EXISTS Settings_SingleRowGuard
BEFORE INSERT ON Settings
WHEN (SELECT COUNT(*) FROM Settings) >= 1
BEGIN
    SELECT RAISE(ABORT, 'Settings must contain exactly one row.');
END;");
    }

    private static void RepairDuplicateRows(IDatabase db)
    {
        db.Execute(context =>
        {
            var allIds = SelectIds(context, "SELECT Id FROM Settings ORDER BY Id");

            // Zero or one row already satisfies the single-row rule; nothing to repair.
            if(allIds.Count <= 1)
                return;

            var populatedIds = SelectIds(context, $@"SELECT Id FROM Settings WHERE {RowLooksPopulatedSql} ORDER BY Id");
            long keeperId;

            if(populatedIds.Count == 1)
            {
                // Exactly one populated row: keep it, discard the empties.
                keeperId = populatedIds[0];
            }
            else if(populatedIds.Count == 0)
            {
                // Every row is the same empty seed — nothing to lose. Keep the lowest Id.
                keeperId = allIds[0];
            }
            else
            {
                // Two or more rows carry real data. Don't guess which account to keep;
                // leave the table untouched.
                return;
            }

            using(var quarantine = context.CreateCommand())
            {
                // WHERE 0 copies Settings' column layout with no rows, so the later SELECT *
                // insert lines up column for column.
                quarantine.CommandText = $"CREATE TABLE IF NOT EXISTS {QuarantineTable} AS SELECT * FROM Settings WHERE 0";
                quarantine.ExecuteNonQuery();
            }

            // Copy first, delete second, so a crash between the two leaves the discarded rows
            // preserved in quarantine.
            using(var copy = context.CreateCommand())
            {
                copy.CommandText = $"INSERT INTO {QuarantineTable} SELECT * FROM Settings WHERE Id <> @KeeperId";
                AddParameter(copy, "@KeeperId", keeperId);
                copy.ExecuteNonQuery();
            }

            using(var remove = context.CreateCommand())
            {
                // Deletes everything except the keeper; in the two-or-more populated case this is
                // never reached.
                remove.CommandText = "DELETE FROM Settings WHERE Id <> @KeeperId";
                AddParameter(remove, "@KeeperId", keeperId);
                remove.ExecuteNonQuery();
            }
        });
    }

    private static void NormaliseRowId(IDatabase db)
    {
        db.Execute(context =>
        {
            // When several populated rows were left in place, the count is not 1 and neither the
            // move nor the sequence reset happens.
            var ids = SelectIds(context, "SELECT Id FROM Settings");

            // Only move a row that is not already at Id 1 (so a normal install does no pointless
            // work), then clear the Settings entry in sqlite_sequence so the next insert does not
            // reuse a stale allocator value.
            if(ids.Count == 1 && ids[0] != 1L)
            {
                using(var move = context.CreateCommand())
                {
                    move.CommandText = "UPDATE Settings SET Id = 1 WHERE Id = @CurrentId";
                    AddParameter(move, "@CurrentId", ids[0]);
                    move.ExecuteNonQuery();
                }
            }

            // With several rows left, resetting the sequence could let a new insert collide, so it
            // stops here.
            if(ids.Count != 1)
                return;

            // sqlite_sequence only exists once some AUTOINCREMENT table has been written; on a
            // fresh install there is nothing to refresh.
            var sequenceExists = SelectIds(context, "SELECT 1 AS Id FROM sqlite_master WHERE type = 'table' AND name = 'sqlite_sequence'").Count > 0;

            if(!sequenceExists)
                return;

            using var reset = context.CreateCommand();
            reset.CommandText = "DELETE FROM sqlite_sequence WHERE name = 'Settings'";
            reset.ExecuteNonQuery();
        });
    }

    private static List<long> SelectIds(Dalrotix.Core.Data.Migsharp.IRuntimeContext context, string sql)
    {
        var ids = new List<long>();

        using(var command = context.CreateCommand())
        {
            command.CommandText = sql;

            using var reader = command.ExecuteReader();
            while(reader.Read())
            {
                // Invariant culture so numeric conversion does not depend on the machine locale.
                ids.Add(Convert.ToInt64(reader["Id"], System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        return ids;
    }

    private static void AddParameter(System.Data.IDbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}
