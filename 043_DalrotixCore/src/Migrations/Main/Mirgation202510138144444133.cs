/*
 * Registers a Main-module migration that derives from CreateTableMigrationsBase with RedisDeletion
 * as its type argument.
 */
using Dalrotix.Core.Caching;
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main")]
public class Mirgation202510138144444133 :
    CreateTableMigrationsBase<RedisDeletion>
{
    /// <summary>
    /// Empty override; PostUp below is empty too.
    /// </summary>
    internal override void PreUp(Dalrotix.Core.Data.Migsharp.IDatabase db)
    {
    }

    internal override void PostUp(Dalrotix.Core.Data.Migsharp.IDatabase db)
    {
    }
}
