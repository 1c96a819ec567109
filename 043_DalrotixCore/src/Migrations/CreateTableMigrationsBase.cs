/*
 * Runs PreUp, then creates the table for model type T from SQL built by
 * SqliteSqlBuilder.CreateTable, then runs PostUp.
 */
using Dalrotix.Common.Data;
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations;

public abstract class CreateTableMigrationsBase<T> : IMigration
{
    public void Up(IDatabase db)
    {
        PreUp(db);

        var sql = SqliteSqlBuilder.CreateTable<T>();
        db.Execute(sql);

        PostUp(db);
    }

    internal abstract void PreUp(IDatabase db);

    internal abstract void PostUp(IDatabase db);
}
