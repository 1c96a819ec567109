/*
 * Runs PreUp, then creates T's table from SqliteSqlBuilder.CreateTableWithNoAutoIncrement SQL,
 * then PostUp. It differs from the create-table base only in that builder call.
 */
using Dalrotix.Common.Data;
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations;

public abstract class CreateTableWithNoAutoIncrementMigrationsBase<T> : IMigration
{
    public void Up(IDatabase db)
    {
        PreUp(db);

        var sql = SqliteSqlBuilder.CreateTableWithNoAutoIncrement<T>();
        db.Execute(sql);

        PostUp(db);
    }

    internal abstract void PreUp(IDatabase db);

    internal abstract void PostUp(IDatabase db);
}
