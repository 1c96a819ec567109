/*
 * Base class for migrations: subclasses implement Up against an IDatabase, and the AddColumn
 * helper adds a nullable column only when the table exists and lacks that column.
 */
using System.Data;
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Data;

public abstract class MigrationBase : IMigration
{
    public abstract void Up(IDatabase db);

    protected static void AddColumn(IDatabase db, string tableName, string columnName, DbType dbType)
    {
        var table = db.Tables[tableName];
        if (table is null)
        {
            // A missing table is skipped silently rather than created or reported.
            return;
        }

        if (table.Columns[columnName] == null)
        {
            table.AddNullableColumn(columnName, dbType);
        }
    }
}
