/*
 * Runs a migration's PreUp and then its PostUp against the database, with nothing in between.
 */
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations;

public abstract class CreateIndexMigrationsBase : IMigration
{
    public void Up(IDatabase db)
    {
        PreUp(db);

        PostUp(db);
    }

    internal abstract void PreUp(IDatabase db);

    internal abstract void PostUp(IDatabase db);
}
